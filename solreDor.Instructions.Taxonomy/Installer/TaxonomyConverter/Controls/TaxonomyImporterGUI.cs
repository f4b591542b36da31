/*
 * Builds an ImportTaxonomyInstruction from user input. The user enters a site address, loads the
 * term sets of every term store on that site into the drop-down, picks a file and may pick a term
 * set. Saving builds the instruction, serializes it and hands the text to the
 * XmlInstructionControl given through SetInstructionControl, so that call must come before a save.
 */
namespace Installer.TaxonomyConverter.Controls
{
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows.Forms;
    using global::Microsoft.SharePoint;

    using solreDor.Instructions;
    using solreDor.Instructions.DTO;
    using solreDor.Instructions.SPServer.TaxonomyNS;
    using solreDor.Instructions.UI;

    [GUIAttrib(typeof(ImportTaxonomyInstruction))]
    public partial class TaxonomyImporterGUI : UserControl, IInstructionGUI
    {
        #region Properties

        /// <summary>
        /// Stays empty until a file is chosen; a cancelled dialog keeps the previous path.
        /// </summary>
        public string csvFilePath = string.Empty;
        public XmlInstructionControl InstructionControl;
        public event InstructionGUIUpdate OnInstructionUpdated;

        #endregion Properties

        #region Public methods

        public TaxonomyImporterGUI()
        {
            this.InitializeComponent();
        }

        public void InstructionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        public void SetInstruction(AbstractInstruction instr)
        {
        }

        /// <summary>
        /// Only an XmlInstructionControl is taken; any other object, or null, leaves the current
        /// control unchanged.
        /// </summary>
        public void SetInstructionControl(object ctrl)
        {
            var xmlControl = ctrl as XmlInstructionControl;
            if (xmlControl != null)
            {
                // xmlControl is statically typed as XmlInstructionControl, so this calls the typed
                // overload rather than this method again.
                this.SetInstructionControl(xmlControl);
            }
        }

        public Type TypeOfInstruction()
        {
            return typeof(ImportTaxonomyInstruction);
        }

        #endregion Public methods

        private void LoadTermGroups(Microsoft.SharePoint.Taxonomy.TermStore store)
        {
            // Each store's groups are walked in turn and every term set of every group is
            // appended (with its group and store), so the list holds term sets, not groups, from all stores.
            store.Groups.ToList().ForEach((group)=>
                {
                    // Each item keeps its group, term set and store, so GetInstruction can read
                    // the ids from the selection without asking the server again.
                    this.clbTermGroups.Items.AddRange(group.TermSets.Select(set => new SPTermSetItem { Group = group, Name = set.Name, TermSet = set, TermStore = store }).ToArray());
                });
        }

        private void LoadTermGroupsClick(object sender, EventArgs e)
        {
            using (var site = new SPSite(this.tbSiteUrl.Text.Trim()))
            {
                var session = new Microsoft.SharePoint.Taxonomy.TaxonomySession(site);
                // The list is cleared only once the site has opened, so an address that fails to
                // open leaves the old list in place.
                this.clbTermGroups.Items.Clear();

                session.TermStores.ToList().ForEach(this.LoadTermGroups);
            }
        }

        public void SetInstructionControl(XmlInstructionControl ctrl)
        {
            this.InstructionControl = ctrl;
        }

        private void btnSaveInstruction_Click(object sender, EventArgs e)
        {
            var instruction = this.GetInstruction();
            var instructionContent = instruction.Serialize();
            // Throws if SetInstructionControl was never given an XmlInstructionControl.
            this.InstructionControl.SetInstructionContent(instructionContent);
        }

        private void BtnBrowseClick(object sender, EventArgs e)
        {
            var diag = new OpenFileDialog();
            var result = diag.ShowDialog();

            if (result == DialogResult.OK)
            {
                this.csvFilePath = diag.FileName;
            }
        }

        public AbstractInstruction GetInstruction()
        {
            var instr = new ImportTaxonomyInstruction();
            // The text box is read again here, so it may differ from the address the term sets
            // were loaded from.
            instr.SiteUrl = this.tbSiteUrl.Text.Trim();

            instr.TermsPath = this.csvFilePath;

            // Only an SPTermSetItem selection sets the ids; with no selection the instruction
            // carries only the site address and the file.
            var termSetItem = this.clbTermGroups.SelectedItem as SPTermSetItem;

            if (termSetItem != null)
            {
                // Both ids come from the objects stored on the item when the list was loaded.
                instr.TermSetId = termSetItem.TermSet.Id;
                instr.TermStoreId = termSetItem.TermStore.Id;
            }

            return instr;
        }

        
    }
}
