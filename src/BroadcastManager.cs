using System.Collections.Generic;

namespace Nemesis
{
    /// <summary>
    /// Messages a device broadcasts, taken from the core's response data.
    /// </summary>
    public class BroadcastManager
    {
        private readonly List<KeyValuePair<uint, string>> messages = new List<KeyValuePair<uint, string>>();

        public void LoadConfiguration(NemesisCore.ResponseManager responseManager)
        {
            messages.Clear();
            messages.AddRange(responseManager.EventList);
        }
    }
}
