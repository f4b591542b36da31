/*
 * Moves or copies documents between two document libraries on one web and rebuilds the destination
 * library. Run resolves both URLs to lists through their folders, sends the destination's files
 * into the source folder, deletes the destination list and recreates it as an empty document
 * library with the old title and description, and then sends every file of the source list into
 * the new library's root folder. MoveOrCopyListItems builds each target URL from the folder URL
 * and the decoded file name and overwrites any file already there.
 */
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
            instruction.Tags = "Metadata,Scale,Users,Content Availability,Content Quality,Title,SortTitle".Split(new char[] { ',' });
            instruction.DestListUrl = "http://SP/s/Assets";
            instruction.SourceListUrl = "/Asset Radiance Reports/Draft";
            return new List<AbstractInstruction> { instruction };
        }

        private string GetFileName(SPListItem item)
        {
            // Takes the text after the last '/' of the encoded absolute URL, decoded: the file
            // name, e.g. ".../Draft/a%20b.docx" gives "a b.docx".
            string encodedUrl = item[SPBuiltInFieldId.EncodedAbsUrl].ToSPString();
            int index = encodedUrl.LastIndexOf('/');
            return Uri.UnescapeDataString(encodedUrl.Substring(index + 1));
        }

        private void MoveOrCopyListItems(SPList spList, string target)
        {
            // Every item must carry a file, as document library items do; an Action other than
            // Move or Copy leaves all items where they are.
            foreach (SPListItem item in spList.Items)
            {
                string newUrl = target + "/" + GetFileName(item);
                if (this.Action == ItemAction.Move)
                {
                    item.File.MoveTo(newUrl, true);
                }
                else if (this.Action == ItemAction.Copy)
                {
                    item.File.CopyTo(newUrl, true);
                }
            }
        }

        public override void Run()
        {
            string target = string.Empty;
            // DestListUrl both opens the site and names the destination folder, while
            // SourceListUrl is resolved against that web, e.g. a server-relative path such as
            // "/Asset Radiance Reports/Draft".
            using (SPSite site = new SPSite(this.DestListUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPFolder folder = web.GetFolder(this.SourceListUrl);
                    target = folder.ServerRelativeUrl;
                    SPList sourceList = web.Lists[folder.ParentListId];
                    SPFolder destFolder = web.GetFolder(this.DestListUrl);
                    SPList destList = web.Lists[destFolder.ParentListId];
                    // Files leave the destination list before it is deleted, since deleting the
                    // list removes everything still in it; with Copy the originals stay behind and
                    // are deleted with the list.
                    this.MoveOrCopyListItems(destList, target);
                    string title = destList.Title;
                    string description = destList.Description;
                    destList.Delete();
                    Guid listId = web.Lists.Add(title, description, SPListTemplateType.DocumentLibrary);
                    SPList newList = web.Lists[listId];
                    this.MoveOrCopyListItems(sourceList, newList.RootFolder.ServerRelativeUrl);
                }
            }
        }
    }
}
