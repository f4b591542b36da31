using solreDor.Instructions.DTO;

namespace solreDor.Instructions.SPServer.Logging
{
    public static class LogHelper
    {
        /// <summary>
        /// A debug entry in the log of the sender (a LoggedClass): the message, formatted with the
        /// arguments when there are some.
        /// </summary>
        public static void Debug(object sender, string message, object[] args = null)
        {
            var logged = sender as LoggedClass;
            if (logged != null)
                logged.LogDebug(message, args ?? new object[0]);
        }
    }
}
