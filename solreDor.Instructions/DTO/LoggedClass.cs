using System;
using System.Xml.Serialization;

namespace solreDor.Instructions.DTO
{
    /// <summary>
    /// Passes a log entry up from a child to whoever listens (parent instruction, server, host).
    /// </summary>
    public delegate void BubbleUpLogEvent(LogEntry entry);

    /// <summary>
    /// Base of everything that logs: each Notify* call makes one LogEntry and raises NotifyEvent.
    /// </summary>
    public class LoggedClass
    {
        public string InstanceId { get; set; }

        public event BubbleUpLogEvent NotifyEvent;

        public virtual void NotifyGeneric(LogEntry entry)
        {
            var handler = NotifyEvent;
            if (handler != null)
                handler(entry);
        }

        public void NotifyVerbose(string format, params object[] args)
        {
            Notify(ULSTraceLevel.Verbose, format, args);
        }

        public void NotifyDebug(string format, params object[] args)
        {
            Notify(ULSTraceLevel.VerboseEx, format, args);
        }

        public void NotifyInformation(string format, params object[] args)
        {
            Notify(ULSTraceLevel.Medium, format, args);
        }

        public void NotifyWarning(string format, params object[] args)
        {
            Notify(ULSTraceLevel.Monitorable, format, args);
        }

        public void NotifyError(string format, params object[] args)
        {
            Notify(ULSTraceLevel.Unexpected, format, args);
        }

        public void NotifyException(Exception ex)
        {
            var entry = new LogEntry(LogSource, ex.ToString(), ULSTraceLevel.Unexpected);
            entry.Categories.Add("Exception");
            NotifyGeneric(entry);
        }

        // Other names of the Notify* members (the download spider and the link fixer).
        public void Log(string format, params object[] args)
        {
            NotifyInformation(format, args);
        }

        public void LogMessage(object sender, string message)
        {
            NotifyInformation(message);
        }

        public void LogInformation(string format, params object[] args)
        {
            NotifyInformation(format, args);
        }

        public void LogWarning(string format, params object[] args)
        {
            NotifyWarning(format, args);
        }

        public void LogException(Exception ex)
        {
            NotifyException(ex);
        }

        public void LogException(object sender, Exception ex)
        {
            NotifyException(ex);
        }

        // Other names of the Notify* members (the SharePoint instructions of solreDor.Instructions.SP).
        public void Log(LogEntry entry)
        {
            NotifyGeneric(entry);
        }

        public void LogMessage(string message)
        {
            NotifyInformation(message);
        }

        public void LogInfo(string format, params object[] args)
        {
            NotifyInformation(format, args);
        }

        public void LogVerbose(string message)
        {
            NotifyVerbose(message);
        }

        public void Info(string format, params object[] args)
        {
            NotifyInformation(format, args);
        }

        public void Warning(string format, params object[] args)
        {
            NotifyWarning(format, args);
        }

        public void Error(Exception ex)
        {
            NotifyException(ex);
        }

        public void Error(string format, params object[] args)
        {
            NotifyError(format, args);
        }

        public void Trace(string format, params object[] args)
        {
            NotifyVerbose(format, args);
        }

        public void Debug(string format, params object[] args)
        {
            NotifyDebug(format, args);
        }

        // Other names of the Notify* members (the migration, list, profile and taxonomy code of solreDor.Instructions.SPServer, solreDor.SP.EventHandlers and solreDor.Instructions.Taxonomy).
        public void Log(Exception ex)
        {
            NotifyException(ex);
        }

        public void LogMessage(object message)
        {
            NotifyInformation(Convert.ToString(message));
        }

        public void LogException(string format, params object[] args)
        {
            NotifyError(format, args);
        }

        public void LogError(Exception ex)
        {
            NotifyException(ex);
        }

        public void LogError(string message)
        {
            NotifyError(message);
        }

        public void LogStack(Exception ex)
        {
            NotifyException(ex);
        }

        public void LogDebug(string format, params object[] args)
        {
            NotifyDebug(format, args);
        }

        public void Warn(string message)
        {
            NotifyWarning(message);
        }

        public void WriteToLog(string format, params object[] args)
        {
            NotifyInformation(format, args);
        }

        public void OnError(Exception ex)
        {
            NotifyException(ex);
        }

        public void OnError(string message, Exception ex)
        {
            NotifyError(message);
            NotifyException(ex);
        }

        // Other names of the Notify* members (the migration's envelope instructions of solreDor.Instructions.SPServer).
        public void OutputLogFormat(string format, params object[] args)
        {
            NotifyInformation(format, args);
        }

        public void OutputInfoFormat(string format, params object[] args)
        {
            NotifyInformation(format, args);
        }

        public void OutputException(Exception ex)
        {
            NotifyException(ex);
        }

        /// <summary>
        /// An object read back from its text: XML (an envelope file) when the text starts with '&lt;',
        /// else JSON (the download spider's documents file).
        /// </summary>
        public object Deserialize(Type type, string text)
        {
            return text.TrimStart().StartsWith("<") ? solreDor.Instructions.Helpers.Serializer.FromXmlString(type, text) : solreDor.Instructions.Helpers.Serializer.Deserialize(type, text);
        }

        /// <summary>Hands this object's log entries on to a parent's handler.</summary>
        public void SetParent(BubbleUpLogEvent parent)
        {
            NotifyEvent += parent;
        }

        protected virtual string LogSource
        {
            get { return string.IsNullOrEmpty(InstanceId) ? GetType().Name : InstanceId; }
        }

        private void Notify(ULSTraceLevel level, string format, object[] args)
        {
            // Without arguments the text is taken as it is, so braces in it need no escaping.
            string message = args == null || args.Length == 0 ? format : string.Format(format, args);
            NotifyGeneric(new LogEntry(LogSource, message, level));
        }
    }
}
