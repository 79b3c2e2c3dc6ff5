/*
 * Logger that writes each entry to the Windows event log, using the configured service name as the
 * event source. If writing to the event log throws, the entry and the exception are appended
 * instead to ErrorLog.log beside the executing assembly. Any failure of that fallback is
 * swallowed, so Log itself does not throw from it.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;

using LorraRex.Core.Logging;

namespace LorraRex.Core.Service.Logging
{
    public class EventLogLogger : LoggerBase
    {
        private string eventSource;

        /// <summary>
        /// The path is fixed when the logger is constructed, from the location of the executing
        /// assembly.
        /// </summary>
        private string exceptionLogFileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "ErrorLog.log");
        private object lockObject = new object();

        public EventLogLogger()
        {
            eventSource = ServiceConfiguration.ServiceName;
        }

        public override void Log(LogEntry logEntry)
        {
            EventLogEntryType entryType;
            switch (logEntry.Level)
            {
                case LogLevel.Info:
                    entryType = EventLogEntryType.Information;
                    break;

                case LogLevel.Warning:
                    entryType = EventLogEntryType.Warning;
                    break;

                case LogLevel.Error:
                    entryType = EventLogEntryType.Error;
                    break;

                // Any level other than Info, Warning and Error is written as Information.
                default:
                    entryType = EventLogEntryType.Information;
                    break;
            }

            try
            {
                using (var eventLog = new EventLog
                    {
                        Source = eventSource
                    })
                {
                    eventLog.WriteEntry(logEntry.Message, entryType);
                }
            }
            catch (Exception e)
            {
                try
                {
                    // Each block is tagged with the logger's type name and the local time of the
                    // failure.
                    var tag = this.GetType().FullName + " @ " + DateTime.Now;
                    var file = exceptionLogFileName;

                    // The five appends run under this instance's lock, so entries from concurrent
                    // failures in the same logger stay contiguous.
                    lock (lockObject)
                    {
                        File.AppendAllText(file, "[" + tag + "] - === NEW ENTRY === " + Environment.NewLine);
                        File.AppendAllText(file, "[" + tag + "] - An error occurred writing an event to the EventLog, details follow below:" + Environment.NewLine);
                        File.AppendAllText(file, "[" + tag + "] - Message: [" + entryType + "] " + logEntry.Message + Environment.NewLine);
                        File.AppendAllText(file, "[" + tag + "] - Whist trying to write that event to the EventLog, an unexpected error occurred: " + e.Message + Environment.NewLine);
                        File.AppendAllText(file, "[" + tag + "] - Stack Trace: " + e.StackTrace + Environment.NewLine);
                    }
                }
                catch {}
            }
        }
    }
}
