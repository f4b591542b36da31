using System;

namespace solreDor.Instructions.DTO
{
    /// <summary>
    /// Logs on behalf of a LoggedClass, so its entries go where the sender's own do.
    /// </summary>
    public static class LogManager
    {
        public static void LogApi(LoggedClass sender, string format, params object[] args)
        {
            sender.NotifyVerbose(format, args);
        }

        public static void LogMessage(LoggedClass sender, string message)
        {
            sender.NotifyInformation(message);
        }

        public static void LogWarning(LoggedClass sender, string message)
        {
            sender.NotifyWarning(message);
        }

        public static void LogError(LoggedClass sender, string message)
        {
            sender.NotifyError(message);
        }

        public static void LogError(LoggedClass sender, Exception ex)
        {
            sender.NotifyException(ex);
        }

        public static void Info(LoggedClass sender, string format, params object[] args)
        {
            sender.NotifyInformation(format, args);
        }

        public static void Error(LoggedClass sender, Exception ex)
        {
            sender.NotifyException(ex);
        }
    }
}
