using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using solreDor.Instructions;
using solreDor.Instructions.DTO;
using solreDor.Instructions.SPServer.Taxonomy;
using solreDor.Instructions.SPServer.TaxonomyNS;
using solreDor.SP.EventHandlers;
using Xunit;

namespace solreDor.Tests
{
    /// <summary>
    /// The event receivers instruction of solreDor.SP.EventHandlers and the taxonomy instructions of solreDor.Instructions.Taxonomy sent to the
    /// server, against the stand-in's farm in the server's farm file.
    /// </summary>
    [Collection("server")]
    public class TaxonomyTests
    {
        private static readonly string Farm = Path.Combine(ServerProcess.Folder, ServerProcess.FarmFile);
        private const string Site = "http://localhost";
        private static readonly Guid Store = new Guid("8d4a5bde-7a8b-4f42-9d2c-0a6f3c1e2b10");
        private static readonly Guid Departments = new Guid("11111111-2222-3333-4444-555555555555");

        /// <summary>
        /// A farm of one site holding the list, and a term store holding the group (both given as XML).
        /// </summary>
        private static void WriteFarm(string list, string group)
        {
            File.WriteAllText(Farm, "<Farm><WebApplication Name=\"SharePoint - 80\" Url=\"http://localhost/\"><Site Url=\"/\"><Web Title=\"Demo\">"
                + "<List Title=\"Tasks\" Template=\"Tasks\" Url=\"Lists/Tasks\">" + list + "</List></Web></Site></WebApplication>"
                + "<TermStore Name=\"Managed Metadata Service\" Id=\"" + Store + "\">" + group + "</TermStore></Farm>");
        }

        private static string Run(AbstractInstruction instruction)
        {
            var client = ServerFixture.Client();
            string id = ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(instruction));
            Assert.DoesNotContain(client.GetLogs(id), l => l.Categories.Contains("Exception"));
            return id;
        }

        /// <summary>The terms of the set, as "parent/name" at every depth.</summary>
        private static string[] Terms(string set)
        {
            var termSet = XDocument.Load(Farm).Descendants("TermSet").Single(s => (string)s.Attribute("Name") == set);
            return termSet.Descendants("Term").Select(t => (string)t.Parent.Attribute("Name") + "/" + (string)t.Attribute("Name")).ToArray();
        }

        private static SPTerm Term(string name, params SPTerm[] terms)
        {
            return new SPTerm { Name = name, Terms = terms.ToList() };
        }

        [Fact]
        public void EventReceiversAreAddedAndDeletedByIdNameAndType()
        {
            var byId = Guid.NewGuid();
            const string cls = "solreDor.SP.EventHandlers.SPReceiverSample", asm = "solreDor.SP.EventHandlers";
            WriteFarm("<EventReceiver Id=\"" + byId + "\" Name=\"A\" Type=\"ItemAdded\" Assembly=\"X\" Class=\"X.A\" />"
                + "<EventReceiver Name=\"B\" Type=\"ItemUpdated\" Assembly=\"" + asm + "\" Class=\"" + cls + "\" />"
                + "<EventReceiver Name=\"C\" Type=\"ItemDeleting\" Assembly=\"X\" Class=\"X.C\" />"
                + "<EventReceiver Name=\"D\" Type=\"ItemUpdating\" Assembly=\"Y\" Class=\"Y.D\" />"
                + "<EventReceiver Name=\"E\" Type=\"ItemUpdating\" Assembly=\"" + asm + "\" Class=\"" + cls + "\" />", "");
            var instruction = new EventReceiversInstruction();
            instruction.ObjectUrls.Add(Site + "/Lists/Tasks");
            instruction.Receivers.Add(new SPEventReceiverDefinitionRecord { Name = "Sample", Type = "ItemAdding", Class = cls + ", " + asm, SequenceNumber = 20000 });
            instruction.Receivers.Add(new SPEventReceiverDefinitionRecord { Action = EventAction.Delete, Id = byId, Type = "ItemAdded" });
            instruction.Receivers.Add(new SPEventReceiverDefinitionRecord { Action = EventAction.Delete, Name = "B", Type = "ItemUpdated", Class = cls, Assembly = asm });
            instruction.Receivers.Add(new SPEventReceiverDefinitionRecord { Action = EventAction.Delete, Type = "ItemDeleting" });
            // Without a name, by type, class and assembly: the other component's receiver of that type stays.
            instruction.Receivers.Add(new SPEventReceiverDefinitionRecord { Action = EventAction.Delete, Type = "ItemUpdating", Class = cls + ", " + asm });
            Run(instruction);

            var receivers = XDocument.Load(Farm).Descendants("EventReceiver").ToList();
            Assert.Equal(new[] { "D", "Sample" }, receivers.Select(r => (string)r.Attribute("Name")).OrderBy(n => n));
            var receiver = receivers.Single(r => (string)r.Attribute("Name") == "Sample");
            Assert.Equal(new[] { "Sample", "ItemAdding", "20000", asm, cls }, new[] { "Name", "Type", "SequenceNumber", "Assembly", "Class" }.Select(a => (string)receiver.Attribute(a)));
        }

        [Fact]
        public void ImportTaxonomyImportsTheTermsOfTheFileIntoTheTermSet()
        {
            WriteFarm("", "<Group Name=\"Geo\"><TermSet Name=\"Pays\" Id=\"" + Departments + "\"><Term Name=\"France\" /></TermSet></Group>");
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // The set's node an SPTermSet: the serializer must know of it.
            var set = new SPTermSet { Name = "Pays", Terms = { Term("France", Term("Paris")), Term("Italie", Term("Rome")) } };
            var terms = new List<SPTerm> { Term("Geo", set) };
            File.WriteAllText(file, InstructionCoordinator.Serialize(terms));
            string id = Run(new ImportTaxonomyInstruction { SiteUrl = Site, TermStoreId = Store, TermSetId = Departments, TermsPath = file });

            Assert.Equal(new[] { "Pays/France", "France/Paris", "Pays/Italie", "Italie/Rome" }, Terms("Pays"));
            Assert.Equal(new[] { "France", "Paris", "Italie", "Rome" }, ServerFixture.Client().GetResultTable(id).Rows.Cast<DataRow>().Select(r => (string)r["Label"]));

            // The file's top term may be the set itself, found by its name whatever its label.
            var countries = Term("Pays", Term("Espagne"));
            countries.Label = "Countries";
            File.WriteAllText(file, InstructionCoordinator.Serialize(new List<SPTerm> { countries }));
            Run(new ImportTaxonomyInstruction { SiteUrl = Site, TermStoreId = Store, TermSetId = Departments, TermsPath = file });
            Assert.Equal(new[] { "Pays/France", "France/Paris", "Pays/Italie", "Italie/Rome", "Pays/Espagne" }, Terms("Pays"));
        }

        [Fact]
        public void ImportTermGroupMakesTheGroupAndItsTermSetsWithTheirTerms()
        {
            WriteFarm("", "");
            var set = new SPTermSet { Name = "Pays", CreateTermSetIfNotExists = true };
            set.Terms.Add(Term("France", Term("Paris")));
            var group = new SPTermGroup { Name = "Geo" };
            group.TermSets.Add(set);
            group.TermSets.Add(new SPTermSet { Name = "Absent" });
            Run(new ImportTermGroupInstruction { SiteUrl = Site, TermStoreId = Store, Groups = new List<SPTermGroup> { group } });

            Assert.Equal("Geo", (string)XDocument.Load(Farm).Descendants("Group").Single().Attribute("Name"));
            Assert.Equal(new[] { "Pays/France", "France/Paris" }, Terms("Pays"));
            Assert.Single(XDocument.Load(Farm).Descendants("TermSet"));
        }

        [Fact]
        public void TaxonomyInstructionTurnsChoiceValuesIntoTermsOfANewField()
        {
            WriteFarm("<Field Name=\"Department\" DisplayName=\"Department\" Type=\"Choice\" />"
                + "<Item ID=\"1\"><Value Name=\"Department\">Sales</Value></Item><Item ID=\"2\"><Value Name=\"Department\">Marketing</Value></Item>",
                "<Group Name=\"Corporate\"><TermSet Name=\"Departments\" Id=\"" + Departments + "\"><Term Name=\"Sales\" /></TermSet></Group>");
            // Run's reading of the logs takes them: they are read here.
            var client = ServerFixture.Client();
            var instruction = new TaxonomyInstruction
            {
                ListUrls = new List<string> { Site + "/Lists/Tasks" }, FieldId = "Department", CreateField = true, TaxonomyFieldName = "DepartmentTerm", AllowMultipleValues = true,
                TermStoreId = Store, TermSetId = Departments, Map = new List<TransformationRecord> { new TransformationRecord { Enabled = true, NewValue = "Finance" } }
            };
            var logs = client.GetLogs(ServerFixture.RunAndWait(client, InstructionCoordinator.Serialize(instruction)));

            var farm = XDocument.Load(Farm);
            var terms = farm.Descendants("Term").ToDictionary(t => (string)t.Attribute("Name"), t => (string)t.Attribute("Id"));
            Assert.Equal(new[] { "Sales", "Finance", "Marketing" }, terms.Keys);
            var field = farm.Descendants("Field").Single(f => (string)f.Attribute("DisplayName") == "DepartmentTerm");
            Assert.Equal(new[] { "TaxonomyFieldTypeMulti", Store.ToString(), Departments.ToString() }, new[] { "Type", "SspId", "TermSetId" }.Select(a => (string)field.Attribute(a)));
            var values = farm.Descendants("Item").Select(i => i.Elements("Value").Single(v => (string)v.Attribute("Name") == (string)field.Attribute("Name")).Value);
            Assert.Equal(new[] { "1;#Sales|" + terms["Sales"], "2;#Marketing|" + terms["Marketing"] }, values);
            Assert.DoesNotContain(logs, l => l.Categories.Contains("Exception"));
            Assert.Contains(logs, l => l.Message == "Term created: 'Finance'");
            Assert.Contains(logs, l => l.Message.StartsWith("SetValue('-1;#Sales|"));

            // Run again on the field after the first item's choice changed: the field keeps the
            // term it held and takes the new one.
            farm.Descendants("Item").First().Elements("Value").Single(v => (string)v.Attribute("Name") == "Department").Value = "Finance";
            farm.Save(Farm);
            instruction.CreateField = false;
            instruction.Map.Clear();
            Run(instruction);
            Assert.Equal("1;#Sales|" + terms["Sales"] + ";#3;#Finance|" + terms["Finance"], XDocument.Load(Farm).Descendants("Item").First().Elements("Value")
                .Single(v => (string)v.Attribute("Name") == (string)field.Attribute("Name")).Value);
        }

        [Fact]
        public void TermSetToCsvWritesEachTermSetOfTheGroupAsTextAndAsXml()
        {
            WriteFarm("", "<Group Name=\"Geo\"><TermSet Name=\"Pays\" Description=\"Countries\"><Term Name=\"France\"><Term Name=\"Paris\"><Term Name=\"Louvre\" /></Term></Term></TermSet>"
                + "<TermSet Name=\"Mers\"><Term Name=\"Baltique\" /></TermSet></Group>");
            var text = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var xml = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Run(new TermSetToCsvInstruction { TermStoreId = Store, GroupName = "Geo", ResultsDirectory = text, ExportType = TermSetExportType.Csv });
            Run(new TermSetToCsvInstruction { TermStoreId = Store, GroupName = "Geo", ResultsDirectory = xml });

            Assert.Equal(new[] { "SET|SETDESC|TERM|TERMDESC|PARENT", "Pays|Countries|France||", "Pays|Countries|Paris||France", "Pays|Countries|Louvre||Paris" },
                File.ReadAllLines(Path.Combine(text, "Pays.txt")));
            Assert.Equal(new[] { "SET|SETDESC|TERM|TERMDESC|PARENT", "Mers||Baltique||" }, File.ReadAllLines(Path.Combine(text, "Mers.txt")));
            var pays = InstructionCoordinator.FromFile<List<SPTerm>>(Path.Combine(xml, "Pays.xml")).Single();
            Assert.Equal(new[] { "Pays", "France", "Paris", "Louvre" }, new[] { pays }.Concat(pays.GetAllTerms()).Select(t => t.Name));
            Assert.Equal("Baltique", InstructionCoordinator.FromFile<List<SPTerm>>(Path.Combine(xml, "Mers.xml")).Single().Terms.Single().Name);

            // Without a results directory the files go to the server's current folder.
            Run(new TermSetToCsvInstruction { TermStoreId = Store, GroupName = "Geo", ExportType = TermSetExportType.Csv });
            var here = Path.Combine(ServerProcess.Folder, "Mers.txt");
            Assert.Equal(new[] { "SET|SETDESC|TERM|TERMDESC|PARENT", "Mers||Baltique||" }, File.ReadAllLines(here));
            File.Delete(here);
            File.Delete(Path.Combine(ServerProcess.Folder, "Pays.txt"));
        }
    }
}
