using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using solreDor.Instructions;
using solreDor.Instructions.BO;
using solreDor.Instructions.Download;
using solreDor.Instructions.DownloadSpider;
using solreDor.Instructions.DownloadSpider.BO;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.SPServer.Helpers;
using Xunit;

namespace solreDor.Tests
{
    /// <summary>
    /// A small site served on 127.0.0.1 by the test: its pages by path, old.html redirecting to
    /// b.html, 404 for anything else; it records the paths asked for.
    /// </summary>
    internal sealed class TestSite : IDisposable
    {
        public readonly int Port;
        public readonly List<string> Requests = new List<string>();
        private readonly Dictionary<string, string> pages;
        private readonly HttpListener listener = new HttpListener();

        public TestSite(Dictionary<string, string> pages)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            this.pages = pages;
            listener.Prefixes.Add(Url(""));
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url(string path)
        {
            return "http://127.0.0.1:" + Port + "/" + path;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath.TrimStart('/'), body;
                lock (Requests) Requests.Add(path);
                if (path == "old.html")
                    context.Response.Redirect(Url("b.html"));
                else if (pages.TryGetValue(path, out body))
                {
                    var bytes = Encoding.UTF8.GetBytes(body.Replace("PORT", Port.ToString()));
                    context.Response.ContentType = path.EndsWith(".pdf") ? "application/pdf" : "text/html; charset=utf-8";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                    context.Response.StatusCode = 404;
                context.Response.Close();
            }
        }

        public string[] TakeRequests()
        {
            lock (Requests)
            {
                var taken = Requests.ToArray();
                Requests.Clear();
                return taken;
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    [Collection("server")]
    public class DownloadTests
    {
        [Fact]
        public void DownloadSiteCrawlsTheSiteIntoItsFolderAndResumesFromItsQueueFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), "solreDor-download-" + Guid.NewGuid().ToString("N"));
            using (var site = new TestSite(new Dictionary<string, string>
            {
                { "index.html", "<link href=\"style.css\" rel=\"stylesheet\"><a href=\"a.html\">A</a> <a href=\"a.html#part2\">A2</a> <a href=\"old.html\">old</a> <a href=\"missing.html\">gone</a> <a href=\"doc.pdf\">pdf</a> <a href=\"http://127.0.0.2:PORT/127.0.0.1:PORT/far.html\">far</a>" },
                { "a.html", "<a href=\"index.html\">home</a> <a href='b.html'>B</a>" },
                { "b.html", "<a href=\"a.html\">A</a>" },
                { "c.html", "<p>c</p>" },
                { "doc.pdf", "%PDF" },
            }))
            {
                try
                {
                    var instruction = new DownloadSiteInstruction
                    {
                        LocalDirectory = Path.Combine(folder, "site"),
                        DownloadDocumentPath = Path.Combine(folder, "queue.json"),
                        InternalLinks = new EnumProp<InternalLinksActions>(InternalLinksActions.SameDomain),
                        UrlsToCrawl = { site.Url("index.html") },
                        HostsToCrawl = { "127.0.0.1:" + site.Port },
                        ExtensionsToIgnore = { "pdf" },
                    };
                    var client = ServerFixture.Client();
                    ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(instruction));

                    // Each page once (a.html#part2 is a.html): the redirect to the queued b.html downloads it, and the css,
                    // the pdf and the other host (with this one in its path) are never asked for.
                    Assert.Equal(new[] { "index.html", "a.html", "old.html", "b.html", "missing.html" }, site.TakeRequests());
                    Assert.Equal(new[] { "a.html", "b.html", "index.html" }, Directory.GetFiles(instruction.LocalDirectory).Select(Path.GetFileName).OrderBy(f => f));
                    var docs = Queue(instruction).ToDictionary(d => d.SourceUrl.Substring(site.Url("").Length));
                    Assert.Equal(new[] { "a.html", "b.html", "index.html", "missing.html" }, docs.Keys.OrderBy(k => k));
                    Assert.Equal(new[] { site.Url("a.html"), site.Url("old.html"), site.Url("missing.html") }, docs["index.html"].Links);
                    Assert.Equal(new[] { site.Url("old.html") }, docs["b.html"].Redirects);
                    Assert.All(new[] { "index.html", "a.html", "b.html" }, k => Assert.True(docs[k].Action == DocumentAction.Downloaded && docs[k].SourceState == SourceStateEnum.Good));
                    Assert.Equal("<a href=\"a.html\">A</a>", File.ReadAllText(docs["b.html"].LocalFilePath));
                    Assert.Equal(DocumentAction.Error, docs["missing.html"].Action);
                    Assert.Equal(SourceStateEnum.Broken, docs["missing.html"].SourceState);
                    Assert.Contains("404", docs["missing.html"].Error);

                    // A second run takes up the queue file: only the new start address is fetched.
                    instruction.UrlsToCrawl.Add(site.Url("c.html"));
                    ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(instruction));
                    Assert.Equal(new[] { "c.html" }, site.TakeRequests());
                    var resumed = Queue(instruction);
                    Assert.Equal(5, resumed.Count);
                    Assert.Equal("<p>c</p>", File.ReadAllText(resumed.Last().LocalFilePath));
                }
                finally
                {
                    if (Directory.Exists(folder)) Directory.Delete(folder, true);
                }
            }
        }

        private static List<DownloadDocument> Queue(DownloadSiteInstruction instruction)
        {
            return (List<DownloadDocument>)Serializer.Deserialize(typeof(List<DownloadDocument>), File.ReadAllText(instruction.DownloadDocumentPath));
        }

        [Fact]
        public void AbsolutizeReturnsThePageWithItsLinksMadeAbsolute()
        {
            const string page = "<a href=\"a.html\">A</a><img src='../img/x.png'><a href=\"/b/d.html\">D</a><a href=\"#top\">top</a><a href=\"mailto:x@example.org\">m</a>";
            using (var site = new TestSite(new Dictionary<string, string> { { "docs/page.html", page } }))
            {
                var client = ServerFixture.Client();
                var instruction = new AbsolutizeInstruction { MigrationMap = site.Url("docs/page.html"), UrlDelimiters = new[] { '"', '\'' } };
                string id = ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(instruction));
                Assert.Equal(new[] { "docs/page.html" }, site.TakeRequests());
                Assert.Equal(page.Replace("\"a.html", "\"" + site.Url("docs/a.html")).Replace("'../img", "'" + site.Url("img"))
                    .Replace("\"/b/d.html", "\"" + site.Url("b/d.html")), client.GetResponse(id));

                // Given content is rewritten as it is, without a download.
                instruction.Content = "<p><a href='c.html'>C</a></p>";
                id = ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(instruction));
                Assert.Empty(site.TakeRequests());
                Assert.Equal("<p><a href='" + site.Url("docs/c.html") + "'>C</a></p>", client.GetResponse(id));

                // Without a map, given content is still taken.
                instruction.MigrationMap = null;
                instruction.Content = "<p>plain</p>";
                Assert.Equal("<p>plain</p>", client.GetResponse(ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(instruction))));

                // With no content, a page that can't be downloaded gives an empty response.
                var xml = XDocument.Parse(InstructionCoordinator.Serialize(new AbsolutizeInstruction { MigrationMap = site.Url("gone.html"), UrlDelimiters = new[] { '"' } }));
                xml.Root.Element("Content").Remove();
                id = ServerFixture.RunAndWait(client, xml.ToString());
                Assert.DoesNotContain(client.GetLogs(id), l => l.Categories.Contains("Exception"));
                Assert.Equal("", client.GetResponse(id));
            }
        }

        [Fact]
        public void DownloadSiteWithoutALocalDirectoryWritesIntoOneFolderNamedByTheTime()
        {
            var queue = Path.Combine(Path.GetTempPath(), "solreDor-queue-" + Guid.NewGuid().ToString("N") + ".json");
            using (var site = new TestSite(new Dictionary<string, string> { { "index.html", "<p>i</p>" } }))
            {
                var instruction = new DownloadSiteInstruction { DownloadDocumentPath = queue, UrlsToCrawl = { site.Url("index.html") }, HostsToCrawl = { "127.0.0.1:" + site.Port } };
                var xml = XDocument.Parse(InstructionCoordinator.Serialize(instruction));
                xml.Root.Element("LocalDirectory").Remove();
                ServerFixture.RunAndWait(ServerFixture.Client(), xml.ToString());
                var folder = Path.GetDirectoryName(Queue(instruction).Single().LocalFilePath);
                Directory.Delete(Path.Combine(ServerProcess.Folder, folder.Split('/')[0]), true);
                File.Delete(queue);
                // A folder of the server's folder, named without the characters that a folder name can't hold.
                Assert.Equal(-1, folder.IndexOfAny(new[] { '/', '\\', ':' }));
            }
        }
    }

    public class LinkFixerTests
    {
        [Fact]
        public void UpgradeUrlsPointsOldLinksAtTheirMigratedAddresses()
        {
            var docs = new Dictionary<string, string>
            {
                { "http://old.example/a.html", "/sites/new/Pages/a.aspx" },
                { "http://old.example/b.html", "/sites/new/Pages/b.aspx" },
                { "http://old.example/index.html", "/sites/new/Pages/index.aspx" },
            };
            // A link within the page stays; one with a fragment keeps it.
            string html = "<a href=\"#top\">T</a> <a href=\"http://old.example/a.html#top\">A</a> <a href='b.html'>B</a> <a href=\"c.html\">C</a>";
            Assert.Equal("<a href=\"#top\">T</a> <a href=\"/sites/new/Pages/a.aspx#top\">A</a> <a href='/sites/new/Pages/b.aspx'>B</a> <a href=\"c.html\">C</a>",
                new LinkFixer().UpgradeUrls("http://old.example/index.html", html, docs));
            // By the end of the address, a relative link keeping its fragment.
            Assert.Equal("<a href=\"/sites/new/news/Pages/b.aspx#top2\">B</a>",
                new LinkFixer().UpgradeUrlsBySuffix("http://old.example/index.html", "<a href=\"/news/b.html#top2\">B</a>", new Dictionary<string, string> { { "news/b.html", "/sites/new/news/Pages/b.aspx" } }));
        }

        [Fact]
        public void AbsoluteUrlsRewritesOnlyTheLinksBeforeAStartFunMarker()
        {
            string html = "<a href=\"x.aspx?id=1\" onclick=\"c4ScriptCommon.startFun()\">X</a><a href=\"y.aspx\">Y</a>";
            Assert.Equal("<a href=\"http://old.example/sub/x.aspx?id=1\" onclick=\"c4ScriptCommon.startFun()\">X</a><a href=\"y.aspx\">Y</a>",
                new LinkFixer().AbsoluteUrls("http://old.example/sub/page.aspx", html));
        }
    }
}
