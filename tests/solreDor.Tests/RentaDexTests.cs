using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.SharePoint;
using RentaDex.Core.ActionProvider;
using RentaDex.Core.Design;
using RentaDex.Core.DesignControls;
using RentaDex.Core.Forms;
using RentaDex.Core.HierarchyProvider;
using RentaDex.Explorer;
using Xunit;
using AspWebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace solreDor.Tests
{
    /// <summary>
    /// The host of the RentaDex plug-ins (RentaDex.SharePoint, RentaDex.SharePoint.WPEditor) as the example explorer joins them, in this
    /// process, against the SharePoint stand-in's farm file. The plug-ins' own dialogs need a
    /// display: without one an X server (Xvfb) is started.
    /// </summary>
    public class RentaDexFixture : IDisposable
    {
        public readonly string Farm = Path.Combine(Path.GetTempPath(), "rentadex-" + Guid.NewGuid().ToString("N") + ".xml");
        public readonly Host Host;
        private readonly Process xvfb;
        private readonly int display;

        public RentaDexFixture()
        {
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // Xvfb picks a free display and writes its number once it takes connections.
                xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
                display = int.Parse(xvfb.StandardOutput.ReadLine());
                Environment.SetEnvironmentVariable("DISPLAY", ":" + display);
            }
            Environment.SetEnvironmentVariable("SPFarmFile", Farm);
            Host = new Host(new UIContext { TreeView = new TreeView(), TreeViewDataSource = new TreeViewDataSource() });
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SPFarmFile", null);
            File.Delete(Farm);
            if (xvfb == null) return;
            xvfb.Kill();
            xvfb.WaitForExit();
            System.IO.File.Delete("/tmp/.X" + display + "-lock");
            System.IO.File.Delete("/tmp/.X11-unix/X" + display);
        }
    }

    [CollectionDefinition("rentadex")]
    public class RentaDexCollection : ICollectionFixture<RentaDexFixture> { }

    [Collection("rentadex")]
    public class RentaDexTests : IDisposable
    {
        private const string Pages = "11111111-1111-1111-1111-111111111111";
        private const string Tasks = "22222222-2222-2222-2222-222222222222";
        private const string Links = "<WebPart xmlns=\"http://schemas.microsoft.com/WebPart/v2\"><Title>Links</Title><Assembly>Microsoft.SharePoint</Assembly><TypeName>Microsoft.SharePoint.WebPartPages.WebPart</TypeName></WebPart>";
        private const string TaskView = "<webParts><webPart xmlns=\"http://schemas.microsoft.com/webpart/v3\"><metaData><type name=\"Microsoft.SharePoint.WebPartPages.XsltListViewWebPart, Microsoft.SharePoint\" /></metaData><data><properties>"
            + "<property name=\"Title\">Tasks</property><property name=\"ListName\">{" + Tasks + "}</property><property name=\"ViewGuid\">{33333333-3333-3333-3333-333333333333}</property></properties></data></webPart></webParts>";
        private readonly RentaDexFixture fixture;
        private readonly string folder = Path.Combine(Path.GetTempPath(), "rentadex-" + Guid.NewGuid().ToString("N"));

        public RentaDexTests(RentaDexFixture fixture)
        {
            this.fixture = fixture;
            Directory.CreateDirectory(folder);
            UIMethodInvoker.Answer = null;
            // A site with a subweb; a library (minor versions, approval) with a page of two web
            // parts (one a list view), an empty page and a document; the web part gallery; a
            // library that forces check-out.
            System.IO.File.WriteAllText(fixture.Farm, "<Farm><WebApplication Name=\"SharePoint - 80\" Url=\"http://localhost/\"><Site Url=\"/sites/demo\"><Web Title=\"Demo\">"
                + "<List Title=\"Pages\" Template=\"DocumentLibrary\" Url=\"Site Pages\" Id=\"" + Pages + "\" EnableMinorVersions=\"true\" EnableModeration=\"true\">"
                + "<File Name=\"home.aspx\"><Content>&lt;html/&gt;</Content><WebPart ID=\"g_links\" Zone=\"Left\" Index=\"0\">" + Links + "</WebPart>"
                + "<WebPart ID=\"g_tasks\" Zone=\"Main\" Index=\"0\">" + TaskView + "</WebPart></File>"
                + "<File Name=\"other.aspx\"><Content>&lt;html/&gt;</Content></File><File Name=\"report.docx\"><Content>report</Content></File></List>"
                + "<List Title=\"Tasks\" Template=\"Tasks\" Url=\"Lists/Tasks\" Id=\"" + Tasks + "\"><View Id=\"33333333-3333-3333-3333-333333333333\" Title=\"All Tasks\" BaseViewID=\"1\" Default=\"true\" /></List>"
                + "<List Title=\"Web Part Gallery\" Template=\"WebPartCatalog\" Url=\"_catalogs/wp\" Hidden=\"true\"><File Name=\"hello.dwp\"><Value Name=\"Title\">Hello</Value><Content>"
                + System.Security.SecurityElement.Escape(Links.Replace("Links", "Hello")) + "</Content></File></List>"
                + "<List Title=\"Locked\" Template=\"DocumentLibrary\" Url=\"Locked\" ForceCheckout=\"true\"><File Name=\"locked.aspx\"><Content>x</Content><WebPart ID=\"g_l\" Zone=\"Left\" Index=\"0\">" + Links + "</WebPart></File></List>"
                + "<Web Name=\"news\" Title=\"News\" /></Web></Site></WebApplication></Farm>");
        }

        public void Dispose()
        {
            UIMethodInvoker.Answer = null;
            Directory.Delete(folder, true);
        }

        private Host Host => fixture.Host;

        /// <summary>The node reached from the web application by the titles of the nodes on the way, as a user opens them.</summary>
        private HierarchyNode Node(params string[] titles)
        {
            var node = Host.Root("http://localhost");
            foreach (var title in titles)
            {
                using (var wrapper = node.GetObjectWrapper())
                {
                    var children = Host.Children(node, wrapper);
                    node = children.Where(c => c.Value.Title == title).Select(c => c.Key).FirstOrDefault();
                    Assert.True(node != null, title + " is not among " + string.Join(", ", children.Select(c => c.Value.Title)));
                }
            }
            return node;
        }

        private HierarchyNode Page(string page, params string[] below) => Node(new[] { "/sites/demo", "/ (STS#0)", "Site Pages", page }.Concat(below).ToArray());

        /// <summary>Runs one of the node's visible actions on a new wrapper, as a click on the node's menu does.</summary>
        private ActionResult Run(HierarchyNode node, string action, Action<ObjectWrapper> edit = null)
        {
            using (var wrapper = node.GetObjectWrapper())
            {
                Assert.Contains(action, Host.VisibleActions(node, wrapper));
                if (edit != null) edit(wrapper);
                return Host.Run(node, wrapper, action);
            }
        }

        /// <summary>What the user enters in the plug-in's parameter dialog.</summary>
        private static void Enter(Func<UIMethodInvokerSettings, Dictionary<string, object>> values) => UIMethodInvoker.Answer = values;

        /// <summary>Answers the next modal dialog (the plug-in's own message box or folder dialog) as the user would.</summary>
        private static void Answer(Action<Form> answer)
        {
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null) return;
                timer.Dispose();
                answer(dialog);
            };
            timer.Start();
        }

        private static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

        private XElement FarmFile(string name) => XDocument.Load(fixture.Farm).Descendants("File").Single(f => (string)f.Attribute("Name") == name);

        private string[] Parts(string page) => FarmFile(page).Elements("WebPart")
            .Select(p => (string)p.Attribute("Zone") + ":" + p.Attribute("Index").Value + ":" + Title(p) + ((string)p.Attribute("Closed") == "true" ? ":closed" : "")).OrderBy(s => s).ToArray();

        private static string Title(XElement part) => part.Descendants().First(e => e.Name.LocalName == "Title" || (string)e.Attribute("name") == "Title").Value;

        [Fact]
        public void BrowseShowsTheTreeDownToTheWebPartsAndTheView()
        {
            var lines = new List<string>();
            Action<HierarchyNode, string> walk = null;
            walk = (node, path) =>
            {
                using (var wrapper = node.GetObjectWrapper())
                {
                    foreach (var child in Host.Children(node, wrapper))
                    {
                        lines.Add(path + child.Key.Type + ":" + child.Value.Title);
                        walk(child.Key, lines.Last() + " > ");
                    }
                }
            };
            var root = Host.Root("http://localhost");
            using (var wrapper = root.GetObjectWrapper()) Assert.Equal("SharePoint - 80 (http://localhost)", root.Provider.GetNodeData(root, wrapper).Title);
            walk(root, "");
            const string web = "Site:/sites/demo > Web:/ (STS#0) > ";
            foreach (var line in new[] { web + "Web:news (STS#0)", web + "Folder:Site Pages > File:report.docx", web + "Folder:Site Pages > File:home.aspx > WebPart:(Left: 0) Links",
                web + "Folder:Site Pages > File:home.aspx > WebPart:(Main: 0) Tasks > View:View (All Tasks)" })
            {
                Assert.Contains(line, lines);
            }
        }

        [Fact]
        public void FileActionsCheckOutCheckInDiscardAndPublishTheDocument()
        {
            var doc = Page("report.docx");
            Func<string> state = () => (string)FarmFile("report.docx").Attribute("Version") + (FarmFile("report.docx").Attribute("CheckedOutBy") == null ? "" : " out")
                + " " + FarmFile("report.docx").Elements("Value").Where(v => (string)v.Attribute("Name") == "_ModerationStatus").Select(v => v.Value).FirstOrDefault();
            Assert.Equal(ActionResult.Default, Run(doc, "CheckOut"));
            Assert.Equal(" out ", state());
            using (var wrapper = doc.GetObjectWrapper())
            {
                // The checked-out icon is the plug-in's own image.
                var icon = doc.Provider.GetNodeData(doc, wrapper).ImageResource.Split(new[] { ", " }, 2, StringSplitOptions.None);
                Assert.NotNull(Assembly.Load(icon[1]).GetManifestResourceStream(icon[0]));
                Assert.DoesNotContain("CheckOut", Host.VisibleActions(doc, wrapper));
            }
            Run(doc, "CheckInMinor");
            Assert.Equal("1.1 3", state());
            Run(doc, "Publish");
            Assert.Equal("2.0 0", state());
            Run(doc, "CheckOut");
            Run(doc, "DiscardCheckOut");
            Assert.Equal("2.0 0", state());
            Run(doc, "CheckOut");
            Run(doc, "CheckInMajor");
            Assert.Equal("3.0 2", state());
            Run(doc, "CheckOut");
            Run(doc, "CheckInOverwrite");
            Assert.Equal("3.0 2", state());
        }

        [Fact]
        public void WebPartActionsCloseOpenSaveMoveAndDeleteAPartAndUpdateTheView()
        {
            Run(Page("home.aspx", "(Left: 0) Links"), "CloseWebPart");
            Assert.Contains("Left:0:Links:closed", Parts("home.aspx"));
            Run(Page("home.aspx", "(Left: 0) Links (closed)"), "OpenWebPart");
            Run(Page("home.aspx", "(Left: 0) Links"), "SaveWebPart", w => ((AspWebPart)w.PrimaryObject).Title = "Useful links");
            Enter(s => new Dictionary<string, object> { { "zoneID", "Main" }, { "zoneIndex", "2" } });
            Run(Page("home.aspx", "(Left: 0) Useful links"), "MoveWebPart");
            Assert.Equal(new[] { "Main:0:Tasks", "Main:2:Useful links" }, Parts("home.aspx"));
            Run(Page("home.aspx", "(Main: 2) Useful links"), "DeleteWebPart");
            Assert.Equal(new[] { "Main:0:Tasks" }, Parts("home.aspx"));
            Run(Page("home.aspx", "(Main: 0) Tasks", "View (All Tasks)"), "UpdateView", w => ((SPView)w.PrimaryObject).Title = "Open tasks");
            Assert.Equal("Open tasks", (string)XDocument.Load(fixture.Farm).Descendants("View").Single().Attribute("Title"));
        }

        [Fact]
        public void WebPartsExportedToFilesAreImportedBackAndAddedFromAListAndTheGallery()
        {
            Answer(dialog =>
            {
                var tree = Controls(dialog).First(c => c.GetType().Name == "FolderBrowserTreeView");
                ((FolderBrowserDialog)tree.GetType().GetField("parentDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tree)).SelectedPath = folder;
                dialog.DialogResult = DialogResult.OK;
            });
            Run(Page("home.aspx"), "ExportAllWebParts");
            var files = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
            Assert.Equal(new[] { "Links.dwp", "Tasks.webpart" }, files);

            Enter(s => new Dictionary<string, object> { { "paths", string.Join(",", files.Select(f => Path.Combine(folder, f))) }, { "zoneID", "Main" } });
            Run(Page("other.aspx"), "ImportWebParts");
            Assert.Equal(new[] { "Main:1:Links", "Main:2:Tasks" }, Parts("other.aspx"));

            Enter(s =>
            {
                var data = (MultiSelectData)s.ParamEditorSettingsMap["selectData"].Value;
                data.SelectedValues = data.DataSource.Cast<object>().Where(d => d.ToString() == "[List] Tasks" || d.ToString() == "Hello").ToArray();
                return new Dictionary<string, object> { { "zoneID", "Left" }, { "zoneIndex", "0" } };
            });
            Run(Page("other.aspx"), "AddWebParts");
            Assert.Equal(new[] { "Left:0:", "Left:1:Hello", "Main:1:Links", "Main:2:Tasks" }, Parts("other.aspx"));
            var added = FarmFile("other.aspx").Elements("WebPart").First(p => (string)p.Attribute("Index") == "0" && (string)p.Attribute("Zone") == "Left");
            Assert.Contains("{" + Tasks.ToUpperInvariant() + "}", added.Descendants().Where(e => (string)e.Attribute("name") == "ListName").Select(e => e.Value));
        }

        [Fact]
        public void APageExportedAsAFeatureModuleGivesItsWebPartsToAnotherPage()
        {
            var featureId = Guid.NewGuid();
            Enter(s => new Dictionary<string, object> { { "exportFolder", folder }, { "featureID", featureId.ToString() }, { "featureTitle", "Home page" } });
            Run(Page("home.aspx"), "ExportModuleFeature");
            Assert.True(System.IO.File.Exists(Path.Combine(folder, "home.aspx")));
            var feature = XDocument.Load(Path.Combine(folder, "feature.xml")).Root;
            Assert.Equal(new[] { featureId.ToString(), "Home page" }, new[] { "Id", "Title" }.Select(a => (string)feature.Attribute(a)));
            var elements = Path.Combine(folder, "elements.xml");
            var file = XDocument.Load(elements).Descendants().Single(e => e.Name.LocalName == "File");
            Assert.Equal("Site Pages", (string)file.Parent.Attribute("Url"));
            Assert.Equal(new[] { "home.aspx", "GhostableInLibrary" }, new[] { "Url", "Type" }.Select(a => (string)file.Attribute(a)));
            var view = file.Elements().Single(e => e.Name.LocalName == "View");
            Assert.Equal(new[] { "Main", "1", "Lists/Tasks", "1" }, new[] { "WebPartZoneID", "WebPartOrder", "List", "BaseViewID" }.Select(a => (string)view.Attribute(a)));

            // The module's file URLs fill the second field once the module file is chosen.
            Enter(s => new Dictionary<string, object> { { "elementsPath", elements } });
            Run(Page("other.aspx"), "ImportWebPartsFromModule");
            // WebPartOrder 1 is zone index 0 again, and the list view gets the base view it was exported with.
            Assert.Equal(new[] { "Left:0:Links", "Main:0:Tasks" }, Parts("other.aspx"));
            var definition = FarmFile("other.aspx").Descendants().Single(e => (string)e.Attribute("name") == "XmlDefinition").Value;
            Assert.Equal("1", (string)XElement.Parse(definition).Attribute("BaseViewID"));
            Page("other.aspx", "(Main: 0) Tasks", "View (no title)");
        }

        [Fact]
        public void MoveWebPartDeclinedAtTheCheckOutPromptChangesNothing()
        {
            bool asked = false;
            UIMethodInvoker.Answer = s => { asked = true; return null; };
            Answer(dialog => dialog.DialogResult = DialogResult.No);
            Assert.Equal(ActionResult.None, Run(Node("/sites/demo", "/ (STS#0)", "Locked", "locked.aspx", "(Left: 0) Links"), "MoveWebPart"));
            Assert.False(asked);
            Assert.Equal(new[] { "Left:0:Links" }, Parts("locked.aspx"));
        }
    }
}
