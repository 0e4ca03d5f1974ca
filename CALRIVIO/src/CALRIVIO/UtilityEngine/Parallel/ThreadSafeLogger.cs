/*
 * Funnels logging from parallel tasks into one base logger. Spawn hands out child loggers with
 * numbered task ids. Each record, from the root as MAIN or from a child with its id, is written
 * under a lock on the base logger, with the task prefixed to the tag.
 */
using CALRIVIO.Parsers.Logging;
using System;

namespace CALRIVIO.UtilityEngine.Parallel
{
    public class ThreadSafeLogger : CalrivioGenericLogger
    {
        private long Idx = 0;
        private readonly ICalrivioLogger BaseLogger;
        public ThreadSafeLogger(ICalrivioLogger baseLogger)
        {
            this.BaseLogger = baseLogger;
        }

        public ThreadSafeLoggerChild Spawn()
        {
            // Ids are zero-padded to four digits: the first child gets "0001" and the tenth
            // "0010".
            return new ThreadSafeLoggerChild(this, $"{++Idx:D4}");
        }

        public void LogFor(string task, LogLevel logLevel, string tag, string message, Exception? e)
        {
            if (BaseLogger == null) return;
            lock(BaseLogger) {
                // Records are filtered by this logger's level, including those from children,
                // whose own level is not consulted.
                if (logLevel < Level) return;
                BaseLogger.Log(logLevel, $"{task}:{tag}", message, e);
            }
        }

        public override void Log(LogLevel logLevel, string tag, string message, Exception? e)
        {
            LogFor("MAIN", logLevel, tag, message, e);
        }
    }

    public class ThreadSafeLoggerChild : CalrivioGenericLogger
    {
        public ThreadSafeLoggerChild(ThreadSafeLogger logger, string task)
        {
            Logger = logger;
            Task = task;
        }

        private readonly ThreadSafeLogger Logger;
        private readonly string Task;

        public override void Log(LogLevel logLevel, string tag, string message, Exception? e)
        {
            Logger.LogFor(Task, logLevel, tag, message, e);
        }
    }
}
