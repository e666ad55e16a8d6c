// Stand-in for part of the simulator's core library NemesisCore (not in this repository):
// one simulator's parameter data, read from its device description file.
//
// The real description file is the maker's binary format. This stand-in reads a plain text file
// instead, one entry a line (blank lines are skipped), ids in decimal:
//   P;<id>;<name>                      a parameter that takes a number
//   P;<id>;<name>;<entry>|<entry>...   an enumeration parameter that takes one of its entries
//   S<table>;<id>;<name>               the name of a DM1 service in service table 1 or 2

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace NemesisCore
{
    public class DataManager
    {
        private class Parameter
        {
            public string Name;
            public List<string> Entries;
            public string Value;
            public string Formula;
        }

        private Dictionary<uint, Parameter> parameters = new Dictionary<uint, Parameter>();
        private Dictionary<string, string> services = new Dictionary<string, string>();

        /// <summary>
        /// Replaces the data with the content of a description file; throws when it cannot be read.
        /// </summary>
        internal void Load(string fileName)
        {
            var newParameters = new Dictionary<uint, Parameter>();
            var newServices = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(fileName))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                string[] fields = line.Split(';');
                uint id = uint.Parse(fields[1], CultureInfo.InvariantCulture);
                if (fields[0] == "P")
                {
                    newParameters[id] = new Parameter { Name = fields[2], Entries = fields.Length > 3 ? new List<string>(fields[3].Split('|')) : null };
                }
                else if (fields[0] == "S1" || fields[0] == "S2")
                {
                    newServices[ServiceKey(id, fields[0].Substring(1))] = fields[2];
                }
                else
                {
                    throw new FormatException("Unknown description entry: " + line);
                }
            }

            parameters = newParameters;
            services = newServices;
        }

        public List<string> GetEnumerationList(uint id)
        {
            return parameters.TryGetValue(id, out Parameter parameter) && parameter.Entries != null ? new List<string>(parameter.Entries) : null;
        }

        public string GetParameterName(uint id)
        {
            return Find(id).Name;
        }

        public uint GetParameterId(string name)
        {
            foreach (KeyValuePair<uint, Parameter> parameter in parameters)
            {
                if (parameter.Value.Name == name)
                {
                    return parameter.Key;
                }
            }

            throw Error("Parameter name does not exist: " + name);
        }

        public bool CheckStringValue(uint id, string value)
        {
            if (value == null)
            {
                return true;
            }

            Parameter parameter = Find(id);
            return parameter.Entries != null ? parameter.Entries.Contains(value) : double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        public void SetParameterValue(uint id, string value, string formula)
        {
            if (!CheckStringValue(id, value))
            {
                throw Error("Value " + value + " is not allowed for parameter ID " + id.ToString(CultureInfo.InvariantCulture));
            }

            Parameter parameter = Find(id);
            parameter.Value = value;
            parameter.Formula = formula;
        }

        public string GetStringParameterValue(uint id)
        {
            return Find(id).Value;
        }

        public string GetServiceName(string id, int table)
        {
            if (uint.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out uint serviceId) &&
                services.TryGetValue(ServiceKey(serviceId, table.ToString(CultureInfo.InvariantCulture)), out string name))
            {
                return name;
            }

            throw Error("Service name does not exist for ID " + id + " in table " + table.ToString(CultureInfo.InvariantCulture));
        }

        private Parameter Find(uint id)
        {
            if (parameters.TryGetValue(id, out Parameter parameter))
            {
                return parameter;
            }

            throw Error("Parameter ID does not exist: " + id.ToString(CultureInfo.InvariantCulture));
        }

        private static string ServiceKey(uint id, string table)
        {
            return table + ";" + id.ToString(CultureInfo.InvariantCulture);
        }

        private static NemesisException Error(string message)
        {
            return new NemesisException(message, NemesisExceptionCode_t.PROTOCOL_INVALID_PARAMETER, NemesisErrorType_t.WARNING_CLASS, "NemesisCore::DataManager", 0);
        }
    }
}
