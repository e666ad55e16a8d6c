/*
 * Simulates a protocol device on top of a simulator owned by ConnectionManager, identified by
 * SimulatorID. Starting the simulation passes this object in as the request callback. Each
 * incoming request is logged in a request DataTable, where repeats are counted and new requests
 * get a row. A parameter DataTable holds configured values, pushes them into the DataManager and
 * tracks current values changed by WRITE requests. Both tables are guarded by locking the table
 * object itself. A requestTableChanged flag set during request handling is cleared by
 * UpdateIncomingRequestTable, which tells the view to re-read the log. A static address list stops
 * two devices of the same type from running at one address.
 */
using NemesisCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
namespace Nemesis
{
    /// <summary>
    /// Device simulation for Protocol related business logic
    /// </summary>
    public class ProtocolSimDevice : SimDevice, IRequestCallback
    {
        #region private members
        /// <summary>
        /// Storage for request data.
        /// </summary>
        private ResponseManager.ResponseManager responseManager;

        /// <summary>
        /// Storage for broadcast data.
        /// </summary>
        private BroadcastManager broadcastManager;

        /// <summary>
        /// Request logging DataTable
        /// </summary>
        private DataTable requestTable;

        /// <summary>
        /// Parameter table keyed by the numeric Id column. Value is the configured value and CValue
        /// the current one, which WRITE requests update. NTN and Offset are only filled for E1939
        /// devices, by splitting the Id's hex form. Access is guarded by lock(paramList).
        /// </summary>
        private readonly DataTable paramList;

        /// <summary>
        /// Protocol simulator Id
        /// </summary>
        private int SimulatorID = -1;

        // Set when the request table changed and a refresh of the view is pending
        private bool requestTableChanged;

        // List to store device type and address
        private static List<KeyValuePair<int, DeviceTypes>> deviceAddressList = new List<KeyValuePair<int, DeviceTypes>>();

        /// <summary>
        /// Parameter list column name
        /// </summary>
        private enum ParamListColumnNames
        {
            /// <summary>
            /// Each member's ToString() becomes a paramList column name, so renaming a member
            /// renames the column and every lookup that uses it.
            /// </summary>
            Id = 0,
            Name,
            Formula,
            Value,
            CValue,
            NTN,
            Offset,
        }

        /// <summary>
        /// Settings properties file names
        /// </summary>
        private enum Properties
        {
            /// <summary>
            /// These names are passed to NotifyPropertyChanged and match the IncomingRequestTable
            /// and ParamList properties below, so listeners know which property to read again.
            /// </summary>
            IncomingRequestTable,
            ParamList,
        }

        /// <summary>
        /// Request table column name
        /// </summary>
        private enum RqstTableColumnNames
        {
            /// <summary>
            /// Each member's ToString() becomes a requestTable column name; the columns are added
            /// in this order in the constructor.
            /// </summary>
            Timestamp = 0,
            Count,
            Cycle,
            RqstType,
            Id,
            Name,
            Data,
            NTN,
            Offset,
        }

        #endregion

        #region Public Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public ProtocolSimDevice()
        {
            // The request log uses the invariant culture, matching the invariant formatting used
            // for ids throughout the class.
            requestTable = new DataTable
            {
                Locale = CultureInfo.InvariantCulture
            };
            // Id, NTN and Offset are string columns here so a row can hold "NA". Numbers written
            // to NTN and Offset are stored as text and parsed back in UpdateRequestTable.
            requestTable.Columns.Add(RqstTableColumnNames.Timestamp.ToString(), typeof(DateTime));
            requestTable.Columns.Add(RqstTableColumnNames.Count.ToString(), typeof(int));
            requestTable.Columns.Add(RqstTableColumnNames.Cycle.ToString(), typeof(int));
            requestTable.Columns.Add(RqstTableColumnNames.RqstType.ToString(), typeof(string));
            requestTable.Columns.Add(RqstTableColumnNames.Id.ToString(), typeof(string));
            requestTable.Columns.Add(RqstTableColumnNames.Name.ToString(), typeof(string));
            requestTable.Columns.Add(RqstTableColumnNames.Data.ToString(), typeof(string));
            requestTable.Columns.Add(RqstTableColumnNames.NTN.ToString(), typeof(string));
            requestTable.Columns.Add(RqstTableColumnNames.Offset.ToString(), typeof(string));

            // Unlike the request log, Id, NTN and Offset are uint here, so the Select filter in
            // AddParameter compares Ids as numbers.
            paramList = new DataTable();
            paramList.Columns.Add(ParamListColumnNames.Id.ToString(), typeof(uint));
            paramList.Columns.Add(ParamListColumnNames.Name.ToString(), typeof(string));
            paramList.Columns.Add(ParamListColumnNames.Formula.ToString(), typeof(string));
            paramList.Columns.Add(ParamListColumnNames.Value.ToString(), typeof(string));
            paramList.Columns.Add(ParamListColumnNames.CValue.ToString(), typeof(string));
            paramList.Columns.Add(ParamListColumnNames.NTN.ToString(), typeof(uint));
            paramList.Columns.Add(ParamListColumnNames.Offset.ToString(), typeof(uint));
        }

        #endregion
        

        #region Public Properties

        /// <summary>
        /// Callback for new protocol data reception
        /// </summary>
        public void NotifyRequest(CallbackData data)
        {
            // Entry point from the simulator for each received request; all logging and event
            // raising happens synchronously inside UpdateRequestTable.
            UpdateRequestTable(data);
        }

        /// <summary>
        /// Simulation type: Protocol
        /// </summary>
        public override SimulationTypes SimType => SimulationTypes.Protocol;

        /// <summary>
        /// Request and response manager
        /// </summary>
        public override ResponseManager.ResponseManager ResponseManager
        {
            // Created on first access and reused afterwards; DeleteSimulatorInfo clears its
            // contents but keeps the instance.
            get { return responseManager ?? (responseManager = new ResponseManager.ResponseManager()); }
        }

        /// <summary>
        /// Broadcast manager
        /// </summary>
        public override BroadcastManager BroadcastManager
        {
            get { return broadcastManager ?? (broadcastManager = new BroadcastManager()); }
        }

        /// <summary>
        /// Data manager field parameter list
        /// </summary>
        public DataManager DataManager => (DataManager)ConnectionManager.Instance.GetDataManager(SimulatorID);

        /// <summary>
        /// Response manager field parameter list
        /// </summary>
        public override NemesisCore.ResponseManager NemesisCoreResponseManager => ConnectionManager.Instance.GetResponseManager(SimulatorID);

        /// <summary>
        /// Simulator ID for E1939, CAN protocol simulator
        /// </summary>
        public int SimID => SimulatorID;

        #endregion

        #region Public Methods

        /// <summary>
        /// Parameter data request removal from response list using the index parameter.
        /// </summary>
        /// <param name="index">index into the parameter table.</param>
        public void RemoveParameterDataByIndex(string index)
        {
            NemesisPCLTraceMessage.UpdateLog("In", "removing Parameter data from DataTable");

            lock (paramList)
            {
                // Matches rows by the value of their Id column, not by row position. The index
                // string is parsed as a uint for each row, so a non-numeric string throws.
                for (var i = 0; i < paramList.Rows.Count; i++)
                {
                    var row = paramList.Rows[i];

                    if (Convert.ToUInt32(row[ParamListColumnNames.Id.ToString()], CultureInfo.InvariantCulture) != Convert.ToUInt32((index), CultureInfo.InvariantCulture))
                    {
                        continue;
                    }

                    row.Delete();
                }
            }

            NemesisPCLTraceMessage.UpdateLog("In", "Parameter data removed from DataTable");
        }

        /// <summary>
        /// Add one parameter to parameter list.
        /// </summary>
        /// <param name="data">New/Update parameter information</param>
        public void AddParameter(ParameterData data)
        {
            NemesisPCLTraceMessage.UpdateLog("In", "Adding parameter to parameter list.");

            // A missing object or name is rejected with a NemesisException tagged with the calling
            // method's name and line, taken from StackFrame(1).
            if (data == null || data.ParamName == null)
            {
                StackFrame frame = new StackFrame(1, true);
                string name = frame.GetMethod().ToString();
                uint lineNum = (uint)frame.GetFileLineNumber();
                throw new NemesisException(
                    "Invalid parameter",
                    NemesisExceptionCode_t.PROTOCOL_INVALID_PARAMETER,
                    NemesisErrorType_t.WARNING_CLASS,
                    "Nemesis::" + name,
                    lineNum);
            }

            lock (paramList)
            {
                // The filter reads like "Id=123". An empty result means the parameter is new;
                // otherwise the first match is updated.
                DataRow[] row = paramList.Select(string.Format(CultureInfo.InvariantCulture, "{0}={1}", ParamListColumnNames.Id.ToString(), data.ParamId));

                if (row.Length == 0)
                {
                    DataRow newRow = paramList.NewRow();
                    newRow[ParamListColumnNames.Id.ToString()] = data.ParamId;
                    newRow[ParamListColumnNames.Name.ToString()] = data.ParamName;
                    newRow[ParamListColumnNames.Formula.ToString()] = data.ParamFormula;
                    newRow[ParamListColumnNames.Value.ToString()] = data.Value;
                    newRow[ParamListColumnNames.CValue.ToString()] = data.Value;
                    // For E1939 the Id is formatted as eight hex digits: the first four give NTN,
                    // the last four give Offset. Example: ParamId 0x00120034 gives "00120034", so
                    // NTN is 0x0012 (18) and Offset is 0x0034 (52).
                    if (DeviceConfig.DeviceType == DeviceTypes.Device_E1939)
                    {
                        newRow[ParamListColumnNames.NTN.ToString()] = UInt32.Parse((data.ParamId).ToString("X8", CultureInfo.InvariantCulture).Substring(0, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        newRow[ParamListColumnNames.Offset.ToString()] = UInt32.Parse((data.ParamId).ToString("X8", CultureInfo.InvariantCulture).Substring(4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    }
                    // The DataManager is updated before the row is added, so if SetParameterValue
                    // throws, the table is left unchanged.
                    DataManager.SetParameterValue(data.ParamId, data.Value, data.ParamFormula);
                    paramList.Rows.Add(newRow);
                    NotifyPropertyChanged(Properties.ParamList.ToString());
                }
                else
                {
                    // An update keeps the existing Name, NTN and Offset. It resets both Value and
                    // CValue to the new value and replaces the formula.
                    DataManager.SetParameterValue(data.ParamId, data.Value, data.ParamFormula);
                    row[0][ParamListColumnNames.Value.ToString()] = data.Value;
                    row[0][ParamListColumnNames.CValue.ToString()] = data.Value;
                    row[0][ParamListColumnNames.Formula.ToString()] = data.ParamFormula;
                    NotifyPropertyChanged(Properties.ParamList.ToString());
                }
            }

            NemesisPCLTraceMessage.UpdateLog("In", "Parameter list updated.");
        }

        /// <summary>
        /// To update incoming request information and change events of requestTable Datatable
        /// </summary>
        public void UpdateIncomingRequestTable()
        {
            NemesisPCLTraceMessage.UpdateLog("In", "Refreshing incoming request DataTable.");

            // If another thread holds the monitor, the refresh is skipped rather than waited for.
            // The change flag stays set, so a later call still delivers the notification.
            if (Monitor.TryEnter(this))
            {
                try
                {
                    // The flag is cleared before notifying, so a request logged while listeners
                    // run sets it again and is picked up by the next refresh.
                    if (requestTableChanged)
                    {
                        requestTableChanged = false;
                        NotifyPropertyChanged(Properties.IncomingRequestTable.ToString());
                    }
                }
                finally
                {
                    Monitor.Exit(this);
                }
            }

            NemesisPCLTraceMessage.UpdateLog("In", "Incoming request DataTable refresh finished.");
        }

        /// <summary>
        /// Request logging DataTable source.
        /// </summary>
        /// <returns>Request logging table</returns>
        public DataTable IncomingRequestTable
        {
            // Readers get a copy taken under the lock, so they never see a half-updated table, and
            // edits to the copy leave the log untouched.
            get { lock (requestTable) { return requestTable.Copy(); } }
        }
        
        /// <summary>
        /// Returns Parameter List table View
        /// </summary>
        /// <returns>Parameter List table</returns>
        public DataView ParamList => paramList.DefaultView;

        /// <summary>
        /// Protocol device address list for all protocols
        /// </summary>
        public static List<KeyValuePair<int, DeviceTypes>> DeviceAddressList { get => deviceAddressList; set => deviceAddressList = value; }


        #endregion

        #region Private Methods

        /// <summary>
        /// Logging protocol request in request table
        /// </summary>
        /// <param name="callbackData">The newly received protocol data</param>
        public void UpdateRequestTable(CallbackData callbackData)
        {
            // A null callback is ignored completely: no row, no change flag and no DataReceived
            // event.
            if (callbackData == null)
            {
                return;
            }

            // For each request, idString and name collect one entry per id joined by "; ". Two ids
            // 0xAB and 0x1234 give "0x000000AB; 0x00001234".
            bool dataExist = false;
            string idString = "";
            string name = "";
            List<KeyValuePair<uint, string>> valueList = new List<KeyValuePair<uint, string>>();
            DataManager dataManager = (DataManager)ConnectionManager.Instance.GetDataManager(SimulatorID);

            foreach (uint id in callbackData.IdList)
            {
                idString += "0x" + id.ToString("X8", CultureInfo.InvariantCulture) + "; ";
                string paramName = string.Empty;

                // How the name is looked up depends on the request type. RESPONSE and ACK get no
                // name. DM1 uses a service name lookup, whose second argument is 1 for E1939 and
                // CAN and 2 otherwise. All other types use a parameter name lookup. A failed
                // lookup is logged and becomes "NA".
                switch (callbackData.Type)
                {
                    case CallbackData.RequestTypes.RESPONSE:
                    case CallbackData.RequestTypes.ACK:
                        paramName = null;
                        break;
                    case CallbackData.RequestTypes.DM1:
                        try
                        {
                            if ((DeviceConfig.DeviceType == DeviceTypes.Device_E1939) || (DeviceConfig.DeviceType == DeviceTypes.Device_CAN))
                            {
                                paramName = dataManager.GetServiceName(id.ToString(CultureInfo.InvariantCulture), 1);
                            }
                            else
                            {
                                paramName = dataManager.GetServiceName(id.ToString(CultureInfo.InvariantCulture), 2);
                            }
                        }
                        catch
                        {
                            string errorString = "Service name does not exist for ID " + id.ToString(CultureInfo.InvariantCulture);
                            Trace.WriteLine(errorString);
                            NemesisPCLTraceMessage.UpdateLog("Warning", errorString);
                            paramName = null;
                        }
                        break;
                    default:
                        try
                        {
                            paramName = dataManager.GetParameterName(id);
                        }
                        catch
                        {
                            string errorString = "Parameter ID does not exist: " + id.ToString(CultureInfo.InvariantCulture);
                            Trace.WriteLine(errorString);
                            NemesisPCLTraceMessage.UpdateLog("Warning", errorString);
                            paramName = null;
                        }
                        break;
                }

                name += ((paramName == null) ? "NA" : paramName) + "; ";
                valueList.Add(new KeyValuePair<uint, string>(id, paramName ?? "NA"));
            }

            // These calls strip the trailing "; ". An empty IdList leaves both strings empty and
            // makes Substring throw, so at least one id is expected.
            idString = idString.Substring(0, idString.Length - 2);
            name = name.Substring(0, name.Length - 2);

            lock (requestTable)
            {
                foreach (DataRow row in requestTable.Rows)
                {
                    // For J1939, rows are matched by id text alone, whatever the request type.
                    // Convert.ToInt32 with base 16 accepts the "0x" prefix but not a list, so a
                    // single id is expected here.
                    if (DeviceConfig.DeviceType == DeviceTypes.Device_J1939)
                    {
                        // Example: "0x0000FF10" parses to 65296, which lies in 0xFF00–0xFFFF. A
                        // matching row is then counted only when its Data is equal; different data
                        // skips the row, so the request ends up in a new row.
                        int idValue = Convert.ToInt32(idString, 16);

                        //Ids in the range 0xFF00 - 0xFFFF are only counted while their data stays the same
                        if ((callbackData.Data != null) &&
                            ((string)row[RqstTableColumnNames.Id.ToString()]).Equals(idString) &&
                            (idValue >= 0xFF00) && (idValue <= 0xFFFF))
                        {
                            if (callbackData.Data.Equals(row[RqstTableColumnNames.Data.ToString()]))
                            {
                                row[RqstTableColumnNames.Count.ToString()] = (int)row[RqstTableColumnNames.Count.ToString()] + 1;
                                row[RqstTableColumnNames.Timestamp.ToString()] = callbackData.Timestamp;
                                dataExist = true;
                                break;
                            }

                            continue;
                        }

                        // Ids outside that range reuse the row with the same id and overwrite its
                        // Data with the latest payload.
                        if (((string)row[RqstTableColumnNames.Id.ToString()]).Equals(idString))
                        {
                            row[RqstTableColumnNames.Count.ToString()] = (int)row[RqstTableColumnNames.Count.ToString()] + 1;
                            row[RqstTableColumnNames.Timestamp.ToString()] = callbackData.Timestamp;
                            row[RqstTableColumnNames.Data.ToString()] = callbackData.Data;
                            dataExist = true;
                            break;
                        }

                        continue;
                    }

                    // For all other device types, a row matches only when both its request type
                    // text and its id equal the incoming ones.
                    string rowId = row[RqstTableColumnNames.Id.ToString()].ToString();

                    // E1939 rows stored with Id "NA" get their id rebuilt from NTN and Offset.
                    // Example: NTN 18 and Offset 52 give "0x" + "0012" + "0034" = "0x00120034",
                    // the same form idString has for a single id.
                    if ((DeviceConfig.DeviceType == DeviceTypes.Device_E1939) && rowId.Equals("NA"))
                    {
                        rowId = "0x" +
                            UInt32.Parse(row[RqstTableColumnNames.NTN.ToString()].ToString(), CultureInfo.InvariantCulture).ToString("X4", CultureInfo.InvariantCulture) +
                            UInt32.Parse(row[RqstTableColumnNames.Offset.ToString()].ToString(), CultureInfo.InvariantCulture).ToString("X4", CultureInfo.InvariantCulture);
                    }

                    // The type text comes from Common.UpdateProtocolSpecificData, the same call
                    // that fills RqstType for new rows, so stored and incoming text are
                    // comparable.
                    if (((string)row[RqstTableColumnNames.RqstType.ToString()]).Equals(Common.UpdateProtocolSpecificData(callbackData.Type.ToString(), DeviceConfig.DeviceType)) &&
                        rowId.Equals(idString))
                    {
                        row[RqstTableColumnNames.Count.ToString()] = (int)row[RqstTableColumnNames.Count.ToString()] + 1;
                        row[RqstTableColumnNames.Timestamp.ToString()] = callbackData.Timestamp;
                        row[RqstTableColumnNames.Data.ToString()] = callbackData.Data;
                        dataExist = true;
                        break;
                    }
                }
            }

            // No existing row matched, so a new row starts with Count 1 and the request's
            // timestamp and data.
            if (!dataExist)
            {
                lock (requestTable)
                {
                    DataRow row = requestTable.NewRow();

                    row[RqstTableColumnNames.Timestamp.ToString()] = callbackData.Timestamp;
                    row[RqstTableColumnNames.Count.ToString()] = 1;
                    row[RqstTableColumnNames.Name.ToString()] = name;
                    row[RqstTableColumnNames.Data.ToString()] = callbackData.Data;
                    row[RqstTableColumnNames.RqstType.ToString()] = Common.UpdateProtocolSpecificData(callbackData.Type.ToString(), DeviceConfig.DeviceType);
                    // E1939 WRITE, READ and GRQST requests are shown by NTN and Offset with Id
                    // "NA", which is the form rebuilt when matching. Every other request shows its
                    // id text, with "NA" in NTN and Offset.
                    if ((DeviceConfig.DeviceType == DeviceTypes.Device_E1939) &&
                        ((callbackData.Type == CallbackData.RequestTypes.WRITE) ||
                        (callbackData.Type == CallbackData.RequestTypes.READ) ||
                        (callbackData.Type == CallbackData.RequestTypes.GRQST)))
                    {
                        // Convert.ToInt64 with base 16 accepts the "0x" prefix. "0x00120034" is
                        // formatted back to "00120034" and split into NTN 0x0012 and Offset
                        // 0x0034.
                        string hexId = Convert.ToInt64(idString, 16).ToString("X8", CultureInfo.InvariantCulture);
                        row[RqstTableColumnNames.NTN.ToString()] = UInt32.Parse(hexId.Substring(0, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        row[RqstTableColumnNames.Offset.ToString()] = UInt32.Parse(hexId.Substring(4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        row[RqstTableColumnNames.Id.ToString()] = "NA";
                    }
                    else
                    {
                        row[RqstTableColumnNames.NTN.ToString()] = "NA";
                        row[RqstTableColumnNames.Offset.ToString()] = "NA";
                        row[RqstTableColumnNames.Id.ToString()] = idString;
                    }

                    requestTable.Rows.Add(row);
                }
            }

            // The flag is set whether a row was added or only updated. The view sees the change
            // only when UpdateIncomingRequestTable runs next.
            requestTableChanged = true;

            // A WRITE refreshes CValue for every parameter row whose Id is in the request, reading
            // the value back from the DataManager. A null value keeps the previous CValue.
            if (callbackData.Type == CallbackData.RequestTypes.WRITE)
            {
                lock (paramList)
                {
                    foreach (DataRow row in paramList.Rows)
                    {
                        uint paramId = (uint)row[ParamListColumnNames.Id.ToString()];
                        if (callbackData.IdList.Contains(paramId))
                        {
                            string paramValue = DataManager.GetStringParameterValue(paramId);
                            if (paramValue != null)
                            {
                                row[ParamListColumnNames.CValue.ToString()] = paramValue;
                            }
                        }
                    }
                }
            }

            // Subscribers get each id paired with its resolved name ("NA" when unknown), together
            // with the raw data, the timestamp and the request type.
            AddIdValuePairToList(valueList, callbackData.Data, callbackData.Timestamp, callbackData.Type);
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Create simulator information
        /// </summary>
        protected override void CreateSimulatorInfo()
        {
            NemesisPCLTraceMessage.UpdateLog("In", "Creating Protocol simulator.");

            // CreateSimInfo returns -1 on failure; any other value becomes this device's
            // SimulatorID and later keys the DataManager and response manager lookups.
            SimulatorID = ConnectionManager.Instance.CreateSimInfo(this);

            if (-1 == SimulatorID)
            {
                uint lineNum = (uint)new StackFrame(1, true).GetFileLineNumber();
                throw new NemesisException(
                    "SimulatorID already initialized",
                    NemesisExceptionCode_t.PROTOCOL_SIM_CREATION_ERROR,
                    NemesisErrorType_t.ERROR_CLASS,
                    "ProtocolSimDevice::CreateSimulatorInfo",
                    lineNum);
            }

            NemesisPCLTraceMessage.UpdateLog("In", "Protocol simulator created.");
        }

        /// <summary>
        /// Delete simulator information
        /// </summary>
        protected override void DeleteSimulatorInfo()
        {
            NemesisPCLTraceMessage.UpdateLog("In", "Deleting Protocol simulator.");
            // SimulatorID keeps its value after deletion; only the local response manager's
            // contents are cleared.
            ConnectionManager.Instance.DeleteSimInfo(SimulatorID);
            ResponseManager.Clear();
            NemesisPCLTraceMessage.UpdateLog("In", "Protocol simulator deleted.");
        }

        /// <summary>
        /// Start device simulation
        /// </summary>
        /// <returns>true or false</returns>
        protected override bool StartDeviceSimulation()
        {
            // Start is refused only when a running device already uses the same address and the
            // same type; the same address with another type is allowed.
            foreach (KeyValuePair<int, DeviceTypes> address in DeviceAddressList)
            {
                if (address.Key == this.DeviceConfig.DeviceAddr)
                {
                    if (address.Value == this.DeviceConfig.DeviceType)
                    {
                        StackFrame frame = new StackFrame(1, true);
                        string name = frame.GetMethod().ToString();
                        uint lineNum = (uint)frame.GetFileLineNumber();
                        throw new NemesisException(
                       "Protocol Device is already running at Address: ",
                       NemesisExceptionCode_t.PROTOCOL_START_REQUEST_FAILED,
                       NemesisErrorType_t.INFO_CLASS,
                       "Nemesis::" + name,
                       lineNum);
                    }
                }
            }

            // The protocol type is set on the response manager before the simulator starts.
            ResponseManager.ProtocolType = DeviceConfig.DeviceType;

            // The current SimulatorID, from CreateSimulatorInfo or a previous start, is passed in,
            // and the returned id replaces it. Passing this registers the device as the callback
            // for NotifyRequest.
            SimulatorID = ConnectionManager.Instance.StartSimulator(
            this.DeviceConfig.DeviceId,
            this.DeviceConfig.DeviceType,
            (uint)this.DeviceConfig.DeviceAddr,
            255,
            this.DeviceConfig.CbfFilePath,
            this.DeviceConfig.ByteOrder,
            this,
            SimulatorID,
            this.DeviceConfig.J1939Name);

            // On failure an exception is thrown before the log is cleared and before the address
            // is registered, so a failed start leaves no entry in DeviceAddressList.
            if (SimulatorID == -1)
            {
                StackFrame frame = new StackFrame(1, true);
                string name = frame.GetMethod().ToString();
                uint lineNum = (uint)frame.GetFileLineNumber();
                throw new NemesisException(
                    "Error starting protocol simulator - ",
                    NemesisExceptionCode_t.PROTOCOL_SIM_CREATION_ERROR,
                    NemesisErrorType_t.ERROR_CLASS,
                    "Nemesis::" + name,
                    lineNum);
            }

            // Each start begins with an empty request log. The change flag makes the view pick up the
            // cleared table.
            requestTable.Clear();
            requestTableChanged = true;

            // On each start every parameter's CValue is reset to its configured Value and pushed
            // into the DataManager. A failing parameter is logged with its name and value, and the
            // loop goes on with the rest.
            foreach (DataRow row in paramList.Rows)
            {
                row[ParamListColumnNames.CValue.ToString()] = row[ParamListColumnNames.Value.ToString()];

                try
                {
                    DataManager.SetParameterValue((uint)row[ParamListColumnNames.Id.ToString()], row[ParamListColumnNames.Value.ToString()] as string, row[ParamListColumnNames.Formula.ToString()] as string);
                }
                catch (Exception exc)
                {
                    string errorString = exc.Message + " Name=" + (string)row[ParamListColumnNames.Name.ToString()] + " Value=" + (row[ParamListColumnNames.Value.ToString()] as string);
                    StackFrame frame = new StackFrame(1, true);
                    string name = frame.GetMethod().ToString();
                    uint lineNum = (uint)frame.GetFileLineNumber();
                    NemesisPCLTraceMessage.UpdateLog("Error", "Nemesis::" + name + lineNum + ", " + errorString);
                }
            }

            // The response manager is started only after every parameter value has been pushed.
            ConnectionManager.Instance.GetResponseManager(SimulatorID).Start();
            // The address is registered only after a successful start; StopDeviceSimulation
            // removes it again.
            DeviceAddressList.Add(new KeyValuePair<int, DeviceTypes>(this.DeviceConfig.DeviceAddr, this.DeviceConfig.DeviceType));

            return true;
        }

        /// <summary>
        /// Stop device simulation
        /// </summary>
        protected override void StopDeviceSimulation()
        {
            ConnectionManager.Instance.StopSimulator(SimulatorID);
            // KeyValuePair compares by value, so this removes the first entry with the same
            // address and type.
            DeviceAddressList.Remove(new KeyValuePair<int, DeviceTypes>(this.DeviceConfig.DeviceAddr, this.DeviceConfig.DeviceType));
        }

        /// <summary>
        /// Save protocol configuration file
        /// </summary>
        protected override void SaveSimulatorConfig(TextWriter textWriter)
        {
            // A null writer is ignored and nothing is written.
            if (textWriter == null)
            {
                return;
            }

            // The format is a count line, then four lines per parameter: Id, Name, CValue and
            // Formula. The current value is saved, and LoadSimulatorConfig reads it back as both
            // Value and CValue.
            lock (paramList)
            {
                //Save Current Protocol Request List if any

                textWriter.WriteLine(paramList.Rows.Count);

                foreach (DataRow param in paramList.Rows)
                {
                    textWriter.WriteLine((uint)param[ParamListColumnNames.Id.ToString()]);
                    textWriter.WriteLine((string)param[ParamListColumnNames.Name.ToString()]);
                    textWriter.WriteLine(param[ParamListColumnNames.CValue.ToString()] as string);
                    textWriter.WriteLine(param[ParamListColumnNames.Formula.ToString()] as string);
                }
            }
        }

        /// <summary>
        /// Load Protocol config file
        /// </summary>
        /// <param name="textReader">config file TextReader</param>
        protected override void LoadSimulatorConfig(TextReader textReader)
        {
            if (textReader == null)
            {
                return;
            }

            lock (paramList)
            {
                //Load Current Protocol Request List if not existing then ignore
                string line = textReader.ReadLine();

                // A missing or non-numeric first line makes Parse throw. A count of zero or less
                // reads no further lines.
                int paramCount = Int32.Parse(line, CultureInfo.InvariantCulture);
                int paramIndex = 0;

                while (true)
                {
                    if (paramIndex >= paramCount)
                        break;

                    // Loaded rows are appended to the existing table with no duplicate check. They
                    // go only into the table; StartDeviceSimulation pushes them to the
                    // DataManager.
                    DataRow param = paramList.NewRow();

                    param[ParamListColumnNames.Id.ToString()] = UInt32.Parse(textReader.ReadLine(), CultureInfo.InvariantCulture);
                    param[ParamListColumnNames.Name.ToString()] = textReader.ReadLine();
                    param[ParamListColumnNames.Value.ToString()] = textReader.ReadLine();
                    param[ParamListColumnNames.CValue.ToString()] = param[ParamListColumnNames.Value.ToString()];

                    if (DeviceConfig.DeviceType == DeviceTypes.Device_E1939)
                    {
                        // The Id is split the same way as in AddParameter: the first four hex
                        // digits give NTN and the last four give Offset.
                        uint paramId = UInt32.Parse(param[ParamListColumnNames.Id.ToString()].ToString(), CultureInfo.InvariantCulture);
                        string hexId = paramId.ToString("X8", CultureInfo.InvariantCulture);
                        param[ParamListColumnNames.NTN.ToString()] = UInt32.Parse(hexId.Substring(0, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        param[ParamListColumnNames.Offset.ToString()] = UInt32.Parse(hexId.Substring(4), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    }

                    line = textReader.ReadLine();
                    param[ParamListColumnNames.Formula.ToString()] = line;
                    // A missing, empty or single-space formula line is stored as an empty formula.
                    if ((line == null) || ("" == line) || (" " == line))
                    {
                        param[ParamListColumnNames.Formula.ToString()] = "";
                    }

                    paramList.Rows.Add(param);
                    paramIndex++;
                }
            }
        }

        #endregion

        /// <summary>
        /// Notify control that new protocol data came in.
        /// </summary>
        /// <param name="idValuePairList">New data</param>
        /// <param name="timestamp">Message timestamp</param>
        /// <param name="type">Message type</param>
        private void AddIdValuePairToList(List<KeyValuePair<uint, string>> idValuePairList, string data, DateTime timestamp, CallbackData.RequestTypes type)
        {
            ReceivedDataEventArgs eventArgs = new ReceivedDataEventArgs(idValuePairList, data, type, timestamp);
            // The handler is copied to a local, so a subscriber removed between the null check and
            // the call cannot cause a null reference.
            DataReceivedEventHandler handler = DataReceived;
            if (handler != null)
            {
                // The sender argument is the simulator id rather than this object.
                handler.Invoke(SimID, eventArgs);
            }
        }


        /// <summary>
        /// Event for new protocol data.
        /// </summary>
        public event DataReceivedEventHandler DataReceived;

        /// <summary>
        /// Event for device switch: Starting or Stopping of protocol simulation.
        /// </summary>
        public event DeviceSwitchEventHandler DeviceSwitch;

        /// <summary>
        /// Notification to view that device status switched from stop to start or vice versa.
        /// </summary>
        public void NotifySwitch()
        {
            // Same pattern as AddIdValuePairToList: the handler is copied to a local and receives
            // SimID.
            DeviceSwitchEventHandler handler = DeviceSwitch;
            if (handler != null)
                handler(SimID);
        }
    }
}
