using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Installer.Spider;
using solreDor.Instructions;
using solreDor.Instructions.DTO;
using solreDor.Instructions.DTO.Extensions;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.Server;
using Xunit;

namespace solreDor.Tests
{
    public class InstructionTests
    {
        private static readonly string Sample = Path.Combine(ServerFixture.Folder, "samples", "HelloWorld.xml");

        /// <summary>
        /// As the server does: the root element picks the type, then the instruction runs.
        /// </summary>
        private static AbstractInstruction Run(string xml, List<LogEntry> logs)
        {
            var instruction = (AbstractInstruction)InstructionCoordinator.Desearilize(InstructionCoordinator.GetTypeFromRawInstruction(xml), xml);
            instruction.NotifyEvent += logs.Add;
            instruction.Execute();
            return instruction;
        }

        [Fact]
        public void OnTheFlyInstructionCompilesAndRunsItsCode()
        {
            var logs = new List<LogEntry>();
            var instruction = Run(File.ReadAllText(Sample), logs);
            Assert.IsType<OnTheFlyInstruction>(instruction);
            Assert.Equal("Hello World!", instruction.Response);
            Assert.Equal("Hello World!", instruction.ResultTable.Rows[0]["Col 1"]);
            Assert.Contains(logs, l => l.Message == "Starting..." && l.Source == "HelloWorld");

            Assembly assembly;
            var broken = new OnTheFlyInstruction { Code = "public class X : solreDor.Instructions.AbstractInstruction { }" };
            broken.NotifyEvent += logs.Add;
            Assert.False(broken.Compile(out assembly));
            Assert.Null(assembly);
            Assert.Contains(logs, l => l.Level == ULSTraceLevel.Unexpected && l.Message.Contains("Run"));
        }

        [Fact]
        public void BatchRunsItsInstructionsInOrderIncludingAFile()
        {
            // What the server's AssemblyManager does with the assemblies beside it.
            foreach (var assembly in new[] { typeof(FileInstruction).Assembly, typeof(EchoInstruction).Assembly })
                foreach (var type in new InstructionBatch().GetInstructions(assembly, true).Where(t => !t.IsAbstract))
                    if (!SerializationExtensions.KnownTypes.Contains(type)) SerializationExtensions.KnownTypes.Add(type);
            var batch = new InstructionBatch();
            batch.Instructions.Add(new EchoInstruction { Text = "first" });
            batch.Instructions.Add(new FileInstruction { Path = Sample });
            var logs = new List<LogEntry>();
            var run = Run(InstructionCoordinator.Serialize(batch), logs);
            Assert.IsType<InstructionBatch>(run);
            Assert.Equal(new[] { "Echo first", "Starting..." }, logs.Select(l => l.Message).Where(m => m == "Echo first" || m == "Starting..."));
            Assert.Equal("Hello World!", run.Response);
            Assert.Equal("MyTable", run.ResultTable.TableName);

            // A stop asked before the run keeps every instruction from running.
            var stopped = new InstructionBatch { Instructions = { new EchoInstruction { Text = "never" } } };
            stopped.StopPending = true;
            stopped.Execute();
            Assert.Equal(string.Empty, stopped.Response);
        }

        [Fact]
        public void InstructionsAndTheirEditorsAreFoundInAnAssembly()
        {
            var probe = new InstructionBatch();
            var assembly = typeof(EchoInstruction).Assembly;
            Assert.Contains(typeof(EchoInstruction), probe.GetInstructions(assembly, true));
            Assert.Empty(probe.GetInstructions(assembly, false));
            Assert.Contains(typeof(EchoGui), new EchoInstruction().GetGuis());
            Assert.Equal(new[] { typeof(EchoGui) }, probe.GetAssemblyMap(assembly)[typeof(EchoInstruction)]);
            Assert.Equal(new[] { typeof(EchoInstruction) }, probe.GetGuis(assembly)[typeof(EchoGui)]);
        }

        [Fact]
        public void CsvFileBecomesATableOfStrings()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "Name,City\n\"Doe, Jane\",Paris\nRoe,\"Oslo\"\n");
            var table = new EchoInstruction().GetTableFromCSVFile(file);
            Assert.Equal("row", table.TableName);
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("Doe, Jane", table.Rows[0]["Name"]);
            Assert.Equal("Oslo", table.Rows[1]["City"]);
            Assert.Equal(MappingType.Attribute, table.Columns["City"].ColumnMapping);
        }

        [Fact]
        public void TableHelpersConvertDeduplicateAndSort()
        {
            var helper = new EchoInstruction();
            var table = helper.ListToTable(new List<Dictionary<string, string>>
            {
                new Dictionary<string, string> { { "a", "2" } },
                new Dictionary<string, string> { { "b", "x" } },
                new Dictionary<string, string> { { "a", "2" }, { "b", "y" } }
            });
            Assert.Equal(new[] { "a", "b" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal("", helper.TableToList(table)[0]["b"]);
            Assert.Equal(2, helper.RemoveDuplicates(table, "a").Rows.Count);

            var numbers = new DataTable("n");
            numbers.Columns.Add("v", typeof(int));
            new[] { 3, 1, 2 }.ToList().ForEach(i => numbers.Rows.Add(i));
            var sorted = helper.Sort("asc", numbers, numbers.Columns["v"]);
            Assert.Equal(new[] { 1, 2, 3 }, sorted.Rows.Cast<DataRow>().Select(r => (int)r["v"]));
            Assert.Equal(3, (int)numbers.Rows[0]["v"]);
            var prices = new DataTable("p");
            prices.Columns.Add("v", typeof(double));
            new[] { 2.5, 0.5 }.ToList().ForEach(d => prices.Rows.Add(d));
            Assert.Equal(new[] { 0.5, 2.5 }, helper.Sort("asc", prices, prices.Columns["v"]).Rows.Cast<DataRow>().Select(r => (double)r["v"]));
            Assert.Equal("{\"a\":[1,2]}", helper.ToJson(new Dictionary<string, int[]> { { "a", new[] { 1, 2 } } }));
        }

        [Fact]
        public void SavedDictionaryLoadsBackAndAFailedSaveWritesNothing()
        {
            var file = Path.GetTempFileName();
            new SDictionary<string, string> { { "b", "2" }, { "a", "1" } }.SaveToFile(file);
            var loaded = SDictionary<string, string>.LoadFromFile(file);
            Assert.Equal(new[] { "a", "b" }, loaded.Keys);
            Assert.Equal("2", loaded["b"]);

            File.Delete(file);
            var unsaveable = new SDictionary<string, Dictionary<string, string>> { { "a", new Dictionary<string, string>() } };
            Assert.ThrowsAny<Exception>(() => unsaveable.SaveToFile(file));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void LinksAndBodyAreReadFromHtmlInAnyCase()
        {
            Assert.Equal(new[] { "/a.htm", "b.png", "c.aspx?src=d" },
                new ResourceHelper().GetLinksFromHtml("<A HREF=\"/a.htm\"><IMG Src='b.png'></A><a href=\"c.aspx?src=d\">c</a>"));
            Assert.Equal("x", "<HTML><HEAD><TITLE>t</TITLE></HEAD><BODY><p>x</p></BODY></HTML>".FenmeMex_GetBodyElem().Value);
            Assert.Equal("y", "<html><body><p>y</p></body></html>".FenmeMex_GetBodyElem().Value);
        }

        [Fact]
        public void RunnerSetsTheWaitersEventWhenTheInstructionFails()
        {
            var done = new AutoResetEvent(false);
            new MyRunner().RunWorkerAsync(new object[] { new EchoInstruction { Fail = true }, done });
            Assert.True(done.WaitOne(TimeSpan.FromSeconds(30)));
        }

        [Fact]
        public void PrintConfigurationLogsTheSettingsAsXml()
        {
            var instruction = new EchoInstruction { InstanceId = "cfg", Text = "a<b", WaitSeconds = 2 };
            var logs = new List<LogEntry>();
            instruction.NotifyEvent += logs.Add;
            instruction.PrintConfiguration();
            var entry = logs.Single();
            Assert.Equal("a<b", entry.Props["Text"]);
            Assert.Equal("2", entry.Props["WaitSeconds"]);
            Assert.Contains("<string>Core</string>", entry.Props["Tags"]);
            Assert.False(entry.Props.ContainsKey("ResultTable"));
            Assert.Contains("Text=a<b", BaseLogDestination.GetMessage(entry));
        }

        [Fact]
        public void CustomAppConfigRunsUnderTheOtherConfigurationFile()
        {
            var instruction = new EchoInstruction
            {
                Setting = "greeting",
                CustomAppConfig = Path.Combine(ServerFixture.Folder, "data", "other.config")
            };
            instruction.Execute();
            Assert.Equal("from the other config", instruction.Response);
            Assert.Null(ConfigurationManager.AppSettings["greeting"]);
        }
    }
}
