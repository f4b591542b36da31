using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using solreDor.Instructions;
using solreDor.Instructions.DTO;
using Xunit;

namespace solreDor.Tests
{
    [Collection("server")]
    public class ServerTests
    {
        private static string Xml(AbstractInstruction instruction)
        {
            return InstructionCoordinator.Serialize(instruction);
        }

        [Fact]
        public void RunsAPluginInstructionBesideTheServerFromItsXml()
        {
            var client = ServerFixture.Client();
            Assert.Equal("Available", client.GetServerStatus());
            string id = ServerFixture.RunAndWait(client, Xml(new EchoInstruction { InstanceId = "e1", Text = "hi" }));
            var logs = client.GetLogs(id);
            Assert.Contains(logs, l => l.Message == "Echo hi" && l.Source == "e1");
            Assert.Contains(logs, l => l.Message.StartsWith("Remote End Time"));
            Assert.Empty(client.GetLogs(id));
            Assert.Equal("hi", client.GetResponse(id));
        }

        [Fact]
        public void RemoteInstructionRelaysTheSamplesLogsResponseAndTable()
        {
            var remote = new RemoteInstruction
            {
                RemoteServerUrl = ServerFixture.Url,
                Instruction = File.ReadAllText(Path.Combine(ServerFixture.Folder, "samples", "HelloWorld.xml"))
            };
            var logs = new List<LogEntry>();
            remote.NotifyEvent += logs.Add;
            remote.Execute();
            Assert.Contains(logs, l => l.Message == "Starting...");
            Assert.Equal("Hello World!", remote.Response);
            Assert.Equal("Hello World!", remote.ResultTable.Rows[0][0]);
        }

        [Fact]
        public void RemoteOnTheFlyCompilesLocallyBeforeSending()
        {
            var sample = (RemoteOnTheFlyInstruction)new RemoteOnTheFlyInstruction().GetSamples().Single();
            sample.RemoteServerUrl = ServerFixture.Url;
            sample.CompileLocally = true;
            sample.Execute();
            Assert.Equal("Hello World!", sample.Response);
            Assert.Equal("MyTable", sample.ResultTable.TableName);
            // A second run of the same instruction uses its client again.
            sample.Response = null;
            sample.Execute();
            Assert.Equal("Hello World!", sample.Response);

            // A compile error ends the run before any server is called.
            var broken = new RemoteOnTheFlyInstruction { RemoteServerUrl = "http://localhost:1/none", CompileLocally = true, Code = "class {" };
            var logs = new List<LogEntry>();
            broken.NotifyEvent += logs.Add;
            broken.Execute();
            Assert.Contains(logs, l => l.Level == ULSTraceLevel.Unexpected && l.Message.StartsWith("Line 1"));
            Assert.DoesNotContain(logs, l => l.Categories.Contains("Exception"));
        }

        [Fact]
        public void CancelStopsARunningInstruction()
        {
            var client = ServerFixture.Client();
            string id = client.RunInstruction(Xml(new EchoInstruction { Text = "long", WaitSeconds = 60 }));
            for (int i = 0; i < 50 && client.InstructionStatus(id) != "Running"; i++) Thread.Sleep(100);
            Assert.Equal("Cancelled", client.Cancel(id));
            for (int i = 0; i < 100 && client.InstructionStatus(id) != "Completed"; i++) Thread.Sleep(100);
            Assert.Equal("Completed", client.InstructionStatus(id));
            Assert.Contains(client.GetLogs(id), l => l.Message == "Stopped");
            Assert.Equal("Already Completed", client.Cancel(id));
            Assert.Equal("Id not found", client.InstructionStatus("no such id"));
            Assert.Equal("Id not found", client.Cancel("no such id"));
        }

        [Fact]
        public void AFailingInstructionIsLoggedAndItsEmptyTableStillComesBack()
        {
            var client = ServerFixture.Client();
            string id = ServerFixture.RunAndWait(client, Xml(new EchoInstruction { Text = "x", Fail = true }));
            Assert.Contains(client.GetLogs(id), l => l.Categories.Contains("Exception") && l.Message.Contains("Echo failed"));
            Assert.Equal(0, client.GetResultTable(id).Rows.Count);
            Assert.Equal(string.Empty, client.GetResponse(id));
        }

        [Fact]
        public void XmlThatIsNoInstructionIsRefused()
        {
            var client = ServerFixture.Client();
            Assert.Throws<FaultException<ExceptionDetail>>(() => client.RunInstruction("<NoSuchInstruction />"));
        }
    }
}
