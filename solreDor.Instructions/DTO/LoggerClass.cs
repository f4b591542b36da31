using System.Diagnostics;
using System.Linq;

namespace solreDor.Instructions.DTO
{
    public enum LogLevel { DEBUG, INFO, WARN, ERROR }

    public enum LogType { TECHNICAL, BUSINESS }

    /// <summary>
    /// A logger for hosts and services: entries are raised to NotifyEvent, whose handlers write
    /// them to the trace listeners; CommitLog flushes those listeners.
    /// </summary>
    public class LoggerClass : LoggedClass
    {
        private readonly string source;

        public LoggerClass(string source)
        {
            this.source = source;
        }

        protected override string LogSource { get { return source; } }

        public void Notify(LogEntry entry)
        {
            NotifyGeneric(entry);
        }

        public void Notify(string message, LogLevel level, LogType type)
        {
            var traceLevel = level == LogLevel.ERROR ? ULSTraceLevel.Unexpected
                : level == LogLevel.WARN ? ULSTraceLevel.Monitorable
                : level == LogLevel.INFO ? ULSTraceLevel.Medium : ULSTraceLevel.Verbose;
            var entry = new LogEntry(source, message, traceLevel);
            entry.Categories.Add(type.ToString());
            NotifyGeneric(entry);
        }

        public void CommitLog()
        {
            System.Diagnostics.Trace.Flush();
        }
    }

    /// <summary>
    /// Where log entries are written; GetMessage gives the one-line form every destination uses.
    /// </summary>
    public abstract class BaseLogDestination
    {
        public static string GetMessage(LogEntry entry)
        {
            var line = string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1}\t{2}\t{3}", entry.Time, entry.Level, entry.Source, entry.Message);
            if (entry.Props != null && entry.Props.Count > 0)
                line += "\t" + string.Join("; ", entry.Props.Select(i => i.Key + "=" + i.Value));
            return line;
        }
    }
}
