// Stand-in for part of the simulator's core library NemesisCore (not in this repository):
// its exception, error codes, trace log and device types, with only the members the model calls.

using System;
using System.Diagnostics;

namespace NemesisCore
{
    public enum NemesisExceptionCode_t
    {
        NCODE_NULL,
        CFG_ARCHIVE_UNSUPPORTED_VERSION,
        TRC_SIM_NOT_SUPP,
        CFG_SIM_TYPE_NOT_SUPP,
        OS_INVALID_FILE_CFG_FILE_ARCHIVE,
        CFG_ARCHIVE_PARAM_FAIL,
        PROTOCOL_INVALID_PARAMETER,
        PROTOCOL_SIM_CREATION_ERROR,
        PROTOCOL_START_REQUEST_FAILED,
    }

    public enum NemesisErrorType_t
    {
        CONFIG_ERROR_MSG,
        CONFIG_WARNING_MSG,
        CONFIG_FATAL_MSG,
        WARNING_CLASS,
        ERROR_CLASS,
        INFO_CLASS,
    }

    public enum ErrorCode
    {
        CODE_ERR_UNEXPECTED,
    }

    public enum DeviceTypes
    {
        Device_J1939,
        Device_E1939,
        Device_CAN,
    }

    /// <summary>
    /// Error raised by the core and by the model, with its code, type and the place it came from.
    /// </summary>
    public class NemesisException : Exception
    {
        private readonly string fileName;
        private readonly uint lineNumber;

        public NemesisException(string message, NemesisExceptionCode_t code, NemesisErrorType_t type, string fileName, uint lineNumber)
            : base(message)
        {
            this.fileName = fileName;
            this.lineNumber = lineNumber;
        }

        public string getFileName()
        {
            return fileName;
        }

        public uint getLineNumber()
        {
            return lineNumber;
        }
    }

    /// <summary>
    /// The core's log: one line a message on System.Diagnostics.Trace.
    /// </summary>
    public static class NemesisPCLTraceMessage
    {
        public static void UpdateLog(string kind, string text)
        {
            Trace.WriteLine(kind + ": " + text);
        }
    }
}
