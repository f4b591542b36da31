using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using solreDor.Instructions;
using solreDor.Instructions.GUI;
using solreDor.Instructions.SPServer.TaxonomyNS;
using Xunit;

namespace solreDor.Tests
{
    /// <summary>
    /// solreDor.Instructions.Taxonomy's taxonomy controls as the editor hosts them (found through GUIAttrib, made by the
    /// driver with the XML control) on a farm of two term stores, and the XML they produce sent to
    /// the server. They use the RentaDex tests' display: a process keeps one X connection.
    /// </summary>
    [Collection("rentadex")]
    public class EditorTests : IClassFixture<ServerFixture>, IDisposable
    {
        private const string Site = "http://localhost";
        private static readonly string ServerFarm = Path.Combine(ServerProcess.Folder, ServerProcess.FarmFile);
        private static readonly Guid Store2 = new Guid("22222222-0000-0000-0000-000000000000");
        private static readonly Guid Pays2 = new Guid("22222222-0000-0000-0000-000000000003");
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        private readonly Form form = new Form();

        private readonly RentaDexFixture fixture;

        public EditorTests(RentaDexFixture fixture)
        {
            this.fixture = fixture;
            // Two stores, the first with two sets; the set "Pays" in both.
            string farm = "<Farm><WebApplication Name=\"SharePoint - 80\" Url=\"http://localhost/\"><Site Url=\"/\"><Web Title=\"Root\" /></Site></WebApplication>"
                + "<TermStore Name=\"Managed Metadata Service\" Id=\"8d4a5bde-7a8b-4f42-9d2c-0a6f3c1e2b10\"><Group Name=\"Corporate\">"
                + "<TermSet Name=\"Departments\" Id=\"11111111-0000-0000-0000-000000000001\" /><TermSet Name=\"Pays\" Id=\"11111111-0000-0000-0000-000000000002\" /></Group></TermStore>"
                + "<TermStore Name=\"Second Store\" Id=\"" + Store2 + "\"><Group Name=\"Geo\"><TermSet Name=\"Pays\" Id=\"" + Pays2 + "\" /></Group></TermStore></Farm>";
            File.WriteAllText(fixture.Farm, farm);
            File.WriteAllText(ServerFarm, farm);
            File.WriteAllText(file, "<ArrayOfSPTerm><SPTerm><Terms><SPTerm><Terms><SPTerm><Name>Paris</Name></SPTerm></Terms><Name>France</Name></SPTerm></Terms><Name>Pays</Name></SPTerm></ArrayOfSPTerm>");
        }

        public void Dispose()
        {
            form.Dispose();
            File.Delete(file);
        }

        /// <summary>The control registered for the instruction, made by a driver and shown.</summary>
        private InstructionControlDriver Show(string gui, AbstractInstruction instruction)
        {
            new InstructionBatch().GetInstructions(typeof(ImportTaxonomyInstruction).Assembly, true);
            var driver = new InstructionControlDriver(instruction.GetGuis().First(t => t.Name == gui), instruction);
            form.Controls.Add((Control)driver.Gui);
            form.Show();
            return driver;
        }

        private static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Controls(x)));

        /// <summary>The driver's XML is an import into the second store's set, and runs there.</summary>
        private static void RunsInTheSecondStore(InstructionControlDriver driver, string termsPath)
        {
            var instruction = InstructionCoordinator.FromString<ImportTaxonomyInstruction>(driver.XmlResult);
            Assert.Equal(new object[] { Site, Store2, Pays2, termsPath }, new object[] { instruction.SiteUrl, instruction.TermStoreId, instruction.TermSetId, instruction.TermsPath });
            // Off the form's thread: Mono's WCF client hands its reply to the thread's context.
            string xml = driver.XmlResult;
            Task.Run(() => ServerFixture.RunAndWait(ServerFixture.Client(), xml)).Wait();
            var sets = XDocument.Load(ServerFarm).Descendants("TermSet").ToDictionary(s => (string)s.Attribute("Id"), s => s.Descendants("Term").Select(t => (string)t.Attribute("Name")).ToArray());
            Assert.Equal(new[] { "France", "Paris" }, sets[Pays2.ToString()]);
            Assert.Empty(sets["11111111-0000-0000-0000-000000000002"]);
        }

        /// <summary>The term importer's list once its rows are loaded.</summary>
        private ListView Rows()
        {
            var list = Controls(form).OfType<ListView>().Single();
            for (int i = 0; i < 200 && list.Items.Count < 3; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return list;
        }

        [Fact]
        public void TermImporterPutsTheSelectedRowsTermSetIntoTheXml()
        {
            var driver = Show("SPTermImporterGUI", new ImportTaxonomyInstruction { SiteUrl = Site, TermsPath = file });
            var list = Rows();
            // One group a store; the rows in the farm's order.
            Assert.Equal(new[] { "Managed Metadata Service", "Second Store" }, list.Groups.Cast<ListViewGroup>().Select(g => g.Header));
            list.Items[2].Selected = true;
            RunsInTheSecondStore(driver, file);
            // With XML that does not read, a click reports the error and changes nothing.
            string error = null;
            driver.OnError += e => error = e.Message;
            driver.XmlControl.SetInstructionContent("<ImportTaxonomyInstruction");
            list.Items[1].Selected = true;
            Assert.NotNull(error);
            Assert.Equal("<ImportTaxonomyInstruction", driver.XmlResult);
        }

        [Fact]
        public void TermImporterReportsATaxonomyThatDoesNotLoad()
        {
            // No root site collection, through which the term stores are reached.
            File.WriteAllText(fixture.Farm, "<Farm><WebApplication Name=\"SharePoint - 80\" Url=\"http://localhost/\"><Site Url=\"/sites/demo\"><Web Title=\"Demo\" /></Site></WebApplication></Farm>");
            string error = null;
            var driver = Show("SPTermImporterGUI", new ImportTaxonomyInstruction { SiteUrl = Site, TermsPath = file });
            driver.OnError += e => error = e.Message;
            for (int i = 0; i < 200 && error == null; i++)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }
            Assert.StartsWith("FileNotFoundException", error);
        }

        [Fact]
        public void TermImporterGivenAnExportPutsTheSelectedRowIntoTheExportXml()
        {
            var driver = Show("SPTermImporterGUI", new TermSetToCsvInstruction());
            Rows().Items[2].Selected = true;
            var instruction = InstructionCoordinator.FromString<TermSetToCsvInstruction>(driver.XmlResult);
            Assert.Equal(new object[] { Store2, Pays2, "Geo" }, new object[] { instruction.TermStoreId, instruction.TermSetId, instruction.GroupName });
        }

        [Fact]
        public void TaxonomyImporterPutsThePickedTermSetAndFileIntoTheXml()
        {
            var driver = Show("TaxonomyImporterGUI", new ImportTaxonomyInstruction());
            Controls(form).OfType<TextBox>().Single(t => t.Name == "tbSiteUrl").Text = Site;
            Controls(form).OfType<Button>().Single(b => b.Name == "LoadTermGroups").PerformClick();
            var sets = Controls(form).OfType<ComboBox>().Single();
            Assert.Equal(new[] { "Managed Metadata Service : Corporate : Departments", "Managed Metadata Service : Corporate : Pays", "Second Store : Geo : Pays" },
                sets.Items.Cast<object>().Select(i => i.ToString()));
            sets.SelectedIndex = 2;
            // What the Browse button's dialog keeps.
            ((Installer.TaxonomyConverter.Controls.TaxonomyImporterGUI)driver.Gui).csvFilePath = file;
            Controls(form).OfType<Button>().Single(b => b.Name == "btnSaveInstruction").PerformClick();
            RunsInTheSecondStore(driver, file);
        }
    }
}
