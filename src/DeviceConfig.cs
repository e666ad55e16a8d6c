using System;
using System.Globalization;
using System.IO;
using NemesisCore;

namespace Nemesis
{
    /// <summary>
    /// Settings of one simulated device.
    /// </summary>
    public class DeviceConfig
    {
        public uint DeviceId { get; set; }

        public DeviceTypes DeviceType { get; set; }

        public int DeviceAddr { get; set; }

        /// <summary>
        /// The device description file.
        /// </summary>
        public string CbfFilePath { get; set; }

        public string ByteOrder { get; set; }

        /// <summary>
        /// Saved by DeviceManager, not by SaveConfiguration.
        /// </summary>
        public long J1939Name { get; set; }

        /// <summary>
        /// Vendor of the bus adapter.
        /// </summary>
        public string DlaVendor { get; set; }

        /// <summary>
        /// Device name of the bus adapter.
        /// </summary>
        public string DlaDeviceName { get; set; }

        /// <summary>
        /// Writes the settings, one a line; a null text is written as an empty line.
        /// </summary>
        public void SaveConfiguration(TextWriter streamWriter)
        {
            streamWriter.WriteLine(DeviceId.ToString(CultureInfo.InvariantCulture));
            streamWriter.WriteLine(Convert.ToInt32(DeviceType, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            streamWriter.WriteLine(DeviceAddr.ToString(CultureInfo.InvariantCulture));
            streamWriter.WriteLine(CbfFilePath);
            streamWriter.WriteLine(ByteOrder);
            streamWriter.WriteLine(DlaVendor);
            streamWriter.WriteLine(DlaDeviceName);
        }

        /// <summary>
        /// Reads the settings in the order SaveConfiguration wrote them; an empty text line is null.
        /// </summary>
        public void LoadConfiguration(TextReader streamReader)
        {
            DeviceId = uint.Parse(streamReader.ReadLine(), CultureInfo.InvariantCulture);
            DeviceType = (DeviceTypes)int.Parse(streamReader.ReadLine(), CultureInfo.InvariantCulture);
            DeviceAddr = int.Parse(streamReader.ReadLine(), CultureInfo.InvariantCulture);
            CbfFilePath = ReadText(streamReader);
            ByteOrder = ReadText(streamReader);
            DlaVendor = ReadText(streamReader);
            DlaDeviceName = ReadText(streamReader);
        }

        private static string ReadText(TextReader streamReader)
        {
            string line = streamReader.ReadLine();
            return string.IsNullOrEmpty(line) ? null : line;
        }
    }
}
