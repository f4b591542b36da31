using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Installer.Spider;

namespace solreDor.Instructions.DTO
{
    /// <summary>
    /// The trace levels of the SharePoint unified log (ULS).
    /// </summary>
    public enum ULSTraceLevel { None, Unexpected, Monitorable, High, Medium, Verbose, VerboseEx }

    /// <summary>
    /// One log line. It travels through WCF (GetLogs) and as a queue message body, so it is a data
    /// contract and XML-serializable; Props is a sorted dictionary that writes itself as XML.
    /// </summary>
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/solreDor.Instructions.DTO")]
    public class LogEntry
    {
        public LogEntry()
        {
            Time = DateTime.Now;
            Props = new SDictionary<string, string>();
            Categories = new List<string>();
        }

        public LogEntry(string source, string message, ULSTraceLevel level) : this()
        {
            Source = source;
            Message = message;
            Level = level;
        }

        [DataMember]
        public DateTime Time { get; set; }

        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public string Message { get; set; }

        [DataMember]
        public ULSTraceLevel Level { get; set; }

        [DataMember]
        public List<string> Categories { get; set; }

        [DataMember]
        public SDictionary<string, string> Props { get; set; }
    }
}
