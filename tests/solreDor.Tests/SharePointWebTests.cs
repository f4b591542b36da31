using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using fenmemex.SPServices.Instructions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Deployment;
using solreDor.Instructions;
using solreDor.Instructions.BO;
using solreDor.Instructions.DTO;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.SP.Instructions;
using solreDor.Instructions.SP.Migration;
using solreDor.Instructions.SPServer;
using Xunit;

namespace solreDor.Tests
{
    /// <summary>
    /// What a per-web action of the tests does: logs the web, adds it to the result table and marks
    /// it in the farm; it fails on a web titled Broken.
    /// </summary>
    internal static class Visit
    {
        public static void Record(AbstractInstruction instruction, SPWeb web, LoggedClass logger)
        {
            if (web.Title == "Broken")
                throw new InvalidOperationException("Broken web " + web.ServerRelativeUrl);
            logger.Info("Visited {0}", web.ServerRelativeUrl);
            lock (instruction)
            {
                if (instruction.ResultTable == null)
                {
                    instruction.ResultTable = new DataTable("Visited");
                    instruction.ResultTable.Columns.Add("Url");
                }
                instruction.ResultTable.Rows.Add(web.ServerRelativeUrl);
            }
            web.Properties["visited"] = instruction.GetType().Name;
            web.Update();
        }
    }

    public class VisitingWebIterator : WebIterator
    {
        public override void RunWebAction(SPWeb web, LoggedClass logger)
        {
            Visit.Record(this, web, logger);
        }
    }

    public class VisitingWebMultiThreadInstruction : WebMultiThreadInstruction2
    {
        public override void RunWebAction(SPWeb web)
        {
            Visit.Record(this, web, this);
        }
    }

    public class VisitingWebAppInstruction : WebAppInstruction
    {
        public VisitingWebAppInstruction()
        {
            OnProcessSite += site => Visit.Record(this, site.RootWeb, this);
        }
    }

    [Collection("server")]
    public class SharePointWebTests
    {
        private static readonly string FarmPath = Path.Combine(ServerProcess.Folder, ServerProcess.FarmFile);
        private const string Feature1 = "1d2c3b4a-0000-4000-8000-000000000001", Feature2 = "1d2c3b4a-0000-4000-8000-000000000002";

        /// <summary>
        /// A farm of two site collections: the root one (webs a, a/b and c) and /sites/two.
        /// </summary>
        private const string Sites =
            "<Site Url='/'><Web Title='Root'><Web Name='a'><Web Name='b' /></Web><Web Name='c' /></Web></Site>" +
            "<Site Url='/sites/two'><Web Title='Two' /></Site>";

        /// <summary>The same farm with its web c titled Broken.</summary>
        private static readonly string Broken = Sites.Replace("<Web Name='c' />", "<Web Name='c' Title='Broken' />");

        private static void WriteFarm(string sites, string farm = "")
        {
            File.WriteAllText(FarmPath, "<Farm>" + farm + "<WebApplication Name='SharePoint - 80' Url='http://localhost/'>" + sites + "</WebApplication></Farm>");
        }

        /// <summary>A web of the farm written back, by its server-relative URL.</summary>
        private static XElement Web(string url)
        {
            var site = XDocument.Load(FarmPath).Descendants("Site").Select(e => new { e, url = (string)e.Attribute("Url") })
                .Where(x => url == x.url || url.StartsWith(x.url.TrimEnd('/') + "/")).OrderBy(x => x.url.Length).Last();
            var web = site.e.Element("Web");
            foreach (var name in url.Substring(site.url.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                web = web.Elements("Web").Single(w => (string)w.Attribute("Name") == name);
            return web;
        }

        private static string VisitedBy(string url)
        {
            return Web(url).Elements("Property").Where(p => (string)p.Attribute("Key") == "visited").Select(p => p.Value).SingleOrDefault();
        }

        private static string[] Run(AbstractInstruction instruction, out DataTable table)
        {
            var client = ServerFixture.Client();
            string id = ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(instruction));
            table = client.GetResultTable(id);
            return client.GetLogs(id).Select(l => l.Message).ToArray();
        }

        [Fact]
        public void WebIteratorVisitsEveryWebOrTheTargetsOnOneOrMoreThreads()
        {
            DataTable table;
            WriteFarm(Sites);
            var logs = Run(new VisitingWebIterator { SharePointUrl = "http://localhost/", NumberOfThreads = 2 }, out table);
            var all = new[] { "/", "/a", "/a/b", "/c" };
            Assert.Equal(all, table.Rows.Cast<DataRow>().Select(r => (string)r["Url"]).OrderBy(u => u));
            Assert.All(all, url => Assert.Contains("Visited " + url, logs));
            Assert.All(all, url => Assert.Equal("VisitingWebIterator", VisitedBy(url)));
            Assert.Null(VisitedBy("/sites/two"));

            WriteFarm(Sites);
            logs = Run(new VisitingWebIterator { SharePointUrl = "http://localhost/", TargetWebs = { "a/b" } }, out table);
            Assert.Equal("/a/b", table.Rows.Cast<DataRow>().Single()["Url"]);
            Assert.Null(VisitedBy("/a"));
            Assert.Equal("VisitingWebIterator", VisitedBy("/a/b"));

            // A web action that fails on a worker is logged.
            WriteFarm(Broken);
            logs = Run(new VisitingWebIterator { SharePointUrl = "http://localhost/", NumberOfThreads = 2 }, out table);
            Assert.Contains(logs, m => m.Contains("Broken web /c"));
        }

        [Fact]
        public void WebMultiThreadInstructionRunsTheWebActionOnItsWorkersAndEnds()
        {
            DataTable table;
            WriteFarm(Sites);
            var logs = Run(new VisitingWebMultiThreadInstruction { SharePointUrl = "http://localhost/", NumberOfThreads = 3 }, out table);
            Assert.Equal(4, table.Rows.Count);
            Assert.Contains("Visited /a/b", logs);
            Assert.Equal("VisitingWebMultiThreadInstruction", VisitedBy("/c"));

            WriteFarm(Broken);
            logs = Run(new VisitingWebMultiThreadInstruction { SharePointUrl = "http://localhost/", NumberOfThreads = 3 }, out table);
            Assert.Contains(logs, m => m.Contains("Broken web /c"));
        }

        [Fact]
        public void WebAppInstructionVisitsEverySiteCollection()
        {
            DataTable table;
            WriteFarm(Sites);
            var logs = Run(new VisitingWebAppInstruction { WebAppUrl = "http://localhost/" }, out table);
            Assert.Equal(new[] { "/", "/sites/two" }, table.Rows.Cast<DataRow>().Select(r => (string)r["Url"]).OrderBy(u => u));
            Assert.Contains("Visited /sites/two", logs);
            Assert.Equal("VisitingWebAppInstruction", VisitedBy("/sites/two"));
            Assert.Null(VisitedBy("/a"));
        }

        [Fact]
        public void WebFeaturesInstructionActivatesAndDeactivatesSiteAndWebFeatures()
        {
            DataTable table;
            string active = "<Feature Id='" + Feature2 + "' />";
            WriteFarm(Sites.Replace("<Web Title='Root'>", "<Web Title='Root'>" + active).Replace("<Web Name='a'>", "<Web Name='a'>" + active).Replace("<Web Name='c' />", "<Web Name='c'>" + active + "</Web>").Replace("two'>", "two'>" + active),
                "<FeatureDefinition Id='" + Feature1 + "' DisplayName='Publishing' /><FeatureDefinition Id='" + Feature2 + "' DisplayName='Wiki' />");
            var instruction = new WebFeaturesInstruction
            {
                Sites = { "http://localhost/sites/two" },
                // A forced activation of an active feature activates it again and goes on.
                SiteFeatureActions = { new FeatureInstruction { FeatureId = new Guid(Feature2), Force = true, Actions = { WebFeatureAction.Activate } },
                    new FeatureInstruction { FeatureId = new Guid(Feature1), Actions = { WebFeatureAction.Activate } } },
                WebUrls = { new WebSelection { Weburl = "http://localhost/", Scope = WebScope.All } },
                WebFeatureActions =
                {
                    // An unknown feature is skipped with a warning; the others are still applied.
                    new FeatureInstruction { FeatureName = "Missing", Actions = { WebFeatureAction.Activate } },
                    new FeatureInstruction { FeatureName = "Publishing", Actions = { WebFeatureAction.Activate } },
                    new FeatureInstruction { FeatureId = new Guid(Feature2), Force = true, Actions = { WebFeatureAction.Activate, WebFeatureAction.Deactivate } }
                }
            };
            var logs = Run(instruction, out table);
            var site = XDocument.Load(FarmPath).Descendants("Site").Single(s => (string)s.Attribute("Url") == "/sites/two");
            Assert.Equal(new[] { Feature1, Feature2 }, site.Elements("Feature").Select(f => (string)f.Attribute("Id")).OrderBy(f => f));
            // All reaches the web and the webs right below it.
            Assert.All(new[] { "/", "/a", "/c" }, url => Assert.Equal(new[] { Feature1 }, Web(url).Elements("Feature").Select(f => (string)f.Attribute("Id"))));
            Assert.Empty(Web("/a/b").Elements("Feature"));
            Assert.Contains("(Missing) seems to be an invalid feature id.", logs);
            Assert.Contains("Feature Actions for http://localhost/ completed.", logs);
        }

        [Fact]
        public void ImportInstructionImportsThePackageOrReportsItMissing()
        {
            DataTable table;
            WriteFarm(Sites);
            var package = Path.Combine(Path.GetTempPath(), "solreDor-import-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(package);
            File.WriteAllText(Path.Combine(package, "Manifest.xml"),
                "<Web><List Title='News' Template='GenericList' Url='Lists/News'><Item><Value Name='Title'>Hello</Value></Item></List><Web Name='archive' Title='Archive' /></Web>");
            var logs = Run(new ImportInstruction { SiteUrl = "http://localhost/", WebUrl = "http://localhost/c", FileLocation = package, UpdateVersions = SPUpdateVersions.Append }, out table);
            Assert.Contains("Import started into http://localhost", logs);
            Assert.Contains("Import for object /c/Lists/News of type List", logs);
            Assert.Contains("Import for object /c/archive of type Web", logs);
            var news = Web("/c").Elements("List").Single(l => (string)l.Attribute("Title") == "News");
            Assert.Equal("Hello", news.Element("Item").Elements("Value").Single(v => (string)v.Attribute("Name") == "Title").Value);
            Assert.Equal("Archive", (string)Web("/c/archive").Attribute("Title"));

            Directory.Delete(package, true);
            logs = Run(new ImportInstruction { SiteUrl = "http://localhost/", FileLocation = package }, out table);
            Assert.Contains(logs, m => m.StartsWith("Deployment error: ") && m.Contains("Manifest.xml"));
            Assert.DoesNotContain(logs, m => m.StartsWith("Import for object"));
        }

        [Fact]
        public void SPSimpleMigrationStrategyPutsADocumentInTheWebWhosePathHoldsIt()
        {
            DataTable table;
            WriteFarm("<Site Url='/sites/mig'><Web Title='Mig'><Web Name='news' /></Web></Site>");
            var queue = Path.Combine(Path.GetTempPath(), "solreDor-strategy-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(queue, Serializer.ToXmlString(new List<DownloadDocument> { new DownloadDocument { SourceUrl = "http://old/newsletter/a.html" }, new DownloadDocument { SourceUrl = "http://old/news/b.html" } }));
            Run(new SPSimpleMigrationStrategy { SPSiteUrl = "http://localhost/sites/mig", DownloadDocumentPathIn = queue }, out table);
            var envelopes = (List<DocEnvelope>)Serializer.FromXmlString(typeof(List<DocEnvelope>), File.ReadAllText(queue));
            // newsletter is not below the web news.
            Assert.Equal(new[] { "/sites/mig/", "/sites/mig/news" }, envelopes.Select(e => e.Destinations.Single().EffectiveSPSite));
            File.Delete(queue);
        }

        [Fact]
        public void SPUploadTakesTheFirstParentAddressThatAnswersForADocumentNamedOne()
        {
            DataTable table;
            WriteFarm("<Site Url='/sites/mig'><Web Title='Mig' /></Site>");
            var folder = Path.Combine(Path.GetTempPath(), "solreDor-search-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var map = Path.Combine(folder, "envelopes.xml");
            using (var site = new TestSite(new Dictionary<string, string> { { "a/1", "one" }, { "a", "<p>a</p>" } }))
            {
                File.WriteAllText(map, Serializer.ToXmlString(new List<DocEnvelope> { new DocEnvelope { Source = new DownloadDocument { SourceUrl = site.Url("a/1") },
                    Destinations = { new SPDestination { EffectiveSPSite = "/sites/mig/" } } } }));
                Run(new SPUploadInstruction { SharePointUrl = "http://localhost/sites/mig", DownloadDocumentPathIn = map, LocalDirectory = folder }, out table);
                // Its parent address answers and the site's root does not: the search ends at the parent.
                var source = ((List<DocEnvelope>)Serializer.FromXmlString(typeof(List<DocEnvelope>), File.ReadAllText(map))).Single().Source;
                Assert.Equal(site.Url("a"), source.SourceUrl);
                Assert.True(File.Exists(source.LocalFilePath));
            }
            Directory.Delete(folder, true);
        }
    }
}
