// Stand-in for part of the simulator's core library NemesisCore (not in this repository):
// what the core hands to a simulated device for each request it received on the bus.

using System;
using System.Collections.Generic;

namespace NemesisCore
{
    /// <summary>
    /// One request received by a simulated device.
    /// </summary>
    public class CallbackData
    {
        public enum RequestTypes
        {
            READ,
            WRITE,
            GRQST,
            RESPONSE,
            ACK,
            DM1,
        }

        public List<uint> IdList { get; set; } = new List<uint>();

        public RequestTypes Type { get; set; }

        public string Data { get; set; }

        public DateTime Timestamp { get; set; }
    }

    /// <summary>
    /// Receiver of the requests of one simulator.
    /// </summary>
    public interface IRequestCallback
    {
        void NotifyRequest(CallbackData data);
    }
}
