// Runs the model as its program would, doing only the host's part: the requests that a tester
// sends over the bus, handed to the device as the core hands them on.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Nemesis;
using NemesisCore;

string archive = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "device-archive.txt");
DeviceManager manager = DeviceManager.Instance;

var device = new ProtocolSimDevice();
device.DeviceConfig.DeviceType = DeviceTypes.Device_J1939;
device.DeviceConfig.CbfFilePath = Path.Combine(AppContext.BaseDirectory, "device.txt");
device.DeviceConfig.DlaVendor = "ExampleVendor";
device.DeviceConfig.DlaDeviceName = "ExampleAdapter";
manager.AddDevices(device);
manager.CurrentSelectedDevice = device;
device.CreateSimInfo();
device.StartSimulation();

device.AddParameter(new ParameterData(device.DataManager, 61444, "EngineSpeed", "1500", ""));
var mode = new ParameterData(device.DataManager, 0, null, null, "");
mode.ParamName = "Mode";
mode.Value = "OFF";
device.AddParameter(mode);

void Request(CallbackData.RequestTypes type, uint id, string data) =>
    device.NotifyRequest(new CallbackData { IdList = new List<uint> { id }, Type = type, Data = data, Timestamp = DateTime.Now });

Request(CallbackData.RequestTypes.READ, 61444, "");
Request(CallbackData.RequestTypes.READ, 61444, "");
// The tester writes a new mode; the core stores it in the DataManager, then reports the WRITE.
device.DataManager.SetParameterValue(mode.ParamId, "ON", "");
Request(CallbackData.RequestTypes.WRITE, mode.ParamId, "01");
device.UpdateIncomingRequestTable();

Print("Parameter list", device.ParamList.ToTable());
Print("Request log", device.IncomingRequestTable);

using (var writer = new StreamWriter(archive))
{
    manager.SaveConfiguration(writer);
}
device.StopSimulation();
manager.RemoveDevices(manager.DeviceList.IndexOf(device));

using (var reader = new StreamReader(archive))
{
    manager.LoadConfiguration(reader);
}
Print("Parameter list read back from " + archive, ((ProtocolSimDevice)manager.CurrentSelectedDevice).ParamList.ToTable());

static void Print(string title, DataTable table)
{
    Console.WriteLine(title + ":");
    Console.WriteLine(string.Join(" | ", table.Columns.Cast<DataColumn>().Select(column => column.ColumnName)));
    foreach (DataRow row in table.Rows)
    {
        Console.WriteLine(string.Join(" | ", row.ItemArray));
    }
    Console.WriteLine();
}
