namespace solreDor.Instructions.WCFProxy {
    using System.Data;
    using System.ServiceModel;
     using solreDor.Instructions.DTO;
    
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class InstructionServerClient : System.ServiceModel.ClientBase<IInstructionServer>, IInstructionServer 
    {        
        public InstructionServerClient()
        {
        }

        public InstructionServerClient(string endpointConfigurationName) : 
                base(endpointConfigurationName)
        {
        }

        public InstructionServerClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public InstructionServerClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress)
        {
        }

        public InstructionServerClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress)
        {
        }
        
        public string Cancel(string id)
        {
            return base.Channel.Cancel(id);
        }
        
        public solreDor.Instructions.DTO.LogEntry[] GetLogs(string id)
        {
            return base.Channel.GetLogs(id);
        }
        
        public string GetResponse(string id)
        {
            return base.Channel.GetResponse(id);
        }
        
        public System.Data.DataTable GetResultTable(string id)
        {
            return base.Channel.GetResultTable(id);
        }
        
        public string GetServerStatus()
        {
            return base.Channel.GetServerStatus();
        }
        
        public string InstructionStatus(string id)
        {
            return base.Channel.InstructionStatus(id);
        }
        
        public string RunInstruction(string inst)
        {
            return base.Channel.RunInstruction(inst);
        }
    }
}
