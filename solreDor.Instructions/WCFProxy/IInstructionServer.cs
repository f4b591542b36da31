namespace solreDor.Instructions.WCFProxy {
    using System.Data;
    using System.ServiceModel;
    using solreDor.Instructions.DTO;
    
    
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="InstructionsRemoteClient.IInstructionServer")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IInstructionServer {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInstructionServer/Cancel", ReplyAction="http://tempuri.org/IInstructionServer/CancelResponse")]
        string Cancel(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInstructionServer/GetLogs", ReplyAction="http://tempuri.org/IInstructionServer/GetLogsResponse")]
        global::solreDor.Instructions.DTO.LogEntry[] GetLogs(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInstructionServer/GetResponse", ReplyAction="http://tempuri.org/IInstructionServer/GetResponseResponse")]
        string GetResponse(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInstructionServer/GetResultTable", ReplyAction="http://tempuri.org/IInstructionServer/GetResultTableResponse")]
        System.Data.DataTable GetResultTable(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInstructionServer/GetServerStatus", ReplyAction="http://tempuri.org/IInstructionServer/GetServerStatusResponse")]
        string GetServerStatus();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInstructionServer/InstructionStatus", ReplyAction="http://tempuri.org/IInstructionServer/InstructionStatusResponse")]
        string InstructionStatus(string id);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IInstructionServer/RunInstruction", ReplyAction="http://tempuri.org/IInstructionServer/RunInstructionResponse")]
        string RunInstruction(string inst);
    }
}
