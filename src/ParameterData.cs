/*
 * Holds one parameter's id, name, value, formula and enumeration list, resolved through a
 * DataManager, and raises PropertyChanged using Properties member names. Setting ParamName looks
 * up the id and assigns ParamId, which looks up the name and assigns ParamName again; ParamId's
 * equality check ends that loop. Value is stored only when the manager accepts it for the current
 * ParamId. On a NemesisException each setter clears dependent fields, notifies, and throws a new
 * NemesisException carrying the original message, file and line.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.ComponentModel;

using NemesisCore;
using ResponseManager;

namespace Nemesis
{
    public class ParameterData : INotifyPropertyChanged
    {
        /// <summary>
        /// Member names become PropertyChangedEventArgs names through ToString, so each must match
        /// its property's name exactly.
        /// </summary>
        private enum Properties { ParamId, ParamName, ParamFormula, Value, EnumerationList, IsEnumeration };
        public event PropertyChangedEventHandler PropertyChanged;

        private uint paramId;
        private string paramName;
        private string paramFormula;
        private string dataValue;
        private List<string> enumList;
        private DataManager dataManager;

        [CLSCompliant(false)]
        public ParameterData(DataManager dm, uint paramId, string paramName, string value, string paramFormula)
        {
            // With a null manager every field keeps its default: id 0, name, value, formula and
            // list null.
            if (dm != null)
            {
                dataManager = dm;
                this.paramId = paramId;
                // Fields are set directly here, so the given name and id are not checked against
                // each other and no change events are raised.
                enumList = dataManager.GetEnumerationList(this.paramId);
                this.paramName = paramName;
                dataValue = value;
                this.paramFormula = paramFormula;
            }
        }

        /// <summary>
        /// Returns weether parameter is a enumeration or not
        /// </summary>
        public bool IsEnumeration
        {
            // Only a null list means "not an enumeration"; an empty list still counts as one.
            get { return (enumList != null); }
        }

        /// <summary>
        /// Gets the nemeration list.
        /// </summary>
        public List<string> EnumerationList
        {
            get { return enumList; }
        }

        /// <summary>
        /// Gets or sets the param id.
        /// </summary>
        [CLSCompliant(false)]
        public uint ParamId
        {
            get { return paramId; }
            set
            {
                // This early return ends the ParamId/ParamName loop. For example, ParamName = "X"
                // with lookup id 5 sets ParamId to 5, which resets ParamName from id 5, which
                // assigns ParamId 5 again and returns here.
                if (paramId == value) return;
                try
                {
                    paramId = value;
                    NotifyPropertyChanged(Properties.ParamId);
                    // MaxValue is the "no parameter" marker set by ParamName's error path, so no
                    // name or enumeration lookup is made for it.
                    if (paramId != UInt32.MaxValue)
                    {
                        // Assigning through the property, not the field, triggers the reverse id
                        // lookup; a consistent name/id round trip makes that nested set stop at
                        // the equality check.
                        ParamName = dataManager.GetParameterName(paramId);
                        enumList = dataManager.GetEnumerationList(paramId);
                        NotifyPropertyChanged(Properties.ParamName);
                        NotifyPropertyChanged(Properties.EnumerationList);
                        NotifyPropertyChanged(Properties.IsEnumeration);
                    }
                }
                catch (NemesisCore.NemesisException ex)
                {
                    // A null name skips ParamName's id lookup, so this reset does not recurse back
                    // into ParamId.
                    ParamName = null;
                    Value = null;
                    NotifyPropertyChanged(Properties.ParamName);
                    NotifyPropertyChanged(Properties.Value);
                    throw new NemesisCore.NemesisException(ex.Message, NemesisExceptionCode_t.NCODE_NULL, (NemesisErrorType_t)ErrorCode.CODE_ERR_UNEXPECTED, ex.getFileName(), ex.getLineNumber());

                }
            }
        }
        /// <summary>
        /// Gets or sets the param name.
        /// </summary>
        /// 
        public string ParamName
        {
            get { return paramName; }
            set
            {
                try
                {
                    paramName = value;
                    NotifyPropertyChanged(Properties.ParamName);
                    // A null or empty name skips the lookup and leaves paramId unchanged.
                    if (!string.IsNullOrEmpty(paramName))
                    {
                        ParamId = dataManager.GetParameterId(paramName);
                        NotifyPropertyChanged(Properties.ParamId);
                    }
                }
                catch (NemesisCore.NemesisException ex)
                {
                    if (!string.IsNullOrEmpty(paramName))
                    {
                        // Setting the marker id makes the ParamId setter skip both lookups.
                        ParamId = UInt32.MaxValue;
                        Value = null;
                        NotifyPropertyChanged(Properties.ParamId);
                        NotifyPropertyChanged(Properties.Value);
                    }
                    throw new NemesisCore.NemesisException(ex.Message, NemesisExceptionCode_t.NCODE_NULL, (NemesisErrorType_t)ErrorCode.CODE_ERR_UNEXPECTED, ex.getFileName(), ex.getLineNumber());
                }
            }
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        public string Value
        {
            get { return dataValue; }
            set
            {
                if (dataValue == value) return;
                try
                {
                    // The check uses the current ParamId, so set the id before the value. A false
                    // result leaves the old value in place without an event or exception.
                    if (dataManager.CheckStringValue(ParamId, value))
                    {
                        dataValue = value;
                        NotifyPropertyChanged(Properties.Value);
                    }
                }
                catch (NemesisCore.NemesisException ex)
                {                    
                        dataValue = null;
                        NotifyPropertyChanged(Properties.Value);                    
                    throw new NemesisCore.NemesisException(ex.Message, NemesisExceptionCode_t.NCODE_NULL, (NemesisErrorType_t)ErrorCode.CODE_ERR_UNEXPECTED, ex.getFileName(), ex.getLineNumber());
                }
                catch (SystemException)
                {

                    // Other runtime failures also clear the value and are logged, then rethrown
                    // unchanged so the original stack trace is kept.
                    dataValue = null;
                    NotifyPropertyChanged(Properties.Value);

                    Trace.WriteLine(ResponseManager.Resources.TraceWriteLineText);
                    NemesisCore.NemesisPCLTraceMessage.UpdateLog((WriteResource.RegExNoSpecialCharacters), ResponseManager.Resources.TraceWriteLineText);

                    throw;
                }

            }
        }

        /// <summary>
        /// Gets or sets the param formula.
        /// </summary>
        public string ParamFormula
        {
            get { return paramFormula; }
            set
            {
                // The formula is stored as given, with no manager lookup or validation.
                if (paramFormula == value) return;

                paramFormula = value;
                NotifyPropertyChanged(Properties.ParamFormula);
            }
        }
        /// <summary>
		/// Notifies the property changed.
		/// </summary>
		/// <param name="e">The Properties e.</param>
        private void NotifyPropertyChanged(Properties e)
        {

            // With no subscribers the notification is simply dropped.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(e.ToString()));
        }
    }
}
