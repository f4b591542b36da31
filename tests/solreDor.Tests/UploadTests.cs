using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using solreDor.Instructions;
using solreDor.Instructions.BO;
using solreDor.Instructions.Download;
using solreDor.Instructions.DownloadSpider;
using solreDor.Instructions.DTO;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.SP.Migration;
using solreDor.Instructions.SPServer;
using Xunit;

namespace solreDor.Tests
{
    /// <summary>
    /// The migration's upload sent to the server: a small site downloaded and mapped, then
    /// SPUploadInstruction putting it into the stand-in's farm.
    /// </summary>
    [Collection("server")]
    public class UploadTests
    {
        private static readonly string Farm = Path.Combine(ServerProcess.Folder, ServerProcess.FarmFile);

        private static void Run(AbstractInstruction instruction)
        {
            var client = ServerFixture.Client();
            var logs = client.GetLogs(ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(instruction)));
            Assert.DoesNotContain(logs, l => l.Categories.Contains("Exception") || l.Message.Contains("Exception"));
        }

        private static string Content(XElement web, string list, string file)
        {
            var f = web.Elements("List").Single(l => (string)l.Attribute("Url") == list).Elements("File").Single(e => (string)e.Attribute("Name") == file);
            return f.Elements("Value").Where(v => (string)v.Attribute("Name") == "PublishingPageContent").Select(v => v.Value).SingleOrDefault() ?? f.Element("Content").Value;
        }

        [Fact]
        public void SPUploadPutsThePagesAndFilesIntoTheirWebsWithTheirLinksMoved()
        {
            const string pages = "<List Title=\"Pages\" Template=\"DocumentLibrary\" Url=\"Pages\" />";
            File.WriteAllText(Farm, "<Farm><WebApplication Name=\"SharePoint - 80\" Url=\"http://localhost/\"><Site Url=\"/sites/mig\"><Web>" + pages
                + "<Web Name=\"news\" Title=\"News\">" + pages + "</Web></Web></Site></WebApplication></Farm>");
            var folder = Path.Combine(Path.GetTempPath(), "solreDor-upload-" + Guid.NewGuid().ToString("N"));
            var queue = Path.Combine(folder, "queue.json");
            var map = Path.Combine(folder, "envelopes.xml");
            using (var site = new TestSite(new Dictionary<string, string>
            {
                { "index.html", "<html><head><title>Home</title></head><body><p>Hello</p> <a href=\"news/a.html#top\">A</a> <a href=\"doc.pdf\">doc</a></body></html>" },
                { "news/a.html", "<html><body><a href=\"../index.html\">home</a></body></html>" },
                { "doc.pdf", "%PDF" },
                { "quick.html", "<html><body><div><p>Links</p><div class=\"MSO_ContentDiv\"><div><properties class=\"style\">Home</properties></div></div></div></body></html>" },
            }))
            {
                Run(new DownloadSiteInstruction
                {
                    LocalDirectory = Path.Combine(folder, "site"), DownloadDocumentPath = queue,
                    InternalLinks = new EnumProp<InternalLinksActions>(InternalLinksActions.SameDomain),
                    UrlsToCrawl = { site.Url("index.html"), site.Url("quick.html") }, HostsToCrawl = { "127.0.0.1:" + site.Port },
                });
            }
            Run(new SPSimpleMigrationStrategy { SPSiteUrl = "http://localhost/sites/mig", DownloadDocumentPathIn = queue, DownloadDocumentPathOut = map });

            Run(new SPUploadInstruction { SharePointUrl = "http://localhost/sites/mig", DownloadDocumentPathIn = map });

            var root = XDocument.Load(Farm).Descendants("Web").First();
            var news = root.Elements("Web").Single();
            Assert.Equal("<p>Hello</p> <a href=\"/sites/mig/news/Pages/a.aspx#top\">A</a> <a href=\"/sites/mig/Documents/doc.pdf\">doc</a>", Content(root, "Pages", "index.aspx"));
            Assert.Equal("<a href=\"/sites/mig/Pages/index.aspx\">home</a>", Content(news, "Pages", "a.aspx"));
            Assert.Equal("%PDF", Content(root, "Documents", "doc.pdf"));
            // The quick links of a page become a web part that every user sees, not one user's own.
            var part = root.Elements("List").Single(l => (string)l.Attribute("Url") == "Pages").Elements("File").Single(f => (string)f.Attribute("Name") == "quick.aspx").Element("WebPart");
            Assert.Equal("Header", (string)part.Attribute("Zone"));
            Assert.Null(part.Attribute("User"));
            var envelopes = (List<DocEnvelope>)Serializer.FromXmlString(typeof(List<DocEnvelope>), File.ReadAllText(map));
            Assert.Equal(new[] { "/sites/mig/Documents/doc.pdf", "/sites/mig/Pages/index.aspx", "/sites/mig/Pages/quick.aspx", "/sites/mig/news/Pages/a.aspx" }.OrderBy(u => u),
                envelopes.Select(e => e.Destinations.Single()).Where(d => d.MigrationState == DestinationStateEnum.Migrated).Select(d => d.DestinationUrl).OrderBy(u => u));
            Directory.Delete(folder, true);
        }
    }
}
