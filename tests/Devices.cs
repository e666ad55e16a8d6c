/*
 * Shared setup for the simulator tests: writes one description file, builds devices of a given
 * type and address that point at it, starts them, adds parameters and tears them down. Start wraps
 * Create, and Release undoes either.
 */
using System.IO;
using Nemesis;
using NemesisCore;
using Xunit;

// DeviceManager, ProtocolSimDevice.DeviceAddressList and ConnectionManager live for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nemesis.Tests
{
    internal static class Devices
    {
        /// <summary>
        /// These ids equal the decimal ids 61444, 15728644 and 65296 listed in the description
        /// file.
        /// </summary>
        internal const uint Speed = 61444;
        internal const uint Mode = 0x00F00004;
        internal const uint Proprietary = 0xFF10;

        /// <summary>
        /// Written once, when Devices is first used, and every device made by Create reads this
        /// same path.
        /// </summary>
        internal static readonly string DescriptionFile = WriteDescriptionFile();

        private static string WriteDescriptionFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "nemesis-tests-device.txt");
            File.WriteAllLines(path, new[]
            {
                "P;61444;EngineSpeed",
                "P;15728644;Mode;OFF|ON",
                "P;65296;Proprietary",
                "S1;100;Lamp test",
                "S2;100;Oil pressure low",
            });
            return path;
        }

        internal static ProtocolSimDevice Create(DeviceTypes type, int address)
        {
            var device = new ProtocolSimDevice();
            device.DeviceConfig.DeviceType = type;
            device.DeviceConfig.DeviceAddr = address;
            device.DeviceConfig.CbfFilePath = DescriptionFile;
            device.CreateSimInfo();
            return device;
        }

        internal static ProtocolSimDevice Start(DeviceTypes type, int address)
        {
            ProtocolSimDevice device = Create(type, address);
            device.StartSimulation();
            return device;
        }

        /// <summary>
        /// Stops the simulation only if it is running, so a device made by Create alone can be
        /// released too.
        /// </summary>
        internal static void Release(ProtocolSimDevice device)
        {
            if (device.IsRunning)
            {
                device.StopSimulation();
            }

            device.DeleteSimInfo();
        }

        internal static void Add(ProtocolSimDevice device, uint id, string value)
        {
            device.AddParameter(new ParameterData(device.DataManager, id, device.DataManager.GetParameterName(id), value, ""));
        }
    }
}
