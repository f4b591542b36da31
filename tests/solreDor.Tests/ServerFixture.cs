using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Xml.Linq;
using solreDor.Instructions.WCFProxy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace solreDor.Tests
{
    /// <summary>
    /// Runs the server exe as its users do (under mono or mono-service, stdin kept open) and stops
    /// it at the end as they would (Enter, then SIGTERM).
    /// </summary>
    public class ServerProcess : IDisposable
    {
        public const string Exe = "solreDor.Instructions.Server.exe";
        public const string FarmFile = "farm.xml";
        public static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(ServerProcess).Assembly.CodeBase).LocalPath);
        private readonly Process process;
        public readonly StringWriter Output = new StringWriter();

        public ServerProcess(string folder, string program, string arguments, string readyLine)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = folder, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // The SharePoint stand-in's farm: a test writes this file before it runs a job.
            info.EnvironmentVariables["SPFarmFile"] = Path.Combine(folder, FarmFile);
            process = Process.Start(info);
            var ready = new ManualResetEvent(readyLine == null);
            DataReceivedEventHandler read = (s, e) =>
            {
                if (e.Data == null) return;
                lock (Output) Output.WriteLine(e.Data);
                if (readyLine != null && e.Data.Contains(readyLine)) ready.Set();
            };
            process.OutputDataReceived += read;
            process.ErrorDataReceived += read;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Assert.True(ready.WaitOne(TimeSpan.FromSeconds(60)), "the server did not start: " + Output);
        }

        /// <summary>
        /// A copy of the server and the assemblies beside it in a folder of its own, with the
        /// given settings in its .config.
        /// </summary>
        public static string Deploy(Dictionary<string, string> settings)
        {
            var folder = Path.Combine(Path.GetTempPath(), "solreDor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(Folder).Where(f => f.EndsWith(".dll") || Path.GetFileName(f).StartsWith(Exe)))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            var config = Path.Combine(folder, Exe + ".config");
            var xml = XDocument.Load(config);
            foreach (var setting in xml.Descendants("setting").Where(s => settings.ContainsKey((string)s.Attribute("name"))))
                setting.Element("value").Value = settings[(string)setting.Attribute("name")];
            xml.Save(config);
            return folder;
        }

        public static InstructionServerClient Client(string url)
        {
            return new InstructionServerClient(new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, new EndpointAddress(url));
        }

        /// <summary>
        /// Runs the instruction XML and waits for the end, as RemoteOnTheFlyInstruction does.
        /// </summary>
        public static string RunAndWait(InstructionServerClient client, string xml)
        {
            string id = client.RunInstruction(xml);
            for (int i = 0; i < 600 && client.InstructionStatus(id) != "Completed"; i++) Thread.Sleep(100);
            Assert.Equal("Completed", client.InstructionStatus(id));
            return id;
        }

        public void Dispose()
        {
            process.StandardInput.WriteLine();
            if (process.WaitForExit(5000)) return;
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            if (!process.WaitForExit(10000)) process.Kill();
        }
    }

    /// <summary>
    /// The server started with `wcf` from the test folder, so the test assembly lies beside it as a
    /// plug-in.
    /// </summary>
    public sealed class ServerFixture : ServerProcess
    {
        public const string Url = "http://localhost/solreDorServer1";

        public ServerFixture() : base(Folder, "mono", Exe + " wcf", "Host Opened") { }

        public static InstructionServerClient Client()
        {
            return Client(Url);
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
