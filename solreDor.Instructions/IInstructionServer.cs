/*
 * Declares the WCF service contract for running instructions remotely, plus the predicates a
 * selection term can use. One operation takes an instruction as a string and one reports the
 * server status. The rest take an id string, either to cancel or to fetch status, logs, a result
 * table or the response.
 */
using System.Xml.Serialization;

namespace solreDor.Instructions
{
    [System.ServiceModel.ServiceContract]
    public interface IInstructionServer
    {
        [System.ServiceModel.OperationContract]
        string GetServerStatus();

        [System.ServiceModel.OperationContract]
        string Cancel(string id);

        [System.ServiceModel.OperationContract]
        string RunInstruction(string inst);

        [System.ServiceModel.OperationContract]
        string InstructionStatus(string id);

        [System.ServiceModel.OperationContract]
        System.Collections.Generic.List<solreDor.Instructions.DTO.LogEntry> GetLogs(string id);

        [System.ServiceModel.OperationContract]
        System.Data.DataTable GetResultTable(string id);

        [System.ServiceModel.OperationContract]
        string GetResponse(string id);
    }

    /// <summary>
    /// The is* members are the predicates the migration's selection (InputHelper.GetSelection) applies.
    /// </summary>
    public enum SelectionPredicate { StartsWith, Contains, EndsWith, PathEquals, Equals, DoesNotContain, isEqual, isNotEqual, isNull, isNotNull, isMatch, isSet }
}
