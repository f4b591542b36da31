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
    /// The migration's stages sent to the server: a small site downloaded, its documents turned into
    /// an envelope file, and the envelope instructions run on it against the stand-in's farm.
    /// </summary>
    [Collection("server")]
    public class MigrationTests
    {
        private const string SiteUrl = "http://localhost/sites/mig";
        private static readonly string Farm = Path.Combine(ServerProcess.Folder, ServerProcess.FarmFile);
        private readonly string folder = Path.Combine(Path.GetTempPath(), "solreDor-migration-" + Guid.NewGuid().ToString("N"));
        private string source;

        /// <summary>
        /// A site collection of a root web and the web "news", each holding what is given.
        /// </summary>
        private static void WriteFarm(string root, string news)
        {
            File.WriteAllText(Farm, "<Farm><WebApplication Name=\"SharePoint - 80\" Url=\"http://localhost/\"><Site Url=\"/sites/mig\"><Web>" + root
                + "<Web Name=\"news\" Title=\"News\">" + news + "</Web></Web></Site></WebApplication></Farm>");
        }

        private static LogEntry[] Run(AbstractInstruction instruction)
        {
            var client = ServerFixture.Client();
            var logs = client.GetLogs(ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(instruction)));
            Assert.DoesNotContain(logs, l => l.Categories.Contains("Exception"));
            return logs;
        }

        private static List<DocEnvelope> Read(string path)
        {
            return (List<DocEnvelope>)Serializer.FromXmlString(typeof(List<DocEnvelope>), File.ReadAllText(path));
        }

        private static Dictionary<string, XElement> Files(string web, string list)
        {
            var w = XDocument.Load(Farm).Descendants("Web").First(e => ((string)e.Attribute("Name") ?? "") == web);
            return w.Elements("List").Single(l => (string)l.Attribute("Url") == list).Elements("File").ToDictionary(f => (string)f.Attribute("Name"));
        }

        private static string Value(XElement file, string name)
        {
            return file.Elements("Value").Where(v => (string)v.Attribute("Name") == name).Select(v => v.Value).SingleOrDefault();
        }

        /// <summary>
        /// The site downloaded, then SPSimpleMigrationStrategy run on its documents file: the
        /// envelopes by the source's path.
        /// </summary>
        private Dictionary<string, DocEnvelope> Envelopes(out string path)
        {
            var queue = Path.Combine(folder, "queue.json");
            using (var site = new TestSite(new Dictionary<string, string>
            {
                { "index.html", "<a href=\"news/a.html\">A</a> <a href=\"news/b.html\">B</a>" },
                { "news/a.html", "<p>a</p>" },
                { "news/b.html", "<a href=\"../index.html\">home</a> <a href=\"a.html\">A</a>" },
            }))
            {
                source = site.Url("");
                Run(new DownloadSiteInstruction
                {
                    LocalDirectory = Path.Combine(folder, "site"), DownloadDocumentPath = queue,
                    InternalLinks = new EnumProp<InternalLinksActions>(InternalLinksActions.SameDomain),
                    UrlsToCrawl = { site.Url("index.html") }, HostsToCrawl = { "127.0.0.1:" + site.Port },
                });
            }
            path = Path.Combine(folder, "envelopes.xml");
            Run(new SPSimpleMigrationStrategy { SPSiteUrl = SiteUrl, DownloadDocumentPathIn = queue, DownloadDocumentPathOut = path });
            return Read(path).ToDictionary(e => e.SourceUrl.Substring(source.Length));
        }

        private static void Write(string path, IEnumerable<DocEnvelope> envelopes)
        {
            File.WriteAllText(path, Serializer.ToXmlString(envelopes.ToList()));
        }

        [Fact]
        public void SPSimpleMigrationStrategyGivesEachDocumentOneDestinationInItsWeb()
        {
            WriteFarm("", "");
            string path;
            var envelopes = Envelopes(out path);
            Assert.Equal(new[] { "index.html", "news/a.html", "news/b.html" }, envelopes.Keys.OrderBy(k => k));
            Assert.All(envelopes.Values, e => Assert.True(e.Destinations.Single().LocalFilePath == e.Source.LocalFilePath && File.Exists(e.Source.LocalFilePath)
                && e.Destinations[0].MigrationState == DestinationStateEnum.ToMigrate && e.Destinations[0].DestinationType == DestinationTypeEnum.ProposedDestinationFile));
            Assert.Equal("/sites/mig/", envelopes["index.html"].Destinations[0].EffectiveSPSite);
            Assert.Equal("/sites/mig/news", envelopes["news/a.html"].Destinations[0].EffectiveSPSite);
            Assert.Equal("/sites/mig/news", envelopes["news/b.html"].Destinations[0].EffectiveSPSite);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void MergeMigrationMapsUpdatesKnownDocumentsAndAppendsNewOnes()
        {
            WriteFarm("", "");
            string main;
            var envelopes = Envelopes(out main);
            var added = new DocEnvelope { Source = new DownloadDocument { SourceUrl = source + "news/c.html" } };
            var changed = new DocEnvelope { Source = envelopes["index.html"].Source, MigrationLevel = 2, AttachedFiles = { "x.pdf" } };
            var path = Path.Combine(folder, "new.xml");
            Write(path, new[] { changed, added });
            var logs = Run(new MergeMigrationMapsInstructions { MainDocumentPath = main, NewDocumentPath = path });
            Assert.Contains(logs, l => l.Message == "Documents serialized to 2");

            var merged = Read(main);
            Assert.Equal(new[] { "index.html", "news/a.html", "news/b.html", "news/c.html" }, merged.Select(e => e.SourceUrl.Substring(source.Length)));
            Assert.Equal(2, merged[0].MigrationLevel);
            Assert.Equal(new[] { "x.pdf" }, merged[0].AttachedFiles);
            Assert.Equal("/sites/mig/", merged[0].Destinations.Single().EffectiveSPSite);
            Assert.Equal(0, merged[1].MigrationLevel);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ItemMetadataSetsTheMetadataOfTheMigratedFiles()
        {
            const string docs = "<List Title=\"Docs\" Template=\"DocumentLibrary\" Url=\"Docs\"><Field Name=\"Department\" DisplayName=\"Department\" Type=\"Text\" />";
            WriteFarm("", docs + "<File Name=\"a.txt\"><Content>a</Content></File></List>"
                + "<Web Name=\"sport\">" + docs + "<File Name=\"c.txt\"><Content>c</Content></File></List></Web>");
            string path;
            var envelopes = Envelopes(out path);
            // A document of a web below another web (news/sport).
            envelopes["news/sport/c.html"] = new DocEnvelope { Source = new DownloadDocument { SourceUrl = source + "news/sport/c.html" },
                Destinations = { new SPDestination { DestinationUrl = "/sites/mig/news/sport/Docs/c.txt", MetaData = { new Metadata { Key = "Department", Value = "Sport" } } } } };
            envelopes["news/a.html"].Source.MetaData.Add(new Metadata { Key = "Title", Value = "Page A" });
            envelopes["news/a.html"].Destinations[0].DestinationUrl = "/sites/mig/news/Docs/a.txt";
            envelopes["news/a.html"].Destinations[0].MetaData.Add(new Metadata { Key = "Department", Value = "Sales" });
            envelopes["news/b.html"].Destinations[0].DestinationUrl = "/sites/mig/news/Docs/b.txt";
            Write(path, envelopes.Values);

            var logs = Run(new ItemMetadataInstruction { SharePointUrl = SiteUrl, EnvelopesPathIn = path });
            Assert.Contains(logs, l => l.Message == "File /sites/mig/news/Docs/b.txt does not exists at http://localhost/sites/mig/news.");
            var file = Files("news", "Docs")["a.txt"];
            Assert.Equal("Sales", Value(file, "Department"));
            Assert.Equal("Page A", Value(file, "Title"));
            Assert.Equal("Sport", Value(Files("sport", "Docs")["c.txt"], "Department"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FixLinksPointsThePagesLinksAtTheMigratedDocuments()
        {
            const string pages = "<List Title=\"Pages\" Template=\"DocumentLibrary\" Url=\"Pages\">";
            WriteFarm(pages + "</List>", pages + "<File Name=\"b.aspx\"><Value Name=\"SourceUrl\">SOURCEnews/b.html</Value>"
                + "<Value Name=\"PublishingPageContent\">&lt;div&gt;&lt;a href=\"../index.html\"&gt;home&lt;/a&gt;&lt;/div&gt; &lt;a href=\"a.html\"&gt;A&lt;/a&gt;</Value></File></List>");
            string path;
            var envelopes = Envelopes(out path);
            File.WriteAllText(Farm, File.ReadAllText(Farm).Replace("SOURCE", source));
            envelopes["index.html"].Destinations[0].DestinationUrl = "/sites/mig/Pages/default.aspx";
            envelopes["news/a.html"].Destinations[0].DestinationUrl = "/sites/mig/news/Pages/a.aspx";
            envelopes["index.html"].Destinations[0].MigrationState = envelopes["news/a.html"].Destinations[0].MigrationState = DestinationStateEnum.Migrated;
            Write(path, envelopes.Values);

            var logs = Run(new FixLinksInstruction { SharePointUrl = SiteUrl, EnvelopesPathIn = path });
            Assert.Contains(logs, l => l.Message == "Fixing Links on page /sites/mig/news/Pages/b.aspx");
            var page = Files("news", "Pages")["b.aspx"];
            Assert.Equal("<div><a href=\"/sites/mig/Pages/default.aspx\">home</a></div> <a href=\"/sites/mig/news/Pages/a.aspx\">A</a>", Value(page, "PublishingPageContent"));
            Assert.Equal("2.0", (string)page.Attribute("Version"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FixLinksTurnsThePagesQuickLinkBlocksIntoSummaryLinks()
        {
            // The first div of the content div holds the quick links (a repeated title among them);
            // the second page's content div holds none.
            WriteFarm("<List Title=\"Pages\" Template=\"DocumentLibrary\" Url=\"Pages\"><File Name=\"q.aspx\"><Value Name=\"PublishingPageContent\">&lt;div&gt;&lt;div id=\"MSO_ContentDiv\"&gt;&lt;div&gt;"
                + "&lt;properties class=\"style\"&gt;&lt;home&gt;Home&lt;/home&gt;&lt;news&gt;News&lt;/news&gt;&lt;latest&gt;News&lt;/latest&gt;&lt;/properties&gt;&lt;/div&gt;&lt;/div&gt;&lt;/div&gt;</Value></File>"
                + "<File Name=\"p.aspx\"><Value Name=\"PublishingPageContent\">&lt;div&gt;&lt;div id=\"MSO_ContentDiv\"&gt;&lt;p&gt;plain&lt;/p&gt;&lt;/div&gt;&lt;/div&gt;</Value></File></List>", "");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "envelopes.xml");
            Write(path, new[] { new DocEnvelope { Source = new DownloadDocument { SourceUrl = "SelectionDocUrlBase/q.html" }, Destinations = { new SPDestination() } } });

            Run(new FixLinksInstruction { SharePointUrl = SiteUrl, EnvelopesPathIn = path });
            var files = Files("", "Pages");
            var links = XElement.Parse(files["q.aspx"].Element("WebPart").Value.Substring(files["q.aspx"].Element("WebPart").Value.IndexOf("<SummaryLinks>"))).Elements();
            Assert.Equal(new[] { "Home home", "News latest" }, links.Select(l => (string)l.Attribute("Title") + " " + (string)l.Attribute("LinkUrl")));
            Assert.Null(files["p.aspx"].Element("WebPart"));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void PageTransformationPublishesThePagesOfTheEnvelopes()
        {
            // The migration's page stubs in the site pages list stand by ID for its pages.
            WriteFarm("<List Title=\"Site Pages\" Template=\"DocumentLibrary\" Url=\"SitePages\"><File Name=\"a.html\" ID=\"1\" /><File Name=\"logo.png\" ID=\"2\" /></List>"
                + "<List Title=\"Pages\" Template=\"DocumentLibrary\" Url=\"Pages\" EnableMinorVersions=\"true\"><File Name=\"a.aspx\" ID=\"1\" Version=\"1.1\" />"
                + "<File Name=\"logo.aspx\" ID=\"2\" Version=\"1.1\" /></List>", "");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "envelopes.xml");
            Write(path, new[] { "a.html", "logo.png" }.Select(p => new DocEnvelope
            {
                Source = new DownloadDocument { SourceUrl = "SelectionDocUrlBase/" + p },
                Destinations = { new SPDestination() },
            }));

            var logs = Run(new PageTransformationInstruction { SharePointUrl = SiteUrl, EnvelopesPathIn = path });
            Assert.Contains(logs, l => l.Message == "Transforming page a.html.");
            var files = Files("", "Pages");
            Assert.Equal("2.0", (string)files["a.aspx"].Attribute("Version"));
            Assert.Equal("1.1", (string)files["logo.aspx"].Attribute("Version"));
            Assert.Equal(new[] { "a.html", "logo.png" }, Read(path).Select(e => e.SourceUrl));
            Directory.Delete(folder, true);
        }
    }
}
