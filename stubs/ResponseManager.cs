// Stand-in for the simulator's ResponseManager library (not in this repository): the device's
// request and response manager and the resource strings the model reads from it.

using System.Collections.Generic;
using NemesisCore;

namespace ResponseManager
{
    /// <summary>
    /// The responses a device answers requests with, taken from the core's response data.
    /// </summary>
    public class ResponseManager
    {
        private readonly List<KeyValuePair<uint, string>> responses = new List<KeyValuePair<uint, string>>();

        public DeviceTypes ProtocolType { get; set; }

        public void LoadConfiguration(NemesisCore.ResponseManager responseManager)
        {
            responses.Clear();
            responses.AddRange(responseManager.EventList);
        }

        public void Clear()
        {
            responses.Clear();
        }
    }

    public static class Resources
    {
        public const string TraceWriteLineText = "Parameter value check failed.";
    }

    public static class WriteResource
    {
        public const string RegExNoSpecialCharacters = "^[a-zA-Z0-9 ]*$";
    }
}
