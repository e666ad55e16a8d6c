/*
 * Tests a ProtocolSimDevice through its simulator's life. The tests cover starting and stopping,
 * the bus address it holds while running, and failure on an unreadable description file. They also
 * cover how the parameter list and a single ParameterData take, replace and refuse entries and
 * values. Each test gets its devices through the Devices helper and frees them in finally, so
 * later tests find the address table and the simulator records as before.
 */
using System;
using System.Collections.Generic;
using System.Data;
using NemesisCore;
using Xunit;

namespace Nemesis.Tests
{
    public class CoreTests
    {
        [Fact]
        public void StartPushesParameterValuesAndHoldsTheAddressUntilStop()
        {
            ProtocolSimDevice device = Devices.Create(DeviceTypes.Device_J1939, 10);
            // Both devices use address 10, so the second cannot start while the first runs, but
            // can start once the first has stopped.
            ProtocolSimDevice second = Devices.Create(DeviceTypes.Device_J1939, 10);
            var changes = new List<string>();
            device.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            try
            {
                device.StartSimulation();
                Assert.True(device.IsRunning);
                Assert.Contains("IsRunning", changes);
                Devices.Add(device, Devices.Speed, "1500");
                // A parameter whose value was never set is kept as an empty cell.
                device.AddParameter(new ParameterData(device.DataManager, Devices.Mode, "Mode", null, null));
                device.StopSimulation();
                // This is changed in the DataManager while the device is stopped; the next start
                // puts the list's value 1500 back.
                device.DataManager.SetParameterValue(Devices.Speed, "0", "");

                device.StartSimulation();
                Assert.Equal("1500", device.DataManager.GetStringParameterValue(Devices.Speed));
                // Saving must not throw on the row whose value was never set.
                device.SaveConfiguration(new System.IO.StringWriter());
                Assert.Throws<NemesisException>(() => second.StartSimulation());
                Assert.False(second.IsRunning);

                device.StopSimulation();
                second.StartSimulation();
                Assert.True(second.IsRunning);
            }
            finally
            {
                Devices.Release(device);
                Devices.Release(second);
            }
        }

        [Fact]
        public void StartWithMissingDescriptionFileFails()
        {
            ProtocolSimDevice device = Devices.Create(DeviceTypes.Device_J1939, 11);
            int simId = device.SimID;
            // File.ReadAllLines fails on this path, so ConnectionManager.StartSimulator returns -1
            // and the start throws.
            device.DeviceConfig.CbfFilePath = Devices.DescriptionFile + ".missing";
            try
            {
                NemesisException error = Assert.Throws<NemesisException>(() => device.StartSimulation());
                Assert.Equal("Error starting protocol simulator - ", error.Message);
                Assert.False(device.IsRunning);
                // A failed start leaves address 11 out of DeviceAddressList.
                Assert.DoesNotContain(ProtocolSimDevice.DeviceAddressList, entry => entry.Key == 11);
            }
            finally
            {
                // Frees the simulator record by the id saved before the failed start.
                ConnectionManager.Instance.DeleteSimInfo(simId);
            }
        }

        [Fact]
        public void ParameterListAddsUpdatesAndRemovesRows()
        {
            ProtocolSimDevice device = Devices.Start(DeviceTypes.Device_E1939, 12);
            try
            {
                Devices.Add(device, Devices.Mode, "OFF");
                Devices.Add(device, Devices.Speed, "10");
                // Adding Mode again updates its row instead of adding one: two rows remain, and
                // Mode reads ON in the list and in the DataManager.
                Devices.Add(device, Devices.Mode, "ON");

                Assert.Equal(2, device.ParamList.Count);
                DataRowView mode = device.ParamList[0];
                Assert.Equal("ON", mode["Value"]);
                Assert.Equal(240u, mode["NTN"]);
                Assert.Equal(4u, mode["Offset"]);
                Assert.Equal("ON", device.DataManager.GetStringParameterValue(Devices.Mode));
                // Another entry for Speed, built with a null name, is refused.
                Assert.Throws<NemesisException>(() => device.AddParameter(new ParameterData(device.DataManager, Devices.Speed, null, "1", "")));

                // The row to remove is picked by its id written as a decimal string.
                device.RemoveParameterDataByIndex(Devices.Mode.ToString());
                Assert.Single(device.ParamList);
                Assert.Equal(Devices.Speed, device.ParamList[0]["Id"]);
            }
            finally
            {
                Devices.Release(device);
            }
        }

        [Fact]
        public void ParameterEditingLooksUpNamesAndChecksValues()
        {
            ProtocolSimDevice device = Devices.Start(DeviceTypes.Device_J1939, 13);
            try
            {
                var parameter = new ParameterData(device.DataManager, 0, null, null, "");
                // Setting the name looks up the id in the DataManager and fills in the enumeration
                // entries OFF and ON.
                parameter.ParamName = "Mode";
                Assert.Equal(Devices.Mode, parameter.ParamId);
                Assert.Equal(new[] { "OFF", "ON" }, parameter.EnumerationList);

                parameter.Value = "ON";
                // HALF is not an entry, so it is refused without an exception escaping, and ON
                // stays.
                parameter.Value = "HALF";
                Assert.Equal("ON", parameter.Value);

                // An unknown name throws and leaves the id at UInt32.MaxValue and the value null.
                Assert.Throws<NemesisException>(() => parameter.ParamName = "Unknown");
                Assert.Equal(UInt32.MaxValue, parameter.ParamId);
                Assert.Null(parameter.Value);

                parameter.ParamName = "EngineSpeed";
                Assert.False(parameter.IsEnumeration);
                parameter.Value = "12.5";
                // A numeric parameter takes 12.5, which parses as a number, and keeps it when the
                // non-numeric value fast is refused.
                parameter.Value = "fast";
                Assert.Equal("12.5", parameter.Value);
            }
            finally
            {
                Devices.Release(device);
            }
        }
    }
}
