namespace solreDor.Instructions
{
    using System;
    using System.Collections.Generic;
    using System.Data;

    using solreDor.Instructions.DTO;

    /// <summary>
    /// Status record for one run, keyed by a new GUID.
    /// </summary>
    public class ExecutionInfo
    {
        public AbstractInstruction Instruction;

        public string Id = Guid.NewGuid().ToString();

        /// <summary>
        /// Starts as "Pending"; the remote loop stops on "Completed".
        /// </summary>
        public string Status = "Pending";

        public string Response = string.Empty;

        public DataTable ResultTable = new DataTable("ResultTable");

        public List<LogEntry> Logs = new List<LogEntry>();

        public DateTime? StartTime = null;

        public DateTime? EndTime = null;
    }
}
