/*
 * Checks how a simulated device logs incoming requests. Each test starts a device, feeds
 * CallbackData through NotifyRequest and compares the IncomingRequestTable, flattened by Rows,
 * with expected text. The cases cover counting repeated requests per device type, refreshing a
 * parameter's current value on write, holding back writes while a parameter is added, and the
 * events raised for a request. Every test releases its devices in finally.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using NemesisCore;
using Xunit;

namespace Nemesis.Tests
{
    public class RequestLogTests
    {
        private static void Request(ProtocolSimDevice device, CallbackData.RequestTypes type, uint id, string data)
        {
            device.NotifyRequest(new CallbackData { IdList = new List<uint> { id }, Type = type, Data = data, Timestamp = DateTime.Now });
        }

        /// <summary>
        /// Joins seven columns per row in table order, for example
        /// "3,REQUEST,0x0000F004,EngineSpeed,W2,NA,NA".
        /// </summary>
        private static string[] Rows(ProtocolSimDevice device)
        {
            return device.IncomingRequestTable.Rows.Cast<DataRow>()
                .Select(row => string.Join(",", row["Count"], row["RqstType"], row["Id"], row["Name"], row["Data"], row["NTN"], row["Offset"]))
                .ToArray();
        }

        [Fact]
        public void J1939CountsRepeatsAndRefreshesValuesAfterWrite()
        {
            ProtocolSimDevice device = Devices.Start(DeviceTypes.Device_J1939, 20);
            try
            {
                Devices.Add(device, Devices.Speed, "100");
                Request(device, CallbackData.RequestTypes.READ, Devices.Speed, "01");
                Request(device, CallbackData.RequestTypes.READ, Devices.Speed, "02");
                Request(device, CallbackData.RequestTypes.READ, Devices.Proprietary, "AA");
                Request(device, CallbackData.RequestTypes.READ, Devices.Proprietary, "AA");
                Request(device, CallbackData.RequestTypes.READ, Devices.Proprietary, "BB");
                // The five Proprietary requests, this ACK with null data among them, are expected
                // to end up in two rows: count 3 with empty data and count 2 with BB.
                Request(device, CallbackData.RequestTypes.ACK, Devices.Proprietary, null);
                Request(device, CallbackData.RequestTypes.READ, Devices.Proprietary, "BB");
                // Id 100 is listed twice in the description file, and for J1939 the expected name
                // is the S2 text, Oil pressure low. Id 101 has no entry and shows NA.
                Request(device, CallbackData.RequestTypes.DM1, 100, "D1");
                Request(device, CallbackData.RequestTypes.DM1, 101, "D2");
                device.DataManager.SetParameterValue(Devices.Speed, "250", "");
                // Id 1 is not in the description file, so the write is logged as WRITE and the
                // Speed CValue stays 100, though DataManager now holds 250.
                Request(device, CallbackData.RequestTypes.WRITE, 1, "W1");
                Assert.Equal("100", device.ParamList[0]["CValue"]);
                // This write joins the row of the two Speed reads as REQUEST, raising its count to
                // 3. It also refreshes CValue to 250 while Value keeps 100.
                Request(device, CallbackData.RequestTypes.WRITE, Devices.Speed, "W2");

                Assert.Equal(new[]
                {
                    "3,REQUEST,0x0000F004,EngineSpeed,W2,NA,NA",
                    "3,REQUEST,0x0000FF10,Proprietary,,NA,NA",
                    "2,REQUEST,0x0000FF10,Proprietary,BB,NA,NA",
                    "1,DM1,0x00000064,Oil pressure low,D1,NA,NA",
                    "1,DM1,0x00000065,NA,D2,NA,NA",
                    "1,WRITE,0x00000001,NA,W1,NA,NA",
                }, Rows(device));
                Assert.Equal("250", device.ParamList[0]["CValue"]);
                Assert.Equal("100", device.ParamList[0]["Value"]);
            }
            finally
            {
                Devices.Release(device);
            }
        }

        [Fact]
        public async Task WriteWaitsWhileAParameterIsBeingAdded()
        {
            ProtocolSimDevice device = Devices.Start(DeviceTypes.Device_J1939, 23);
            Task write = null;
            bool writtenDuringAdd = false;
            // Runs when Add announces ParamList, starts a write on another thread and gives it 500
            // ms. The write == null check limits this to the first notification. The test expects
            // the write to finish only after Add returns.
            device.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == "ParamList" && write == null)
                {
                    write = Task.Run(() => Request(device, CallbackData.RequestTypes.WRITE, Devices.Speed, "W1"));
                    writtenDuringAdd = write.Wait(500);
                }
            };
            try
            {
                Devices.Add(device, Devices.Speed, "100");
                await write;
                Assert.False(writtenDuringAdd);
            }
            finally
            {
                Devices.Release(device);
            }
        }

        [Fact]
        public void E1939SplitsIdsAndCanKeepsTypeNames()
        {
            ProtocolSimDevice e1939 = Devices.Start(DeviceTypes.Device_E1939, 21);
            ProtocolSimDevice can = Devices.Start(DeviceTypes.Device_CAN, 21);
            try
            {
                Request(e1939, CallbackData.RequestTypes.READ, Devices.Mode, "01");
                Request(e1939, CallbackData.RequestTypes.READ, Devices.Mode, "02");
                Request(e1939, CallbackData.RequestTypes.GRQST, Devices.Mode, "03");
                Request(e1939, CallbackData.RequestTypes.DM1, 100, "D1");
                Request(can, CallbackData.RequestTypes.READ, Devices.Speed, "04");
                Request(can, CallbackData.RequestTypes.GRQST, Devices.Speed, "05");

                // Both E1939 reads of Mode share one row with count 2 and the latest data. Id
                // shows NA, and the id is split into NTN 240 and Offset 4, the 0xF0 and 0x0004
                // parts of 0x00F00004. GRQST gets its own GLOBAL REQUEST row, and id 100 takes the
                // S1 name, Lamp test.
                Assert.Equal(new[]
                {
                    "2,REQUEST,NA,Mode,02,240,4",
                    "1,GLOBAL REQUEST,NA,Mode,03,240,4",
                    "1,DM1,0x00000064,Lamp test,D1,NA,NA",
                }, Rows(e1939));
                // CAN keeps the raw type names READ and GRQST and shows the id in hex.
                Assert.Equal(new[]
                {
                    "1,READ,0x0000F004,EngineSpeed,04,NA,NA",
                    "1,GRQST,0x0000F004,EngineSpeed,05,NA,NA",
                }, Rows(can));
            }
            finally
            {
                Devices.Release(e1939);
                Devices.Release(can);
            }
        }

        [Fact]
        public void RequestsRaiseDataReceivedAndOneTableChange()
        {
            ProtocolSimDevice device = Devices.Start(DeviceTypes.Device_J1939, 22);
            var changes = new List<string>();
            var received = new List<Tuple<int, ReceivedDataEventArgs>>();
            var switches = new List<int>();
            device.PropertyChanged += (sender, e) => changes.Add(e.PropertyName);
            device.DataReceived += (simId, e) => received.Add(Tuple.Create(simId, e));
            device.DeviceSwitch += simId => switches.Add(simId);
            try
            {
                var timestamp = new DateTime(2026, 1, 2, 3, 4, 5);
                // Three table updates around one request are expected to raise
                // IncomingRequestTable exactly twice and no other property change.
                device.UpdateIncomingRequestTable();
                device.NotifyRequest(new CallbackData { IdList = new List<uint> { Devices.Speed }, Type = CallbackData.RequestTypes.WRITE, Data = "0102", Timestamp = timestamp });
                device.UpdateIncomingRequestTable();
                device.UpdateIncomingRequestTable();
                device.NotifySwitch();

                Assert.Equal(new[] { "IncomingRequestTable", "IncomingRequestTable" }, changes);
                ReceivedDataEventArgs args = Assert.Single(received).Item2;
                Assert.Equal(device.SimID, received[0].Item1);
                // DataReceived carries each requested id with its name from the description file,
                // along with the raw data, type and timestamp.
                Assert.Equal(new[] { new KeyValuePair<uint, string>(Devices.Speed, "EngineSpeed") }, args.ParameterData);
                Assert.Equal("0102", args.RequestData);
                Assert.Equal(CallbackData.RequestTypes.WRITE, args.TypeOfRequest);
                Assert.Equal(timestamp, args.Timestamp);
                Assert.Equal(timestamp, device.IncomingRequestTable.Rows[0]["Timestamp"]);
                Assert.Equal(new[] { device.SimID }, switches);

                // Clearing the rows of the returned table does not drop the logged request, so
                // reading IncomingRequestTable again still gives one row.
                device.IncomingRequestTable.Rows.Clear();
                Assert.Single(Rows(device));
            }
            finally
            {
                Devices.Release(device);
            }
        }
    }
}
