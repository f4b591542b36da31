using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.ServiceModel;
using System.Xml.Linq;
using solreDor.Instructions;
using solreDor.Instructions.DTO;
using solreDor.Instructions.Server;
using Xunit;

namespace solreDor.Tests
{
    /// <summary>
    /// The queue worker and the queue backend of the WCF server, against the RabbitMQ broker that
    /// Mono's System.Messaging talks to, and the service mode under mono-service.
    /// </summary>
    public class QueueTests
    {
        private static Dictionary<string, string> Settings(params string[] pairs)
        {
            var settings = new Dictionary<string, string>
            {
                { "RequestQueue", @".\private$\request" + Guid.NewGuid().ToString("N") },
                { "ResponseQueue", @".\private$\response" + Guid.NewGuid().ToString("N") }
            };
            for (int i = 0; i < pairs.Length; i += 2) settings[pairs[i]] = pairs[i + 1];
            return settings;
        }

        [Theory]
        [InlineData("mono", ServerProcess.Exe + " queue")]
        [InlineData("mono-service", "--no-daemon -n:InstructionService " + ServerProcess.Exe)]
        public void ACreateCustomerRequestIsAnsweredWithTheCustomersNewId(string program, string arguments)
        {
            var settings = Settings();
            using (new ServerProcess(ServerProcess.Deploy(settings), program, arguments, null))
            {
                var request = new CreateCustomerRequest
                {
                    SoapAction = ActionType.CREATE_CUST,
                    Customer = new Customer { FirstName = "Ada", LastName = "Lovelace" }
                };
                new MessageQueue(settings["RequestQueue"]).Send(new Message(request));
                var responses = new MessageQueue(settings["ResponseQueue"]) { Formatter = new XmlMessageFormatter(new[] { typeof(string) }) };
                var customer = XElement.Parse((string)responses.Receive(TimeSpan.FromSeconds(60)).Body);
                Assert.Equal("Ada", (string)customer.Element("FirstName"));
                Guid id;
                Assert.True(Guid.TryParseExact((string)customer.Element("CustomerID"), "B", out id));
            }
        }

        [Fact]
        public void TheQueueServiceStoppedWhileItsQueueIsEmptyEndsItsWorker()
        {
            var folder = ServerProcess.Deploy(Settings());
            using (new ServerProcess(folder, "mono-service", "--no-daemon -n:InstructionService " + ServerProcess.Exe, null))
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(16)); // the worker's first look at the queue comes after 13.6 s
            // Stopped (SIGTERM), the service's trace tells that its worker ended.
            Assert.Contains("Worker Completed", System.IO.File.ReadAllText(System.IO.Path.Combine(folder, "solreDor.Instructions.Server.trace.xml")));
        }

        [Fact]
        public void WithUseMSMQTheServerQueuesTheInstructionAndReadsItsLogsBack()
        {
            var settings = Settings("UseMSMQ", "True", "ServerUrl", "http://localhost:8734/solreDorServer1");
            using (new ServerProcess(ServerProcess.Deploy(settings), "mono", ServerProcess.Exe + " wcf", "Host Opened"))
            {
                var client = ServerProcess.Client(settings["ServerUrl"]);
                string xml = InstructionCoordinator.Serialize(new EchoInstruction { Text = "queued" });
                string id = client.RunInstruction(xml);
                var requests = new MessageQueue(settings["RequestQueue"]) { Formatter = new XmlMessageFormatter(new[] { typeof(string) }) };
                var queued = requests.Receive(TimeSpan.FromSeconds(10));
                Assert.Equal(id, queued.Id);
                Assert.Equal(xml, queued.Body);

                Assert.Empty(client.GetLogs(id));
                var entry = new LogEntry("worker", "done", ULSTraceLevel.Medium);
                new MessageQueue(settings["ResponseQueue"]).Send(new Message(entry) { CorrelationId = id });
                Assert.Equal("done", client.GetLogs(id).Single().Message);
                Assert.Throws<FaultException<ExceptionDetail>>(() => client.InstructionStatus(id));
            }
        }

        [Fact]
        public void TheWCFServiceUnderMonoServiceRunsInstructions()
        {
            var settings = Settings("ServerUrl", "http://localhost:8735/solreDorServer1");
            var folder = ServerProcess.Deploy(settings);
            using (new ServerProcess(folder, "mono-service", "--no-daemon -n:InstructionWCFService " + ServerProcess.Exe, null))
            {
                var client = ServerProcess.Client(settings["ServerUrl"]);
                for (int i = 0; i < 100; i++)
                {
                    try { client.GetServerStatus(); break; }
                    catch (EndpointNotFoundException) { System.Threading.Thread.Sleep(300); client = ServerProcess.Client(settings["ServerUrl"]); }
                }
                string id = ServerProcess.RunAndWait(client, InstructionCoordinator.Serialize(new EchoInstruction { Text = "service" }));
                Assert.Equal("service", client.GetResponse(id));
            }
        }
    }
}
