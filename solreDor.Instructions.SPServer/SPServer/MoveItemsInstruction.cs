namespace solreDor.Instructions.SPServer
{
    using Microsoft.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using solreDor.Instructions;
    using solreDor.Instructions.SPServer;

    public class MoveItemsInstruction : AbstractInstruction
    {
        public EnumProp<ItemAction> Action = new EnumProp<ItemAction>(ItemAction.Move);

        public string DestListUrl { get; set; }

        public string SourceListUrl { get; set; }

        public override List<AbstractInstruction> GetSamples()
        {
            MoveItemsInstruction instruction = new MoveItemsInstruction();
            instruction.InstanceId = "movetask";
            MoveItemsInstruction item = instruction;
            item.Tags = "Metadata,Scale,Users,Content Availability,Content Quality,Title,SortTitle".Split(new char[] { ',' });
            item.DestListUrl = "http://SP/s/Assets";
            item.SourceListUrl = "/Asset Radiance Reports/Draft";
            return new List<AbstractInstruction> { item }.ToList<AbstractInstruction>();
        }

        private string GetFolderPath(SPListItem item)
        {
            // Takes the text after the last '/' of the encoded absolute URL, decoded: the file
            // name, e.g. ".../Draft/a%20b.docx" gives "a b.docx".
            string spString = item[SPBuiltInFieldId.EncodedAbsUrl].ToSPString();
            int index = spString.LastIndexOf('/');
            string fwValue = Uri.UnescapeDataString(spString.Substring(index + 1));
            return fwValue;
        }

        private void MoveOrCopyListItems(SPList spList, string target)
        {
            foreach (SPListItem item in spList.Items)
            {
                string str3 = target + "/" + GetFolderPath(item);
                if (this.Action == ItemAction.Move)
                {
                    // Overwrite is true, so a file of the same name at the target is replaced.
                    item.File.MoveTo(str3, true);
                }
                else if (this.Action == ItemAction.Copy)
                {
                    item.File.CopyTo(str3, true);
                }
            }
        }

        public override void Run()
        {
            // Source and destination must be in the web that DestListUrl opens.
            string target = string.Empty;
            using (SPSite arg = new SPSite(this.DestListUrl))
            {
                using (SPWeb argWeb = arg.OpenWeb())
                {
                    SPFolder folder = argWeb.GetFolder(this.SourceListUrl);
                    target = folder.ServerRelativeUrl;
                    SPList list = argWeb.Lists[folder.ParentListId];
                    SPFolder folder2 = argWeb.GetFolder(this.DestListUrl);
                    SPList list2 = argWeb.Lists[folder2.ParentListId];
                    // Files are moved or copied out of the destination library into the source
                    // folder before that library is deleted, or they would be lost with it.
                    this.MoveOrCopyListItems(list2, target);
                    string title = list2.Title;
                    string description = list2.Description;
                    list2.Delete();
                    // The library is recreated as a plain document library with the old title and
                    // description; its other settings and fields are not carried over.
                    Guid listId = argWeb.Lists.Add(title, description, SPListTemplateType.DocumentLibrary);
                    SPList list3 = argWeb.Lists[listId];
                    // Everything now in the source list, including files just brought back, goes
                    // into the new library.
                    this.MoveOrCopyListItems(list, list3.RootFolder.ServerRelativeUrl);
                }
            }
        }
    }
}
