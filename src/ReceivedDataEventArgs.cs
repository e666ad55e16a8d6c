#region using

using System;
using System.Collections.Generic;
using NemesisCore;
using static NemesisCore.CallbackData;

#endregion

namespace Nemesis
{
    /// <summary>
    /// Class contains data for <see cref="ProtocolSimDevice.DataReceived"/>
    /// </summary>
    public class ReceivedDataEventArgs : EventArgs
    {
        #region private Members

        /// <summary>
        /// Holds the caller's sequence as passed in; no copy is taken, so a lazy or mutable source
        /// is enumerated only when a handler reads it.
        /// </summary>
        private IEnumerable<KeyValuePair<uint, string>> parameterData;

        private string requestData;

        private RequestTypes requestType;

        private DateTime timestamp;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the parameter data.
        /// </summary>
        /// <value>The parameter data.</value>
        [CLSCompliant(false)]
        public IEnumerable<KeyValuePair<uint, string>> ParameterData
        {
            get { return parameterData; }
            private set { parameterData = value; }
        }

        /// <summary>
        /// Gets or sets the request data.
        /// </summary>
        /// <value>The request data.</value>
        public string RequestData
        {
            get { return requestData; }
            private set { requestData = value; }
        }

        /// <summary>
        /// Gets or sets the request type.
        /// </summary>
        /// <value>The request type.</value>
        public RequestTypes TypeOfRequest
        {
            get { return requestType; }
            private set { requestType = value; }
        }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>The timestamp.</value>
        public DateTime Timestamp
        {
            get { return timestamp; }
            private set { timestamp = value; }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ReceivedDataEventArgs"/> class.
        /// </summary>
        /// <param name="parameterData">The parameter data.</param>
        /// <param name="requestData">The request data.</param>
        /// <param name="requestType">The request type.</param>
        /// <param name="timeStamp">The time stamp.</param>
        [CLSCompliant(false)]
        public ReceivedDataEventArgs(IEnumerable<KeyValuePair<uint, string>> parameterData, string requestData, RequestTypes requestType, DateTime timeStamp)
        {
            // Every property has a private setter, so these four values are fixed at construction
            // and handlers see a read-only snapshot of the request.
            ParameterData = parameterData;
            // No value is checked for null; a handler must cope with null parameter data or null
            // request text.
            RequestData = requestData;
            // The time is taken from the caller rather than read here, so it reflects when the
            // caller stamped the request, not when the event was raised.
            Timestamp = timeStamp;
            TypeOfRequest = requestType;
        }

        #endregion
    }
}
