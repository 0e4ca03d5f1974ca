using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using CALRIVIO.UILayout.Model.UI;

namespace CALRIVIO.UILayout.Model
{
    /// <summary>
    /// Root of the result JSON: the module results and the run's own log.
    /// </summary>
    [DataContract]
    public class CalrivioResult
    {
        [DataMember(Name = "modules")]
        public List<KModuleResult> Modules = new List<KModuleResult>();

        [DataMember(Name = "log")]
        public List<UILogMessage> Log = new List<UILogMessage>();

        public void AddLog(string level, string tag, string message, Exception? e) => Log.Add(new UILogMessage(level, tag, message, e?.ToString()));
    }
}
