namespace solreDor.Instructions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using System.Xml;

    using solreDor.Instructions.WCFProxy;

    /// <summary>
    /// Runs the script on a remote server, optionally compiling it locally first, then relays the
    /// remote log entries and collects the text result and result table.
    /// </summary>
    public class RemoteOnTheFlyInstruction : OnTheFlyInstruction
    {
        public string RemoteServerUrl = "http://localhost/solreDorServer1";

        public bool CompileLocally;

        private InstructionServerClient _Client;
        [System.Xml.Serialization.XmlIgnore]
        public virtual InstructionServerClient Client
        {
            get
            {
                // Built on first access so a client assigned through the setter is used instead of
                // one made from RemoteServerUrl; a closed or faulted one is made again.
                if (this._Client == null || this._Client.State == CommunicationState.Closed || this._Client.State == CommunicationState.Faulted) this._Client = this.GetClient();
                return this._Client;
            }
            set { this._Client = value; }
        }

        public override List<AbstractInstruction> GetSamples()
        {
            // Seeded from the current millisecond, so two samples made within the same millisecond
            // get the same namespace suffix.
            var rand = new Random(DateTime.Now.Millisecond);
            var instruction = new RemoteOnTheFlyInstruction
                                  {
                                      InstanceId = "Remote Sample",
                                      Code =
                                          @"using solreDor.Instructions;
using System;
using System.Data;
using System.Linq;

namespace MyNamespace{0}
{
public class Sample1 : AbstractInstruction
{
	
	public Sample1(){ Tags = new string[] {""Generated""};}

	public override void Run()
	{
		NotifyInformation(""Starting..."");
		
		try{
		//Do Work

		// --- Use Table Results --------------------
		var dt = new DataTable(""MyTable"");
		
		dt.Columns.Add(new DataColumn(""Col 1""));
		
		var row = dt.NewRow();
		row[0] = ""Hello World!"";

		dt.Rows.Add(row);
		dt.AcceptChanges();

		// Display table in the ""Data Table"" Tab
		ResultTable = dt;

		// ------------------------------------------
		}
		catch (Exception ex)
		{
			NotifyException(ex);
		}
		
		NotifyInformation(""Done at {0}"", DateTime.Now.ToString());

		// Sets value on the ""Result"" tab
		Response = ""Hello World!"";
	}
}
}".Replace("MyNamespace{0}", "MyNamespace" + rand.Next(1000).ToString())
                                  };
            return new[] { instruction }.ToList<AbstractInstruction>();
        }

        public virtual string GetString()
        {
            // Wraps only Code in a plain OnTheFlyInstruction, so the server receives the script
            // without the remote settings; the id becomes e.g. "RemoteX" for InstanceId "X".
            var tmpInst = new OnTheFlyInstruction { Code = this.Code, InstanceId = string.Format("Remote{0}", this.InstanceId) };
            return tmpInst.Serialize();
        }

        public override void Run()
        {
            this.NotifyInformation("Starting...");

            try
            {
                this.InternalRun();
            }
            catch (Exception ex)
            {
                if (this._Client != null) this._Client.Abort();
                this.NotifyException(ex);
            }
        }

        private InstructionServerClient GetClient()
        {
            // Message and buffer limits are raised to int.MaxValue so large result tables and log
            // batches are not rejected.
            var httpBinding = new BasicHttpBinding
                                  {
                                      MaxReceivedMessageSize = int.MaxValue,
                                      MaxBufferSize = int.MaxValue,
                                      ReaderQuotas =
                                          new XmlDictionaryReaderQuotas
                                              {
                                                  MaxDepth = 32,
                                                  MaxStringContentLength = int.MaxValue,
                                                  MaxArrayLength = 16384,
                                                  MaxBytesPerRead = 4096,
                                                  MaxNameTableCharCount = 16384
                                              }
                                  };
            return new InstructionServerClient(httpBinding,
                                               new EndpointAddress(this.RemoteServerUrl));
        }

        private void InternalRun()
        {
            if (CompileLocally)
            {
                System.Reflection.Assembly assembly;
                // A failed local compile stops the run before anything is sent to the server.
                if (!this.Compile(out assembly)) return;
            }

            // Get Remote Instruction Client
            InstructionServerClient cli = this.Client;
            cli.Open();

            // Send OnTheFlyInstruction Serialized String
            string id = cli.RunInstruction(this.GetString());
            this.NotifyInformation("Server Status: {0}, Process ID {1}", cli.GetServerStatus(), id);

            // Start waiting Logs
            this.NotifyVerbose("=== Remote Logs ====");
            // Polls until the server reports exactly "Completed" or a stop is requested; any other
            // status string keeps the loop going.
            while (cli.InstructionStatus(id) != "Completed" && this.StopPending == false)
            {
                var logList = cli.GetLogs(id).ToList();
                // Sleeps only when nothing arrived, so bursts of logs are drained without delay.
                if (logList.Count == 0) // if no new log the process sleeps for 1sec
                    System.Threading.Thread.Sleep(1000);

                logList.ForEach(i => this.NotifyGeneric(i));
            }

            // Cancel is sent only when the loop ended because of a stop request.
            if (this.StopPending) this.NotifyVerbose("Cancelling Remote Instruction: {0}", cli.Cancel(id)); // Cancel instruction if abort is requested.

            // get last logs.
            var remainingLogs = cli.GetLogs(id).ToList();
            // Keeps reading until an empty batch comes back, so logs written just before
            // completion or cancellation are still shown.
            while (remainingLogs.Count > 0)
            {
                System.Threading.Thread.Sleep(500);
                remainingLogs.ForEach(i => this.NotifyGeneric(i));
                remainingLogs = cli.GetLogs(id).ToList();
            }
            this.NotifyVerbose("======================");

            // Get response and data-table if any
            this.Response = cli.GetResponse(id);
            this.ResultTable = cli.GetResultTable(id);
            cli.Close();
        }
    }
}
