/*
 * Saves the selected simulated device to a line-based text archive and rebuilds the device list
 * from one. The archive holds a version line, a device count, and then for each device its
 * simulation type, the device's own settings, a True/False flag followed by optional response
 * data, and a J1939 name line that may be empty. Loading adds each device to the shared list and
 * makes it the current selection, so the last device read ends up selected. The manager is a
 * lazily created singleton. The device list and the current selection live in static fields, and
 * selection changes are reported through PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Linq;
using NemesisCore;
using ResponseManager;
using ConfigurationManager;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
namespace Nemesis
{
    public class DeviceManager : INotifyPropertyChanged,IConfiguration
    {
        #region Save and Load
        public void SaveConfiguration(TextWriter streamWriter)
        {
            // The selection is read from the singleton, not from this. The version and count lines
            // below are both fixed at 1 because only this one device is written.
            SimDevice currentSelectedDevice = DeviceManager.Instance.CurrentSelectedDevice;
            if (null != streamWriter)
            {
                streamWriter.WriteLine(1);
                streamWriter.WriteLine(1);
                streamWriter.WriteLine(Convert.ToInt32(currentSelectedDevice.SimType));

                currentSelectedDevice.SaveConfiguration(streamWriter);
                // The True/False line is always written, so the reader stays in step. Response
                // data follows only when SimID is not -1 and the core response manager has events.
                if (((ProtocolSimDevice)currentSelectedDevice).SimID != -1)
                {
                    if (currentSelectedDevice.NemesisCoreResponseManager.EventList.Count != 0)
                    {
                        streamWriter.WriteLine(true);
                        currentSelectedDevice.NemesisCoreResponseManager.SaveConfiguration(streamWriter);
                    }
                    else
                    {
                        streamWriter.WriteLine(false);
                    }
                }
                else
                {
                    streamWriter.WriteLine(false);
                }

                if (currentSelectedDevice.DeviceConfig.J1939Name != 0)
                {
                    // Written and read back with the invariant culture, so a negative name (bit 63
                    // set) keeps a plain minus sign and round-trips.
                    streamWriter.WriteLine(Convert.ToString(currentSelectedDevice.DeviceConfig.J1939Name, CultureInfo.InvariantCulture));
                }
                else
                {
                    // An empty line stands for a zero name, and LoadConfiguration turns it back
                    // into 0.
                    streamWriter.WriteLine(string.Empty);
                }
            }
        }

        public void LoadConfiguration(TextReader streamReader)
        {
            String methodName = null;
            int myCount = 0;
            SimulationTypes simulationType;
            int numberOfDevices;
            try
            {
                if (null != streamReader)
                {
                    // The first line must be 1. Any other version throws, and the catch below
                    // rewraps it as a fatal error.
                    if (int.Parse(streamReader.ReadLine(), CultureInfo.InvariantCulture) != 1)
                    {
                        StackFrame frame = new StackFrame(1, true);
                        methodName = frame.GetMethod().ToString();
                        uint lno = (uint)frame.GetFileLineNumber();
                        throw new NemesisException("Error: Unsupported Archive version.", NemesisExceptionCode_t.CFG_ARCHIVE_UNSUPPORTED_VERSION, NemesisErrorType_t.CONFIG_ERROR_MSG, "Method: " + methodName, lno);
                    }

                    // A line that is missing or not a number makes int.Parse throw, and the
                    // SystemException catch reports it.
                    numberOfDevices = int.Parse(streamReader.ReadLine(), CultureInfo.InvariantCulture);

                    while (myCount < numberOfDevices)
                    {
                        SimDevice myCurrentSimDevice = null;
                        // Each device starts with its simulation type. Only Protocol creates a
                        // device; Trace and unknown values throw, which ends the load.
                        simulationType = (SimulationTypes)(int.Parse(streamReader.ReadLine(), CultureInfo.InvariantCulture));

                        switch(simulationType)
                        {
                            case SimulationTypes.Protocol:
                                myCurrentSimDevice = new ProtocolSimDevice();
                                break;
                            case SimulationTypes.Trace:
                            {
                                StackFrame frame = new StackFrame(1, true);
                                methodName = frame.GetMethod().ToString();
                                uint lno = (uint)frame.GetFileLineNumber();
                                throw new NemesisException("Error", NemesisExceptionCode_t.TRC_SIM_NOT_SUPP, NemesisErrorType_t.CONFIG_WARNING_MSG, "Method: " + methodName, lno);
                            }
                            default:
                            {
                                StackFrame frame = new StackFrame(1, true);
                                methodName = frame.GetMethod().ToString();
                                uint lno = (uint)frame.GetFileLineNumber();
                                throw new NemesisException("Error: Unsupported simulation type.", NemesisExceptionCode_t.CFG_SIM_TYPE_NOT_SUPP, NemesisErrorType_t.CONFIG_WARNING_MSG, "Method: " + methodName, lno);
                            }
                        }

                        // The device reads its own lines here, from the point after its type line,
                        // before the responses flag is read.
                        myCurrentSimDevice.LoadConfiguration(streamReader);
                        if (null!= myCurrentSimDevice)
                        {
                            DeviceList.Add(myCurrentSimDevice);
                            // Every loaded device becomes the selection in turn, which raises
                            // PropertyChanged each time. Loaded devices skip AddDevices, so
                            // DeviceCount and DeviceAddr are left as they are.
                            CurrentSelectedDevice = myCurrentSimDevice;
                        }
                        myCurrentSimDevice.CreateSimInfo();

                        String hasResponses = streamReader.ReadLine();
                        // A True line means response data follows directly. For example, "True"
                        // leads into the response block and then the J1939 line, while "False" or
                        // an empty line goes straight to the J1939 line.
                        if (!String.IsNullOrEmpty(hasResponses) && Convert.ToBoolean(hasResponses, CultureInfo.InvariantCulture) == true)
                        {
                            // The core manager parses the stream first. ResponseManager gets the
                            // device's protocol type, and then it and BroadcastManager load from
                            // the core manager's data, not from the stream.
                            myCurrentSimDevice.NemesisCoreResponseManager.LoadConfiguration(streamReader);
                            myCurrentSimDevice.ResponseManager.ProtocolType = myCurrentSimDevice.DeviceConfig.DeviceType;
                            myCurrentSimDevice.ResponseManager.LoadConfiguration(myCurrentSimDevice.NemesisCoreResponseManager);
                            myCurrentSimDevice.BroadcastManager.LoadConfiguration(myCurrentSimDevice.NemesisCoreResponseManager);
                        }

                        String j1939Name = streamReader.ReadLine();
                        if (!(string.IsNullOrEmpty(j1939Name)))
                        {
                            myCurrentSimDevice.DeviceConfig.J1939Name = Convert.ToInt64(j1939Name, CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            myCurrentSimDevice.DeviceConfig.J1939Name = 0;
                        }

                        // A device counts as loaded only when both DLA fields are set after its
                        // own load. Otherwise the whole load stops with an archive error.
                        if (null != myCurrentSimDevice.DeviceConfig.DlaVendor && null != myCurrentSimDevice.DeviceConfig.DlaDeviceName)
                        {
                            myCount++;
                        }
                        else
                        {
                            System.Diagnostics.StackFrame frame = new System.Diagnostics.StackFrame(1, true);
                            methodName = frame.GetMethod().ToString();
                            UInt32 lno = (uint)frame.GetFileLineNumber();
                            throw new NemesisException("Error in archive:", NemesisExceptionCode_t.OS_INVALID_FILE_CFG_FILE_ARCHIVE, NemesisErrorType_t.CONFIG_ERROR_MSG, "Method: " + methodName, lno);
                        }
                    }
                }
            }

           catch (NemesisException e)
           {
               // Nemesis errors from inside the load are rethrown as a fatal
               // CFG_ARCHIVE_PARAM_FAIL. The original message and file and line details are kept.
               throw new NemesisException(e.Message, NemesisExceptionCode_t.CFG_ARCHIVE_PARAM_FAIL, NemesisErrorType_t.CONFIG_FATAL_MSG, e.getFileName(), e.getLineNumber());

           }
            catch (SystemException e)
            {
                // Parse, format and other system errors are wrapped the same way, with the calling
                // method taken from the stack frame.
                StackFrame frame = new StackFrame(1, true);
                methodName = frame.GetMethod().ToString();
                uint lno = (uint)frame.GetFileLineNumber();
                throw new NemesisException(e.Message, NemesisExceptionCode_t.CFG_ARCHIVE_PARAM_FAIL, NemesisErrorType_t.CONFIG_FATAL_MSG, "Method: " + methodName, lno);
            }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Private so that the only instance comes from Instance.
        /// </summary>
        private DeviceManager()
        {
        }
        #endregion
        #region parameters
        /// <summary>
        /// Static and created on first read of DeviceList. RemoveDevices reads this field directly
        /// rather than through the property.
        /// </summary>
        private static ObservableCollection<SimDevice> s_DeviceList;
        public ObservableCollection<SimDevice> DeviceList
        {
            get
            {
                if (null == s_DeviceList)
                {
                    s_DeviceList = new ObservableCollection<SimDevice>();
                }
                return s_DeviceList;
            }
        }

        private static SimDevice _currentSelectedDevice;
        public SimDevice CurrentSelectedDevice
        {
            get
            {
                return _currentSelectedDevice;
            }
            set
            {
                // The event fires only on a real change, so setting the same device twice raises
                // one notification.
                if (value != _currentSelectedDevice)
                {
                    _currentSelectedDevice = value;
                    this.OnPropertyChanged(Properties.CurrentSelectedDevice);
                }
            }
        }
        private int _DeviceCount=0;
        public int DeviceCount
        {
            get { return this._DeviceCount; }
            set
            {
                this._DeviceCount = value;
            }
        }
        /// <summary>
        /// The address is the count before it is incremented: the first device gets 0 and the next
        /// gets 1. Removing a device never lowers the count, so after adding three devices and
        /// removing one, the next device gets address 3. A null device is ignored.
        /// </summary>
        public void AddDevices(SimDevice simulatorDevice)
        {
            if (null != simulatorDevice)
            {
                simulatorDevice.DeviceConfig.DeviceAddr = _DeviceCount;
                _DeviceCount++;
                DeviceList.Add(simulatorDevice);
            }
        }
        public void RemoveDevices(int index)
        {
            // The device's sim info is deleted before it leaves the list. An index out of range
            // throws from ElementAt before anything is removed.
            DeviceManager.s_DeviceList.ElementAt(index).DeleteSimInfo();
            DeviceManager.s_DeviceList.RemoveAt(index);
        }
        #endregion
        #region Singleton instance
        private static DeviceManager instance = null;
        public static DeviceManager Instance
        {
            get
            {
                // Created on the first access and reused after that.
                if (instance == null)
                {
                    instance = new DeviceManager();
                }
                return instance;
            }
        }
        enum Properties
        {
            CurrentSelectedDevice=0
        }
        #endregion

        #region Events
        /// <summary>
        /// The attribute targets the event's backing field, so subscribers are left out of
        /// serialization.
        /// </summary>
        [field:NonSerialized] public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(Properties e)
        {
            if(null != PropertyChanged)
            {
                // The enum member's name, "CurrentSelectedDevice", is sent as the property name.
                // It matches the public property, so bindings on that property refresh.
                this.PropertyChanged(this, new PropertyChangedEventArgs(e.ToString()));
            }
        }
        #endregion
    }
}
