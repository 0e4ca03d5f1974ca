/*
 * Holds one parser's outcome for the result JSON, filled in by SetOk or SetFailed, with log lines
 * added along the way.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.UILayout.Model
{
    /// <summary>
    /// The outcome of one parser on the input: its status, data, layout and log.
    /// </summary>
    [DataContract]
    public class KModuleResult
    {
        [DataMember(Name = "name")]
        public string Name;

        [DataMember(Name = "status")]
        public StatusCode Status;

        /// <summary>
        /// EmitDefaultValue = false drops a null Data or Layout from the JSON, so a module that
        /// never reached SetOk carries only name, status and log.
        /// </summary>
        [DataMember(Name = "data", EmitDefaultValue = false)]
        public KRawData? Data;

        [DataMember(Name = "layout", EmitDefaultValue = false)]
        public KUIVal? Layout;

        [DataMember(Name = "log")]
        public List<UILogMessage> Log = new List<UILogMessage>();

        public KModuleResult(string moduleName)
        {
            Name = moduleName;
        }

        public void AddLog(string level, string tag, string message, Exception? e) => Log.Add(new UILogMessage(level, tag, message, e?.ToString()));

        public void SetOk(KRawData rawData, KUIVal layout)
        {
            Status = StatusCode.Ok;
            Data = rawData;
            Layout = layout;
        }

        /// <summary>
        /// Only the status changes; Data and Layout keep any value set earlier.
        /// </summary>
        public void SetFailed(StatusCode code) => Status = code;
    }
}
