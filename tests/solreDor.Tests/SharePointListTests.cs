using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer.Instructions;
using solreDor.Instructions;
using solreDor.Instructions.DTO;
using solreDor.Instructions.SP;
using Xunit;

namespace solreDor.Tests
{
    /// <summary>
    /// The SharePoint list, user and file instructions of solreDor.Instructions.SP sent to the server, against the
    /// stand-in's farm in the server's farm file.
    /// </summary>
    [Collection("server")]
    public class SharePointListTests
    {
        private static readonly string Farm = Path.Combine(ServerProcess.Folder, ServerProcess.FarmFile);

        /// <summary>
        /// Writes a farm of one site collection holding the given root web content, when given.
        /// </summary>
        private static void WriteFarm(string site, string web)
        {
            File.WriteAllText(Farm, "<Farm><WebApplication Name=\"SharePoint - 80\" Url=\"http://localhost/\"><Site Url=\"" + site + "\">" + web + "</Site></WebApplication></Farm>");
        }

        private static XElement ReadWeb()
        {
            return XDocument.Load(Farm).Descendants("Web").First();
        }

        private static LogEntry[] Run(AbstractInstruction instruction, out string id)
        {
            var client = ServerFixture.Client();
            id = ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(instruction));
            var logs = client.GetLogs(id);
            Assert.DoesNotContain(logs, l => l.Categories.Contains("Exception"));
            return logs;
        }

        [Fact]
        public void PortalInstructionCreatesItsWebsAndListsThenDeletesTheWebs()
        {
            WriteFarm("/sites/portal", "<Web Title=\"Start\" />");
            var portal = new PortalInstruction { WebUrl = "http://localhost/sites/portal" };
            portal.Web = new WebInstruction { DisplayName = "Portal", Description = "Our portal" };
            portal.Web.Lists.Add(new ListInstruction { Name = "Docs", Title = "Documents", ListTemplate = "DocumentLibrary" });
            var hr = new WebInstruction("hr") { DisplayName = "HR" };
            // Not a template type name: the web's template of that internal name.
            hr.Lists.Add(new ListInstruction { Name = "Policies", Title = "HR policies", ListTemplate = "tasks" });
            portal.Web.Webs.Add(hr);
            portal.Web.Webs.Add(new WebInstruction("it") { DisplayName = "IT", SiteDefinition = "STS#1" });
            string id;
            Assert.Contains(Run(portal, out id), l => l.Message == "Processing List: Policies (HR policies)");

            var root = ReadWeb();
            Assert.Equal("Portal", (string)root.Attribute("Title"));
            var docs = root.Elements("List").Single();
            Assert.Equal(new[] { "Documents", "DocumentLibrary", "Docs" }, new[] { "Title", "Template", "Url" }.Select(a => (string)docs.Attribute(a)));
            var webs = root.Elements("Web").ToDictionary(w => (string)w.Attribute("Name"));
            Assert.Equal("HR", (string)webs["hr"].Attribute("Title"));
            Assert.Equal(new[] { "Lists/Policies", "Tasks" }, new[] { "Url", "Template" }.Select(a => (string)webs["hr"].Element("List").Attribute(a)));
            Assert.Equal("IT", (string)webs["it"].Attribute("Title"));
            Assert.Equal("STS#1", (string)webs["it"].Attribute("Template"));

            // The same definition with Delete removes the webs below the start web, not the start web.
            portal.Delete = true;
            Run(portal, out id);
            root = ReadWeb();
            Assert.Empty(root.Elements("Web"));
            Assert.Equal("Documents", (string)root.Element("List").Attribute("Title"));
        }

        [Fact]
        public void SPItemIterationPagesThroughTheGenericListsAndActsOnEachItem()
        {
            WriteFarm("/sites/items", "<Web><List Title=\"Tasks\" Url=\"Lists/Tasks\">"
                + string.Concat(Enumerable.Range(1, 7).Select(i => "<Item ID=\"" + i + "\"><Value Name=\"Title\">T" + i + "</Value></Item>"))
                + "</List><List Title=\"Hidden\" Url=\"Lists/Hidden\" Hidden=\"true\"><Item ID=\"1\" /></List>"
                + "<List Title=\"Docs\" Template=\"DocumentLibrary\" Url=\"Docs\"><File Name=\"a.txt\"><Content>a</Content></File></List></Web>");
            // As its sample does: on-the-fly code sets the action taken on each item.
            var code = new OnTheFlyInstruction
            {
                InstanceId = "visit",
                Code = "using solreDor.Instructions; using solreDor.Instructions.SP;\n"
                    + "public class Visit : AbstractInstruction { public override void Run() {\n"
                    + "  var it = new SPItemIteration { SharePointUrl = \"http://localhost/sites/items\" };\n"
                    + "  it.NotifyEvent += NotifyGeneric;\n"
                    + "  it.ProcessItem = (item, list) => { item[\"Seen\"] = \"yes\"; item.Update(); Response += item.Title + \" \"; };\n"
                    + "  it.Execute(); } }"
            };
            string id;
            var logs = Run(code, out id);
            Assert.Single(logs, l => l.Message.StartsWith("Iterating through list"));
            Assert.Contains(logs, l => l.Message.StartsWith("Iterating through list 'Tasks'"));
            Assert.Equal("T1 T2 T3 T4 T5 T6 T7 ", ServerFixture.Client().GetResponse(id));

            var lists = ReadWeb().Elements("List").ToDictionary(l => (string)l.Attribute("Title"));
            Assert.All(lists["Tasks"].Elements("Item"), i => Assert.Contains(i.Elements("Value"), v => (string)v.Attribute("Name") == "Seen" && v.Value == "yes"));
            Assert.DoesNotContain(lists["Hidden"].Descendants("Value"), v => (string)v.Attribute("Name") == "Seen");
            Assert.DoesNotContain(lists["Docs"].Descendants("Value"), v => (string)v.Attribute("Name") == "Seen");
        }

        [Fact]
        public void SPUserAccessInstructionListsPermissionsAndMembershipAsATable()
        {
            WriteFarm("/sites/sec", "<User LoginName=\"CONTOSO\\ann\" Name=\"Ann\" /><User LoginName=\"CONTOSO\\bob\" Name=\"Bob\" />"
                + "<Group Name=\"Readers\"><Member LoginName=\"CONTOSO\\bob\" /></Group>"
                + "<Web><RoleAssignment Member=\"CONTOSO\\ann\" Roles=\"Contribute\" /><RoleAssignment Member=\"Readers\" Roles=\"Read\" />"
                + "<List Title=\"Secret\" Url=\"Lists/Secret\"><RoleAssignment Member=\"CONTOSO\\ann\" Roles=\"Full Control\" /></List></Web>");
            var client = ServerFixture.Client();
            var folder = Path.Combine(ServerProcess.Folder, "reports");
            var access = new SPUserAccessInstruction { SharePointUrl = "http://localhost/sites/sec", ReportFolder = folder, Action = SPUserAccessInstruction.UserAccessAction.ListAllUsers };
            string id;
            Run(access, out id);
            var rows = client.GetResultTable(id).Rows.Cast<DataRow>().Select(r => r["AccountName"] + " " + r["Type"] + " " + r["PermissionLevel"]);
            Assert.Equal(new[] { "CONTOSO\\ann Web Contribute", "CONTOSO\\ann List Full Control", "CONTOSO\\bob Web Read" }, rows);
            var report = client.GetResponse(id).Trim().Split(new[] { ": " }, StringSplitOptions.None);
            Assert.Equal("Site Security Labeled Report of http://localhost/sites/sec", report[0]);
            Assert.Contains("<td>Full Control</td>", File.ReadAllText(report[1]));

            access.Action = SPUserAccessInstruction.UserAccessAction.ListMembership;
            access.AccountNames = new[] { "CONTOSO\\bob", "CONTOSO\\ann" };
            Run(access, out id);
            Assert.Equal(new[] { "Readers Member CONTOSO\\bob" }, client.GetResultTable(id).Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));

            access.Action = SPUserAccessInstruction.UserAccessAction.SecuritySnapshot;
            Run(access, out id);
            Assert.Equal(new[] { "CONTOSO\\ann Ann 1", "CONTOSO\\bob Bob 2" }, client.GetResultTable(id).Rows.Cast<DataRow>().Select(r => r["AccountName"] + " " + r["DisplayName"] + " " + r["Id"]));

            // The folders and files below a library's sub-folders are reached.
            WriteFarm("/sites/sec", "<User LoginName=\"CONTOSO\\ann\" Name=\"Ann\" /><Web><List Title=\"Reports\" Template=\"DocumentLibrary\" Url=\"Reports\"><Folder Name=\"2026\"><Folder Name=\"Q1\">"
                + "<RoleAssignment Member=\"CONTOSO\\ann\" Roles=\"Read\" /><File Name=\"q1-close.txt\"><RoleAssignment Member=\"CONTOSO\\ann\" Roles=\"Contribute\" /></File></Folder></Folder></List></Web>");
            access.Action = SPUserAccessInstruction.UserAccessAction.CalculatePermissions;
            access.AccountNames = new[] { "CONTOSO\\ann" };
            Run(access, out id);
            Assert.Equal(new[] { "http://localhost/sites/sec/Reports/2026/Q1 Read", "http://localhost/sites/sec/Reports/2026/Q1/q1-close.txt Contribute" },
                client.GetResultTable(id).Rows.Cast<DataRow>().Select(r => r["Site"] + " " + r["PermissionLevel"]));
        }

        [Fact]
        public void UploadFileInstructionAddsAndReplacesAFileWithCheckInWhereTheLibraryForcesCheckOut()
        {
            WriteFarm("/sites/docs", "<Web><List Title=\"Documents\" Template=\"DocumentLibrary\" Url=\"Shared Documents\" ForceCheckout=\"true\" /></Web>");
            var local = Path.Combine(ServerProcess.Folder, "upload.txt");
            var upload = new UploadFileInstruction { LocalFilePath = local, Url = "http://localhost/sites/docs/Shared Documents/report.txt" };
            foreach (var text in new[] { "first", "second" })
            {
                File.WriteAllText(local, text);
                string id;
                Run(upload, out id);
                var file = ReadWeb().Descendants("File").Single();
                Assert.Equal(text, file.Element("Content").Value);
                Assert.Null(file.Attribute("CheckedOutBy"));
                Assert.Equal(text == "first" ? "1.0" : "2.0", (string)file.Attribute("Version") ?? "1.0");
            }
        }
    }
}
