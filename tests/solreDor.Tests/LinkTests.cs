using System.IO;
using System.Linq;
using System.Xml.Linq;
using solreDor.Instructions;
using solreDor.Instructions.BO;
using solreDor.Instructions.DownloadSpider.BO;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.SPServer;
using Xunit;

namespace solreDor.Tests
{
    /// <summary>
    /// FixAllLinks sent to the server: the links of a web's pages rewritten from a URL map (an
    /// envelope file) against the stand-in's farm.
    /// </summary>
    [Collection("server")]
    public class LinkTests
    {
        private static readonly string Farm = Path.Combine(ServerProcess.Folder, ServerProcess.FarmFile);

        private static DocEnvelope Envelope(string source, string destination, DestinationStateEnum state)
        {
            return new DocEnvelope
            {
                Source = new DownloadDocument { SourceUrl = source, SourceState = SourceStateEnum.Downloaded },
                Destinations = { new SPDestination { DestinationUrl = destination, MigrationState = state } },
            };
        }

        [Fact]
        public void FixAllLinksRewritesThePagesLinksFromTheMapAndRestoresTheLibrary()
        {
            File.WriteAllText(Farm, "<Farm><WebApplication Name=\"SharePoint - 80\" Url=\"http://localhost/\"><Site Url=\"/sites/links\"><Web>"
                + "<List Title=\"Pages\" Template=\"DocumentLibrary\" Url=\"Pages\" ForceCheckout=\"true\" EnableModeration=\"true\" EnableMinorVersions=\"true\">"
                + "<Field Name=\"PublishingPageContent\" DisplayName=\"Page Content\" Type=\"Note\" />"
                + "<File Name=\"a.aspx\"><Value Name=\"Modified\">2020-01-02T10:00:00</Value><Value Name=\"PublishingPageContent\">"
                + "&lt;a href=\"http://old.example/news/b.html#part2\"&gt;B&lt;/a&gt; &lt;img src='http://old.example/logo.png' /&gt; &lt;a href=\"http://old.example/c.html\"&gt;C&lt;/a&gt;</Value></File>"
                + "</List></Web></Site></WebApplication></Farm>");
            var map = Path.Combine(Path.GetTempPath(), "solreDor-urlmap-" + System.Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(map, Serializer.ToXmlString(new[]
            {
                Envelope("http://old.example/news/b.html", "/sites/links/news/Pages/b.aspx", DestinationStateEnum.Migrated),
                Envelope("http://old.example/logo.png", "/sites/links/Images/logo.png", DestinationStateEnum.Migrated),
                Envelope("http://old.example/c.html", "/sites/links/Pages/c.aspx", DestinationStateEnum.ToMigrate),
            }.ToList()));

            var client = ServerFixture.Client();
            var id = ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(new FixAllLinks { SharePointUrl = "http://localhost/sites/links", UrlMapPath = map }));
            var logs = client.GetLogs(id);
            Assert.DoesNotContain(logs, l => l.Categories.Contains("Exception"));
            Assert.Contains(logs, l => l.Message == "Processing Pages/a.aspx!");

            var list = XDocument.Load(Farm).Descendants("List").Single();
            Assert.Equal(new[] { "true", "true", "true" }, new[] { "ForceCheckout", "EnableModeration", "EnableMinorVersions" }.Select(a => (string)list.Attribute(a)));
            var values = list.Element("File").Elements("Value").ToDictionary(v => (string)v.Attribute("Name"), v => v.Value);
            Assert.Equal("<a href=\"/sites/links/news/Pages/b.aspx#part2\">B</a> <img src='/sites/links/Images/logo.png' /> <a href=\"http://old.example/c.html\">C</a>", values["PublishingPageContent"]);
            Assert.Equal("2020-01-02T10:00:00", values["Modified"]);
            File.Delete(map);
        }
    }
}
