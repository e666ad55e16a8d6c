// Stand-in for part of the simulator's core library NemesisCore (not in this repository):
// the record of each simulator of the process. The bus adapter is not rebuilt, so a started
// simulator sends nothing anywhere.

using System.Collections.Generic;

namespace NemesisCore
{
    public class ConnectionManager
    {
        private class SimInfo
        {
            public IRequestCallback Callback;
            public DataManager DataManager = new DataManager();
            public ResponseManager ResponseManager = new ResponseManager();
            public bool Running;
            public uint DeviceId;
            public DeviceTypes DeviceType;
            public uint Address;
            public uint GlobalAddress;
            public string DescriptionFile;
            public string ByteOrder;
            public long J1939Name;
        }

        private readonly Dictionary<int, SimInfo> simulators = new Dictionary<int, SimInfo>();

        private ConnectionManager()
        {
        }

        public static ConnectionManager Instance { get; } = new ConnectionManager();

        /// <summary>
        /// Returns a new simulator id, or -1 when the callback has one already.
        /// </summary>
        public int CreateSimInfo(IRequestCallback callback)
        {
            int id = 0;
            foreach (KeyValuePair<int, SimInfo> simulator in simulators)
            {
                if (simulator.Value.Callback == callback)
                {
                    return -1;
                }
            }

            while (simulators.ContainsKey(id))
            {
                id++;
            }

            simulators[id] = new SimInfo { Callback = callback };
            return id;
        }

        public void DeleteSimInfo(int id)
        {
            simulators.Remove(id);
        }

        public DataManager GetDataManager(int id)
        {
            return simulators.TryGetValue(id, out SimInfo simulator) ? simulator.DataManager : null;
        }

        public ResponseManager GetResponseManager(int id)
        {
            return simulators.TryGetValue(id, out SimInfo simulator) ? simulator.ResponseManager : null;
        }

        /// <summary>
        /// Loads the description file and marks the simulator running. Returns simulatorId, or -1
        /// when the id is unknown, belongs to another callback or the file cannot be read.
        /// </summary>
        public int StartSimulator(uint deviceId, DeviceTypes type, uint address, uint globalAddress, string descriptionFile, string byteOrder, IRequestCallback callback, int simulatorId, long j1939Name)
        {
            if (!simulators.TryGetValue(simulatorId, out SimInfo simulator) || simulator.Callback != callback)
            {
                return -1;
            }

            try
            {
                simulator.DataManager.Load(descriptionFile);
            }
            catch (System.SystemException)
            {
                return -1;
            }

            simulator.DeviceId = deviceId;
            simulator.DeviceType = type;
            simulator.Address = address;
            simulator.GlobalAddress = globalAddress;
            simulator.DescriptionFile = descriptionFile;
            simulator.ByteOrder = byteOrder;
            simulator.J1939Name = j1939Name;
            simulator.Running = true;
            return simulatorId;
        }

        public void StopSimulator(int id)
        {
            if (simulators.TryGetValue(id, out SimInfo simulator))
            {
                simulator.Running = false;
                simulator.ResponseManager.Started = false;
            }
        }
    }
}
