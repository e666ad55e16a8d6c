// Stand-in for part of the simulator's core library NemesisCore (not in this repository):
// a simulator's configured responses. The bus is not rebuilt, so a started engine sends nothing.

using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NemesisCore
{
    public class ResponseManager
    {
        /// <summary>
        /// The configured responses: a request id and its response data each.
        /// </summary>
        public List<KeyValuePair<uint, string>> EventList { get; } = new List<KeyValuePair<uint, string>>();

        internal bool Started { get; set; }

        public void Start()
        {
            Started = true;
        }

        /// <summary>
        /// Writes the count, then the id and the data of each response, one a line.
        /// </summary>
        public void SaveConfiguration(TextWriter textWriter)
        {
            textWriter.WriteLine(EventList.Count);
            foreach (KeyValuePair<uint, string> response in EventList)
            {
                textWriter.WriteLine(response.Key);
                textWriter.WriteLine(response.Value);
            }
        }

        /// <summary>
        /// Reads what SaveConfiguration wrote in place of the responses held.
        /// </summary>
        public void LoadConfiguration(TextReader textReader)
        {
            int count = int.Parse(textReader.ReadLine(), CultureInfo.InvariantCulture);
            EventList.Clear();
            for (int i = 0; i < count; i++)
            {
                uint id = uint.Parse(textReader.ReadLine(), CultureInfo.InvariantCulture);
                EventList.Add(new KeyValuePair<uint, string>(id, textReader.ReadLine()));
            }
        }
    }
}
