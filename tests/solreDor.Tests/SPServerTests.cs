using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Installer.ListMetadata.BO;
using solreDor.Instructions;
using solreDor.Instructions.BO;
using solreDor.Instructions.DTO;
using solreDor.Instructions.SPServer;
using solreDor.Instructions.SPServer.BO;
using solreDor.Instructions.SPServer.Instructions;
using Xunit;

namespace solreDor.Tests
{
    /// <summary>
    /// The SharePoint server instructions of solreDor.Instructions.SPServer (lists, moves, search, user profiles) sent to the
    /// server, against the stand-in's farm in the server's farm file.
    /// </summary>
    [Collection("server")]
    public class SPServerTests
    {
        private static readonly string Farm = Path.Combine(ServerProcess.Folder, ServerProcess.FarmFile);

        private static void WriteFarm(string site, string web, string farm = "")
        {
            File.WriteAllText(Farm, "<Farm><WebApplication Name=\"SharePoint - 80\" Url=\"http://localhost/\"><Site Url=\"" + site + "\">" + web + "</Site></WebApplication>" + farm + "</Farm>");
        }

        private static LogEntry[] Run(string xml, out string id)
        {
            var client = ServerFixture.Client();
            id = ServerFixture.RunAndWait(client, xml);
            var logs = client.GetLogs(id);
            Assert.DoesNotContain(logs, l => l.Categories.Contains("Exception"));
            return logs;
        }

        private static LogEntry[] Run(AbstractInstruction instruction)
        {
            string id;
            return Run(InstructionCoordinator.Serialize(instruction), out id);
        }

        private static XElement List(string title)
        {
            return XDocument.Load(Farm).Descendants("List").SingleOrDefault(l => (string)l.Attribute("Title") == title);
        }

        private static string Value(XElement e, string name)
        {
            return e.Elements("Value").Where(v => (string)v.Attribute("Name") == name).Select(v => v.Value).SingleOrDefault();
        }

        [Fact]
        public void ListMetadataExportsItemsWhoseUpdateChangesThemThenDeletesItemsAndTheList()
        {
            WriteFarm("/sites/meta", "<Web><List Title=\"Tasks\" Url=\"Lists/Tasks\" AllowDeletion=\"false\"><Field Name=\"Status\" Type=\"Text\" />"
                + "<Item ID=\"1\"><Value Name=\"Title\">Alpha</Value><Value Name=\"Status\">Open</Value></Item>"
                + "<Item ID=\"2\"><Value Name=\"Title\">Beta</Value><Value Name=\"Status\">Open</Value></Item>"
                + "<Item ID=\"3\"><Value Name=\"Title\">Gamma</Value><Value Name=\"Status\">Closed</Value></Item></List></Web>");
            var export = new ListMetadataInstruction();
            export.ListUrls.Add("http://localhost/sites/meta/Lists/Tasks");
            var file = Run(export).Select(l => l.Message).Single(m => m.StartsWith("Export Item Attributes to ")).Substring(26);

            // The file holds the Update of the exported rows: one row edited and one without its Status, as a user would, then run.
            var update = InstructionCoordinator.FromFile<ListMetadataInstruction>(file);
            Assert.Equal(ListMetadataAction.Update, update.Action.Value);
            var items = XDocument.Parse(update.Items);
            Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, items.Root.Elements("schema").Select(r => (string)r.Attribute("Title")));
            items.Root.Elements("schema").Single(r => (string)r.Attribute("Title") == "Beta").SetAttributeValue("Status", "Done");
            items.Root.Elements("schema").Single(r => (string)r.Attribute("Title") == "Alpha").SetAttributeValue("Status", null);
            update.Items = items.ToString();
            Run(update);
            Assert.Equal(new[] { "Open", "Done", "Closed" }, List("Tasks").Elements("Item").Select(i => Value(i, "Status")));

            var delete = new ListMetadataInstruction { Action = ListMetadataAction.DeleteItems, SelectionQuery = "<Where><Eq><FieldRef Name=\"Status\" /><Value Type=\"Text\">Closed</Value></Eq></Where>" };
            delete.ListUrls.Add("http://localhost/sites/meta/Lists/Tasks");
            Run(delete);
            Assert.Equal(new[] { "Alpha", "Beta" }, List("Tasks").Elements("Item").Select(i => Value(i, "Title")));

            delete.Action = ListMetadataAction.DeleteList;
            Run(delete);
            Assert.Null(List("Tasks"));
        }

        [Fact]
        public void MoveItemsMovesThenCopiesTheFilesOfBothLibrariesIntoTheNewDestination()
        {
            WriteFarm("/sites/docs", "<Web><List Title=\"Drafts\" Template=\"DocumentLibrary\" Url=\"Drafts\"><File Name=\"a b.txt\"><Content>A</Content></File></List>"
                + "<List Title=\"Archive\" Template=\"DocumentLibrary\" Url=\"Archive\"><File Name=\"old.txt\"><Content>O</Content></File></List></Web>");
            var move = new MoveItemsInstruction { DestListUrl = "http://localhost/sites/docs/Archive", SourceListUrl = "http://localhost/sites/docs/Drafts" };
            Run(move);
            Assert.Empty(List("Drafts").Elements("File"));
            Assert.Equal(new[] { "a b.txt", "old.txt" }, List("Archive").Elements("File").Select(f => (string)f.Attribute("Name")).OrderBy(n => n));

            move.Action = ItemAction.Copy;
            Run(move);
            Assert.Equal(new[] { "a b.txt", "old.txt" }, List("Drafts").Elements("File").Select(f => (string)f.Attribute("Name")).OrderBy(n => n));
            Assert.Equal(new[] { "a b.txt", "old.txt" }, List("Archive").Elements("File").Select(f => (string)f.Attribute("Name")).OrderBy(n => n));
        }

        [Fact]
        public void KeyWordSearchLogsTheRowCountOfItsQuery()
        {
            const string page = "<File Name=\"{0}\"><Value Name=\"Title\">IMPEDING THE INJURED</Value><Content>page</Content></File>";
            File.WriteAllText(Farm, "<Farm><WebApplication Name=\"Portal\" Url=\"http://portal.example/\"><Site Url=\"/sites/vitality\"><Web><Web Name=\"action-plan\">"
                + "<List Title=\"Pages\" Template=\"Pages\" Url=\"Pages\"><Folder Name=\"strategies\">" + string.Format(page, "impede.aspx") + "</Folder>"
                + string.Format(page, "other.aspx") + "</List></Web></Web></Site></WebApplication></Farm>");
            var logs = Run(new KeyWordSearch { SPUrl = "http://portal.example/sites/vitality" });
            Assert.Contains(logs, l => l.Message == "1");
        }

        [Fact]
        public void ManagedPropertiesSetupReturnsTheManagedPropertiesAsATable()
        {
            WriteFarm("/sites/search", "<Web />", "<ManagedProperty Name=\"Department\" PID=\"400\" Type=\"Text\" />");
            string id;
            Run(InstructionCoordinator.Serialize(new ManagedPropertiesSetupInstruction { SiteUrl = "http://localhost/sites/search" }), out id);
            var table = new DataTable();
            table.ReadXml(new StringReader(ServerFixture.Client().GetResponse(id)));
            Assert.Equal(new[] { "Title 1 Text", "Path 2 Text", "Department 400 Text" }, table.Rows.Cast<DataRow>().Select(r => r["Name:"] + " " + r["PID:"] + " " + r["Category:"]));
        }

        private const string Profiles = "<UserProfiles><Property Name=\"Department\" /><Property Name=\"Office\" /><Property Name=\"Skills\" IsMultivalued=\"true\" />"
            + "<Property Name=\"Level\" Type=\"integer\" /><Property Name=\"Active\" Type=\"boolean\" /><Property Name=\"HireDate\" Type=\"date\" /><Property Name=\"Title\" Type=\"nvarchar\" Length=\"5\" />"
            + "<Profile AccountName=\"CONTOSO\\ann\"><Value Name=\"Department\">Finance</Value><Value Name=\"Office\">B12</Value><Value Name=\"Skills\">Java</Value></Profile>"
            + "<Profile AccountName=\"CONTOSO\\bob\" /><Profile AccountName=\"CONTOSO\\al\" /></UserProfiles>";

        private static PropertyValue Property(string name, UserProfilePropertySetType type, params string[] values)
        {
            return new PropertyValue { Name = name, UpdateType = type, Values = values.ToList() };
        }

        [Fact]
        public void UserProfileUpdateSetsTextNumberBooleanDateAndMultipleValuesClearsOneAndCommits()
        {
            WriteFarm("/sites/up", "<Web />", Profiles);
            var record = new UserProfileRecord { UserName = "i:0#.w|contoso\\ann" };
            record.Properties.Add(Property("Department", UserProfilePropertySetType.replace, "Sales"));
            record.Properties.Add(Property("Skills", UserProfilePropertySetType.add));
            record.Properties.Add(Property("Skills", UserProfilePropertySetType.add, "C#", "SQL"));
            record.Properties.Add(Property("Level", UserProfilePropertySetType.replace, "3"));
            record.Properties.Add(Property("Active", UserProfilePropertySetType.replace, "true"));
            record.Properties.Add(Property("HireDate", UserProfilePropertySetType.replace, "2020-01-02T10:00"));
            record.Properties.Add(Property("Office", UserProfilePropertySetType.clear));
            record.Properties.Add(Property("Title", UserProfilePropertySetType.Append));
            record.Properties.Add(Property("Title", UserProfilePropertySetType.Overwrite, "Engineer"));
            var update = new UserProfileUpdate { Url = "http://localhost/sites/up" };
            update.Records.Add(record);
            Run(update);

            var ann = XDocument.Load(Farm).Descendants("Profile").First();
            Assert.Equal(new[] { "Department=Sales", "Skills=Java", "Skills=C#", "Skills=SQL", "Level=3", "Active=True", "HireDate=2020-01-02T10:00:00", "Title=Engin" },
                ann.Elements("Value").Select(v => (string)v.Attribute("Name") + "=" + v.Value));
        }

        [Fact]
        public void UserProfileIteratorVisitsTheProfilesThatMatchItsFilter()
        {
            WriteFarm("/sites/up", "<Web />", Profiles);
            var code = new OnTheFlyInstruction
            {
                Code = "using solreDor.Instructions; using solreDor.Instructions.UserProfiles; using Microsoft.Office.Server.UserProfiles;\n"
                    + "public class Visit : AbstractInstruction { public override void Run() {\n"
                    + "  var it = new UserProfileIteratorInstruction { Url = \"http://localhost/sites/up\", Filter = \"CONTOSO\\\\a\" };\n"
                    + "  it.NotifyEvent += NotifyGeneric;\n"
                    + "  it.OnUserProfile += (p, m) => Response += p[PropertyConstants.AccountName].Value + \" \";\n"
                    + "  it.Execute(); } }"
            };
            string id;
            Run(InstructionCoordinator.Serialize(code), out id);
            Assert.Equal("CONTOSO\\ann CONTOSO\\al ", ServerFixture.Client().GetResponse(id));
        }
    }
}
