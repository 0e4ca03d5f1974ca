/*
 * Sends each record at or above the logger's level to an IDDPSHandler as a data line under the
 * fixed task name. The tag is dropped, and an exception, when present, is appended after another
 * ';'.
 */
using System;
using CALRIVIO.Parsers.Logging;

namespace CALRIVIO.UtilityEngine.DDPS
{
    public class DDPSLogger : CalrivioGenericLogger
    {
        public readonly string Task;
        private readonly IDDPSHandler DDPS;

        public DDPSLogger(string task, IDDPSHandler ddps)
        {
            Task = task;
            this.DDPS = ddps;
        }

        public override void Log(LogLevel logLevel, string tag, string message, Exception? e)
        {
            if (logLevel < Level) return;
            if(e != null) DDPS.TaskData(Task, $"{message};{e}");
            else DDPS.TaskData(Task, message);
        }
    }
}
