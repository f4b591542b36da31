using System;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.Threading;
using solreDor.Instructions;
using solreDor.Instructions.WCFProxy;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace solreDor.Tests
{
    /// <summary>
    /// Starts the server as its users do (solreDor.Instructions.Server.exe wcf, stdin kept open)
    /// from the test folder, so the test assembly lies beside it as a plug-in.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public const string Url = "http://localhost/solreDorServer1";
        public static readonly string Folder = Path.GetDirectoryName(new Uri(typeof(ServerFixture).Assembly.CodeBase).LocalPath);
        private readonly Process process;
        public readonly StringWriter Output = new StringWriter();

        public ServerFixture()
        {
            bool mono = Type.GetType("Mono.Runtime") != null;
            var exe = Path.Combine(Folder, "solreDor.Instructions.Server.exe");
            var info = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" wcf" : "wcf")
            {
                WorkingDirectory = Folder, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            process = Process.Start(info);
            var opened = new ManualResetEvent(false);
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (Output) Output.WriteLine(e.Data);
                if (e.Data.Contains("Host Opened")) opened.Set();
            };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Output) Output.WriteLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Assert.True(opened.WaitOne(TimeSpan.FromSeconds(60)), "the server did not open its host: " + Output);
        }

        public static InstructionServerClient Client()
        {
            return new InstructionServerClient(new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue }, new EndpointAddress(Url));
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
            if (!process.WaitForExit(10000)) process.Kill();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }
}
