using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using solreDor.Instructions.SPServer.TaxonomyNS;
using solreDor.Instructions;
using Microsoft.SharePoint.Taxonomy;
using solreDor.Instructions.DTO;
using solreDor.Instructions.GUI;
using solreDor.Instructions.UI;

namespace solreDor.Instructions.SPServer.Taxonomy.Controls
{
    [GUIAttrib(new Type[] { typeof(ImportTaxonomyInstruction), typeof(TermSetToCsvInstruction) })]
    public class SPTermImporterGUI : UserControl, IInstructionGUI
    {
        public SPTermImporterGUI()
        {
            InitializeComponent();

            // Loading the farm's taxonomy can be slow, so it runs off the UI thread and starts
            // from the Load event.
            _nonUIThread = new BackgroundWorker();
            _nonUIThread.WorkerReportsProgress = true;
            _nonUIThread.WorkerSupportsCancellation = true;
            // Both handlers share a name; the overload is chosen by the event's argument type.
            _nonUIThread.DoWork += InitListView;
            _nonUIThread.RunWorkerCompleted += InitListView;

        }

        // Runs on the UI thread after DoWork; a failed load is reported (its result, which would
        // throw, is not read) and a null result (nothing loaded) leaves the list untouched.
        void InitListView(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                if (this._drv != null) InstructionError.GetInstructionError(this._drv, e.Error);
                return;
            }
            if (e.Result == null)
                return;

            if (e.Result is List<SPTermSetItem>)
            {
                List<SPTermSetItem> tsList = e.Result as List<SPTermSetItem>;

                var selected = new List<Guid>();

                foreach (var item in tsList)
                {
                    // ensure the correct grouping is applied, per term store.
                    var tStoreText = item.TermStore.Id.ToString();
                    var lvg = lstSites.Groups.OfType<ListViewGroup>().FirstOrDefault(l => l.Name == tStoreText);

                    if (lvg == null)
                    {
                        // The store id is the group key and the store name is shown as its
                        // heading.
                        lvg = new ListViewGroup(tStoreText, item.TermStore.Name);
                        lvg.Header = item.TermStore.Name;
                        lstSites.Groups.Add(lvg);
                    }

                    // selected is never added to, so this check never skips an item; duplicate
                    // term set ids would each get a row.
                    if (!selected.Contains(item.TermSet.Id))
                    {
                        // Create item, containing the name of the term set's group
                        var lvi = new ListViewItem(item.TermSet.Group.Name);

                        // set the sub/child values accordingly. see http://msdn.microsoft.com/en-us/library/system.windows.forms.listview.listviewsubitemcollection.add.aspx [complete example]

                        // Create the sub text for the Term Set
                        lvi.SubItems.Add(item.TermSet.Name);

                        // Create the sub text for the term set id
                        lvi.SubItems.Add(item.TermSet.Id.ToString());

                        // set the listview item tag to the item
                        lvi.Tag = item;

                        // The row must be in both the group and the ListView's own Items, or it is
                        // not displayed.
                        lvg.Items.Add(lvi);

                        // Add the item to the list on the appropriate group.
                        lstSites.Items.Add(lvi);
                    }

                }
            }

        }

        // Runs on the worker thread, so it must not touch lstSites; the list travels to the UI
        // through e.Result.
        void InitListView(object sender, DoWorkEventArgs e)
        {
            e.Result = GetTaxonomyTree();

        }


        // Flattens one store into one entry per term set, e.g. two groups with three and two term
        // sets give five entries.
        private List<SPTermSetItem> GetTaxonomyTree(TermStore store)
        {
            // get all groups in the provided store
            var grps = store.Groups.ToList();
            var tsList = new List<SPTermSetItem>();
            grps.ForEach(grp =>
                         // get all the term sets in each group
                         grp.TermSets.ToList().ForEach(tSet =>
                                                         // iterate over them and add them to the list
                                                         tsList.Add(new SPTermSetItem { Group = grp, Name = tSet.Name, TermSet = tSet, TermStore = store })
                                                     )
                );

            return tsList;
        }

        private List<SPTermSetItem> GetTaxonomyTree()
        {
            var termList = new List<SPTermSetItem>();
            var helper = new TermStoreHelper();
            // Entries from every store are appended in the order the helper visits the stores.
            helper.ExecuteForAllTS(store => termList.AddRange(GetTaxonomyTree(store)));
            return termList;
        }

        /// <summary>
        /// A request to update the instruction has been received from the specific control
        /// </summary>
        public event InstructionGUIUpdate OnInstructionUpdated;

        public AbstractInstruction GetInstruction()
        {
            if (this._drv != null)
            {
                try
                {
                    string accinstr = this._drv.XmlResult;
                    Type instructionType = this.TypeOfInstruction();

                    // Copy of Terms
                    if (instructionType == typeof(TermSetToCsvInstruction))
                    {
                        var instr = new TermSetToCsvInstruction();
                        if (lstSites.SelectedItems.Count > 0)
                        {
                            var lvItem = lstSites.SelectedItems[0];
                            // A row whose Tag is not an SPTermSetItem makes item null and the next
                            // line throws; the catch below then reports it and returns null.
                            SPTermSetItem item = lvItem.Tag as SPTermSetItem;

                            instr.TermSetId = item.TermSet.Id;
                            instr.TermStoreId = item.TermStore.Id;
                            instr.GroupName = item.Group.Name;
                        }
                        return instr;
                    }
                    
                    // Only reached when the instruction type is not TermSetToCsvInstruction.
                    var accinstruction = (ImportTaxonomyInstruction)InstructionCoordinator.Desearilize(typeof(ImportTaxonomyInstruction), this._drv.XmlResult);
                    
                       
                    // With no row selected the instruction keeps whatever ids came from the
                    // driver's XML.
                    if (lstSites.SelectedItems.Count > 0)
                    {
                        // set to the selected item
                        var lvItem = lstSites.SelectedItems[0];
                        SPTermSetItem item = lvItem.Tag as SPTermSetItem;
                        accinstruction.TermSetId = item.TermSet.Id;
                        accinstruction.TermStoreId = item.TermStore.Id;
                    }
                    return accinstruction;
                }
                catch (Exception ex)
                {
                    // Errors are handed to the driver's error reporting and the caller receives
                    // null instead of an exception.
                    InstructionError.GetInstructionError(this._drv, ex);
                    return null;
                }
            }

            return null;
        }

        public void InstructionPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        public void SetInstruction(AbstractInstruction instr)
        {
            _instructionType = instr.GetType();
        }
        private Type _instructionType = typeof(ImportTaxonomyInstruction);
        private InstructionControlDriver _drv;
        public void SetInstructionControl(object ctrl)
        {
            var ctrldrv = ctrl as InstructionControlDriver;
            if (ctrldrv != null)
            {
                this._drv = ctrldrv;
            }
        }

        // The type of the instruction the control was given (one of those the attribute lists).
        public Type TypeOfInstruction()
        {
            return _instructionType;
        }
        private void btnSelectAll_Click(object sender, EventArgs e)
        {
            if (OnInstructionUpdated != null)
            {
                // GetInstruction returns null when no driver is set or building failed (the
                // error already reported); there is then nothing to update.
                AbstractInstruction instruction = this.GetInstruction();
                if (instruction == null) return;
                string strxml = instruction.Serialize();
                OnInstructionUpdated(this, strxml);
            }
        }

        private BackgroundWorker _nonUIThread;

        private void lstSites_ItemSelectionChanged(object sender, ListViewItemSelectionChangedEventArgs e)
        {
            // Empty list means nothing to report yet, so no update is raised while loading.
            if (lstSites.Items.Count == 0) return;
            if (OnInstructionUpdated != null)
            {
                var instr = GetInstruction();
                if (instr == null) return;
                string strxml = instr.Serialize();
                OnInstructionUpdated(this, strxml);
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.lstSites = new System.Windows.Forms.ListView();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader5 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader6 = new System.Windows.Forms.ColumnHeader();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.lstSites);
            this.groupBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox1.Location = new System.Drawing.Point(20, 24);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(28);
            this.groupBox1.Size = new System.Drawing.Size(920, 480);
            this.groupBox1.TabIndex = 30;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Select Term Set to export";
            // 
            // lstSites
            // 
            this.lstSites.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader4,
            this.columnHeader5,
            this.columnHeader6});
            this.lstSites.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstSites.FullRowSelect = true;
            this.lstSites.Location = new System.Drawing.Point(28, 53);
            this.lstSites.Margin = new System.Windows.Forms.Padding(44);
            this.lstSites.MultiSelect = false;
            this.lstSites.Name = "lstSites";
            this.lstSites.Size = new System.Drawing.Size(864, 399);
            this.lstSites.TabIndex = 29;
            this.lstSites.UseCompatibleStateImageBehavior = false;
            this.lstSites.View = System.Windows.Forms.View.Details;
            this.lstSites.ItemSelectionChanged += new System.Windows.Forms.ListViewItemSelectionChangedEventHandler(this.lstSites_ItemSelectionChanged);
            // 
            // columnHeader4
            // 
            this.columnHeader4.Text = "Term Store";
            // 
            // columnHeader5
            // 
            this.columnHeader5.Text = "Term Set";
            // 
            // columnHeader6
            // 
            this.columnHeader6.Text = "Description";
            // 
            // SPTermImporterGUI
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 14F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox1);
            this.Name = "SPTermImporterGUI";
            this.Size = new System.Drawing.Size(960, 528);
            this.Load += new System.EventHandler(this.SPTermImporterGUI_Load);
            this.groupBox1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion

        private GroupBox groupBox1;
        private ListView lstSites;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private ColumnHeader columnHeader6;
        private System.ComponentModel.IContainer components;

        void SPTermImporterGUI_Load(object sender, EventArgs e)
        {
            // Throws if the worker is still busy, so Load must not fire twice while a load is
            // running.
            _nonUIThread.RunWorkerAsync();

        }

    }
}
