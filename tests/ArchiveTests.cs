/*
 * Checks DeviceManager's archive against a fixed text. Saving the selected device writes exactly
 * the lines Archive builds, and loading those lines rebuilds a device that saves back to the same
 * text. Archives with another version, another simulation type or an empty adapter vendor are
 * refused. All tests share the DeviceManager singleton, so each one records the device count, the
 * selected device and, where it changes it, DeviceCount, and restores them in its finally block.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using NemesisCore;
using Xunit;

namespace Nemesis.Tests
{
    public class ArchiveTests
    {
        private static readonly DeviceManager Manager = DeviceManager.Instance;

        /// <summary>
        /// Builds the expected archive as one value a line, joined and ended with \n. The third
        /// value is the simulation type. Next come the DeviceConfig values in its save order: id 7,
        /// type 1 (Device_E1939's place in DeviceTypes), address 30, file, byte order, vendor and
        /// adapter name. Two parameters follow as id, name, value and formula; Mode's id 15728644
        /// is 240 × 65536 + 4, matching its asserted NTN 240 and Offset 4. The responses appear as
        /// count 1, id 61444 and data 0102, and the J1939 name comes last.
        /// </summary>
        private static string Archive(string version, string simulationType, string dlaVendor)
        {
            return string.Join("\n", new[]
            {
                version, "1", simulationType,
                "7", "1", "30", Devices.DescriptionFile, "Motorola", dlaVendor, "Adapter1",
                "2",
                "15728644", "Mode", "ON", "",
                "61444", "EngineSpeed", "1500", "",
                "True", "1", "61444", "0102",
                "123456789",
            }) + "\n";
        }

        private static string Save()
        {
            // A \n line end keeps the output comparable with Archive's text on any platform.
            var writer = new StringWriter { NewLine = "\n" };
            Manager.SaveConfiguration(writer);
            return writer.ToString();
        }

        private static void RemoveAddedDevices(int count, SimDevice selected)
        {
            // Removes from the end, so the devices that were present before the test keep their
            // indexes.
            while (Manager.DeviceList.Count > count)
            {
                Manager.RemoveDevices(Manager.DeviceList.Count - 1);
            }

            Manager.CurrentSelectedDevice = selected;
        }

        [Fact]
        public void DeviceListHandsOutAddressesOnceAndReleasesSimInfo()
        {
            int count = Manager.DeviceList.Count;
            // DeviceCount is the next address the manager hands out, which predicts each new
            // device's DeviceAddr.
            int firstAddress = Manager.DeviceCount;
            SimDevice selected = Manager.CurrentSelectedDevice;
            var changes = new List<string>();
            System.ComponentModel.PropertyChangedEventHandler handler = (sender, e) => changes.Add(e.PropertyName);
            Manager.PropertyChanged += handler;
            try
            {
                var devices = new List<ProtocolSimDevice>();
                for (int i = 0; i < 3; i++)
                {
                    var device = new ProtocolSimDevice();
                    Manager.AddDevices(device);
                    device.CreateSimInfo();
                    devices.Add(device);
                    Assert.Equal(firstAddress + i, device.DeviceConfig.DeviceAddr);
                }

                // Removing the middle device must also drop its simulator record;
                // ConnectionManager returns null for an id it no longer holds.
                int removedSimId = devices[1].SimID;
                Manager.RemoveDevices(count + 1);
                Assert.DoesNotContain(devices[1], Manager.DeviceList);
                Assert.Null(ConnectionManager.Instance.GetDataManager(removedSimId));

                var next = new ProtocolSimDevice();
                Manager.AddDevices(next);
                next.CreateSimInfo();
                // The removed device's address is not reused: the fourth device gets firstAddress
                // + 3.
                Assert.Equal(firstAddress + 3, next.DeviceConfig.DeviceAddr);

                Manager.CurrentSelectedDevice = next;
                // Only the selection is reported; adding and removing devices raised no
                // PropertyChanged on the manager.
                Assert.Equal(new[] { "CurrentSelectedDevice" }, changes);
            }
            finally
            {
                Manager.PropertyChanged -= handler;
                RemoveAddedDevices(count, selected);
                // Resets the address counter so that later tests start from the same value.
                Manager.DeviceCount = firstAddress;
            }
        }

        [Fact]
        public void SaveWritesTheSelectedDevice()
        {
            int count = Manager.DeviceList.Count;
            int firstAddress = Manager.DeviceCount;
            SimDevice selected = Manager.CurrentSelectedDevice;
            var device = new ProtocolSimDevice();
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // Makes the device's address the 30 that Archive expects.
                Manager.DeviceCount = 30;
                Manager.AddDevices(device);
                device.DeviceConfig.DeviceId = 7;
                device.DeviceConfig.DeviceType = DeviceTypes.Device_E1939;
                device.DeviceConfig.CbfFilePath = Devices.DescriptionFile;
                device.DeviceConfig.ByteOrder = "Motorola";
                device.DeviceConfig.DlaVendor = "AdapterVendor";
                device.DeviceConfig.DlaDeviceName = "Adapter1";
                device.DeviceConfig.J1939Name = 123456789;
                device.CreateSimInfo();
                device.StartSimulation();
                Devices.Add(device, Devices.Mode, "ON");
                Devices.Add(device, Devices.Speed, "1500");
                // This one response yields the archive's count, id and data values 1, 61444 and
                // 0102.
                device.NemesisCoreResponseManager.EventList.Add(new KeyValuePair<uint, string>(Devices.Speed, "0102"));
                Manager.CurrentSelectedDevice = device;

                Assert.Equal(Archive("1", "0", "AdapterVendor"), Save());

                // A name with bit 63 set is negative; its minus sign must not depend on the culture.
                device.DeviceConfig.J1939Name = -123456789;
                // With sv-SE as the current culture, any culture-dependent number format would
                // show in the output.
                CultureInfo.CurrentCulture = new CultureInfo("sv-SE");
                Assert.Equal(Archive("1", "0", "AdapterVendor").Replace("123456789", "-123456789"), Save());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                device.StopSimulation();
                RemoveAddedDevices(count, selected);
                Manager.DeviceCount = firstAddress;
            }
        }

        [Fact]
        public void LoadRestoresASavedDevice()
        {
            int count = Manager.DeviceList.Count;
            SimDevice selected = Manager.CurrentSelectedDevice;
            string archive = Archive("1", "0", "AdapterVendor");
            try
            {
                Manager.LoadConfiguration(new StringReader(archive));

                var device = Assert.IsType<ProtocolSimDevice>(Manager.CurrentSelectedDevice);
                // The loaded device is appended after the existing devices and becomes the
                // selected one.
                Assert.Same(device, Manager.DeviceList[count]);
                Assert.Equal(DeviceTypes.Device_E1939, device.DeviceConfig.DeviceType);
                Assert.Equal(30, device.DeviceConfig.DeviceAddr);
                Assert.Equal("Adapter1", device.DeviceConfig.DlaDeviceName);
                Assert.Equal(123456789, device.DeviceConfig.J1939Name);
                Assert.Equal(new[] { new KeyValuePair<uint, string>(Devices.Speed, "0102") }, device.NemesisCoreResponseManager.EventList);
                Assert.Equal(2, device.ParamList.Count);
                Assert.Equal("Mode", device.ParamList[0]["Name"]);
                Assert.Equal(240u, device.ParamList[0]["NTN"]);
                Assert.Equal(4u, device.ParamList[0]["Offset"]);
                // Saving right after loading reproduces the input exactly.
                Assert.Equal(archive, Save());

                device.StartSimulation();
                // After the start, the archived value ON is readable from the core's DataManager.
                Assert.Equal("ON", device.DataManager.GetStringParameterValue(Devices.Mode));
                device.StopSimulation();
            }
            finally
            {
                RemoveAddedDevices(count, selected);
            }
        }

        [Theory]
        [InlineData("2", "0", "AdapterVendor")]
        [InlineData("1", "1", "AdapterVendor")]
        [InlineData("1", "0", "")]
        public void LoadRefusesUnsupportedArchives(string version, string simulationType, string dlaVendor)
        {
            int count = Manager.DeviceList.Count;
            SimDevice selected = Manager.CurrentSelectedDevice;
            try
            {
                Assert.Throws<NemesisException>(() => Manager.LoadConfiguration(new StringReader(Archive(version, simulationType, dlaVendor))));
            }
            finally
            {
                // Restores the list whether or not the load added a device before throwing.
                RemoveAddedDevices(count, selected);
            }
        }
    }
}
