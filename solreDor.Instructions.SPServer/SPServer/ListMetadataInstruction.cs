/*
 * Exports, rewrites and deletes SharePoint list items for each list in ListUrls, choosing the work
 * from Action. Export and Discovery turn the selected items into XML rows kept in Items, add every
 * exported column to FieldMap, and register a copy of this instruction set to Update so the rows
 * can be written back later. Import and Update parse Items back into rows, fill the placeholders
 * of SelectionQuery from each row, and write the mapped attributes onto every item that query
 * returns. DeleteItems and RecycleItems remove the items SelectionQuery selects, and DeleteList
 * removes the whole list.
 */
namespace solreDor.Instructions.SPServer
{
    using Installer.ListMetadata.BO;
    using Microsoft.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using solreDor.Instructions;
    using solreDor.Instructions.DTO;
    using solreDor.Instructions.SPServer.BO;

    public class ListMetadataInstruction : AbstractInstruction
    {
        /// <summary>
        /// Consulted only when Action is Update: SystemUpdate saves through SystemUpdate(false),
        /// any other value through UpdateOverwriteVersion; Import always uses a plain Update.
        /// </summary>
        public EnumProp<UpdateMethodEnum> UpdateMethod = new EnumProp<UpdateMethodEnum>(UpdateMethodEnum.SystemUpdate);
        /// <summary>
        /// Each URL must point into a list: Run opens it as a site, resolves it to a folder and
        /// works on that folder's parent list.
        /// </summary>
        public List<string> ListUrls = new List<string>();
        public EnumProp<ListMetadataAction> Action = new EnumProp<ListMetadataAction>(ListMetadataAction.Export);
        /// <summary>
        /// SourceField is an attribute name in an item row and TargetField the internal name of the
        /// list field it is written to; Export adds an identity entry for each column name not
        /// already present.
        /// </summary>
        public List<FieldMapRec> FieldMap = new List<FieldMapRec>();
        /// <summary>
        /// Each TargetField names a "{TargetField}" placeholder in SelectionQuery, filled from the
        /// row attribute SourceField; the default Title to Title entry fills the "{Title}"
        /// placeholder of the query Export gives its clone.
        /// </summary>
        public List<FieldMapRec> SelectionFields = new List<FieldMapRec>();

        /// <summary>
        /// Serialised only through SelectionQueryWrap as a CDATA section, so the CAML markup is
        /// kept as text; when empty, Export reads every item of the list.
        /// </summary>
        [XmlIgnore]
        public string SelectionQuery = string.Empty;

        public ListMetadataInstruction()
        {
            this.SelectionFields.Add(new FieldMapRec("Title", "Title"));
        }

        public override List<AbstractInstruction> GetSamples()
        {
            ListMetadataInstruction instruction = new ListMetadataInstruction {
                InstanceId = "OverwriteAllPersons",
                Tags = "Metadata,Scale,Users,Content Availability,Content Quality,Title,SortTitle".Split(new char[] { ',' })
            };
            instruction.ListUrls.Add("http://SP/s/Assets");
            return new List<AbstractInstruction> { instruction };
        }

        /// <summary>
        /// Items holds row XML, so it is written as CDATA instead of escaped text; the getter
        /// creates a throwaway XmlDocument only to build the section.
        /// </summary>
        [XmlElement("Items")]
        public System.Xml.XmlCDataSection ItemsWrap
        {
            get
            {
                return new System.Xml.XmlDocument().CreateCDataSection(this.Items);
            }
            set
            {
                this.Items = value.Value;
            }
        }

        [XmlIgnore]
        public string Items { get; set; }

        [XmlElement("SelectionQuery")]
        public System.Xml.XmlCDataSection SelectionQueryWrap
        {
            get
            {
                return new System.Xml.XmlDocument().CreateCDataSection(this.SelectionQuery);
            }
            set
            {
                this.SelectionQuery = value.Value;
            }
        }

        /// <summary>
        /// An ID of 0 means the item is not yet saved, so it is saved first to get an ID; the item
        /// is then loaded again by that ID, through a CAML query or GetItemById when the query
        /// finds nothing, before the mapped fields are set.
        /// </summary>
        private void AddMetadata(SPListItem item, XElement fields, SPList spList)
        {
            SPWeb parentWeb = spList.ParentWeb;
            if (item.ID == 0)
            {
                item.Update();
                base.Log("Updated Webection : {0}", item.ID);
            }
            SPQuery spQuery = new SPQuery();
            spQuery.Query = string.Format("<Where><Eq><FieldRef Name=\"ID\" /><Value Type=\"Counter\">{0}</Value></Eq></Where>", item.ID, "Title");
            SPListItemCollection items = spList.GetItems(spQuery);
            if (items.Count > 0)
            {
                item = items[0];
            }
            else
            {
                item = spList.GetItemById(item.ID);
            }
            this.FieldMap.ForEach(delegate (FieldMapRec mapRec) {
                // TargetField must be the field's internal name, since the field is looked up by
                // it.
                SPField field = spList.Fields.GetFieldByInternalName(mapRec.TargetField);
                XAttribute attribute = (from q in fields.Attributes()
                                        where q.Name.LocalName.Equals(mapRec.SourceField)
                                        select q).FirstOrDefault();
                // A row without the attribute (a field left empty at export) leaves the field as
                // it is.
                if (attribute == null) return;
                // User fields take the attribute text split on ';', each part becoming one user
                // value resolved against the list's web; the new collection replaces the field's
                // value.
                if (field is SPFieldUser)
                {
                    SPFieldUserValueCollection values = new SPFieldUserValueCollection();
                    string userValues = attribute.Value.ToSPString();
                    char[] separator = new char[] { ';' };
                    foreach (string userValue in userValues.ToStringArray<string>(separator))
                    {
                        values.Add(new SPFieldUserValue(parentWeb, userValue));
                    }
                    item[mapRec.TargetField] = values;
                }
                else
                {
                    // Multi-choice fields are split on ';' the same way, one choice per part.
                    if (field is SPFieldMultiChoice)
                    {
                        SPFieldMultiChoiceValue choices = new SPFieldMultiChoiceValue();
                        foreach (string choice in attribute.Value.ToStringArray<string>(new char[] { ';' }))
                        {
                            choices.Add(choice);
                        }
                        item[mapRec.TargetField] = choices;
                    }
                    else
                    {
                        // Any other field takes the attribute text as it is.
                        item[mapRec.TargetField] = attribute.Value.ToSPString();
                    }
                }
            });
            // Import saves with a normal Update; for Update the save method comes from
            // UpdateMethod, where SystemUpdate(false) keeps the version and the modified data
            // unchanged.
            if (this.Action == ListMetadataAction.Import)
            {
                item.Update();
            }
            else if (this.UpdateMethod == UpdateMethodEnum.SystemUpdate)
            {
                item.SystemUpdate(false);
            }
            else
            {
                item.UpdateOverwriteVersion();
            }
        }

        /// <summary>
        /// Fills each placeholder from the row, e.g. a query containing "{Title}" and a row with
        /// Title="Report" gives a query containing "Report". A missing attribute casts to null, and
        /// Replace then removes the placeholder; values go into the CAML unescaped.
        /// </summary>
        private string AddQueryFields(XElement row)
        {
            string selectionQuery = this.SelectionQuery.ToSPString();
            this.SelectionFields.ForEach(delegate (FieldMapRec mapRec) {
                selectionQuery = selectionQuery.Replace("{" + mapRec.TargetField + "}", (string)row.Attribute(mapRec.SourceField));
            });
            return selectionQuery;
        }

        private SPListItemCollection AddSelectionResultsToItems(XElement row, SPList sourceSpList)
        {
            string selectionQuery = this.AddQueryFields(row);
            SPListItemCollection spItems = sourceSpList.GetItems(new SPQuery { Query = selectionQuery });
            // Logs the query template with its placeholders, not the filled query that was run.
            base.Log("\"{0}\" resulted in {1} items", this.SelectionQuery, spItems.Count);
            return spItems;
        }

        /// <summary>
        /// Each list URL gets its own site and web, disposed once that list is done. For Import and
        /// Update, every row is matched separately, every matching item takes that row's values,
        /// and a row matching no item changes nothing.
        /// </summary>
        public override void Run()
        {
            this.ListUrls.ForEach(delegate (string listUrl) {
                using (SPSite site = new SPSite(listUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPFolder folder = web.GetFolder(listUrl);
                        SPList spList = web.Lists[folder.ParentListId];
                        if ((this.Action == ListMetadataAction.Export) || (this.Action == ListMetadataAction.Discovery))
                        {
                            this.Export(this.SelectionQuery, this.Action, spList);
                        }
                        else if ((this.Action == ListMetadataAction.Import) || (this.Action == ListMetadataAction.Update))
                        {
                            List<XElement> items = this.ParseItems(this.Items);
                            items.ForEach(delegate (XElement row) {
                                foreach (SPListItem item in this.AddSelectionResultsToItems(row, spList))
                                {
                                    this.AddMetadata(item, row, spList);
                                }
                            });
                        }
                        else if ((this.Action == ListMetadataAction.DeleteItems) || (this.Action == ListMetadataAction.RecycleItems))
                        {
                            this.DeleteItems(this.SelectionQuery, this.Action, spList);
                        }
                        else if (this.Action == ListMetadataAction.DeleteList)
                        {
                            // A list that disallows deletion has to be switched to allow it and
                            // saved before Delete will run.
                            if (!spList.AllowDeletion)
                            {
                                base.Log("Allowing deletion of list.");
                                spList.AllowDeletion = true;
                                spList.Update();
                            }
                            spList.Delete();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Runs only for Export and Discovery; a null or empty query reads every item of the list.
        /// When there are no items it only logs, leaving Items, FieldMap and the sub-instructions
        /// unchanged.
        /// </summary>
        public void Export(string selectionQuery, ListMetadataAction action, SPList spList)
        {
            base.Log("{0}: {1}", action.ToSPString(), spList.Title);
            base.Log("{0}", selectionQuery);
            SPListItemCollection items = null;
            if (string.IsNullOrEmpty(selectionQuery))
            {
                items = spList.Items;
            }
            else
            {
                SPQuery query = new SPQuery();
                query.Query = selectionQuery;
                items = spList.GetItems(query);
            }
            if (items == null)
            {
                base.Log("No items.");
            }
            else if (items.Count == 0)
            {
                base.Log("Selection query returns no items.");
            }
            else
            {
                // Discovery converts the items through the list-to-table helper; Export writes the
                // collection's table with every column as an attribute and an inline schema, so
                // each item becomes one element named "schema" with one attribute per column.
                if (action == ListMetadataAction.Discovery)
                {
                    this.Items = items.Cast<SPListItem>().ToList().ToDataTable().ToXml();
                }
                else
                {
                    DataTable data = items.ToDataTable();
                    if (data == null)
                    {
                        base.Log("No data to Export.");
                        return;
                    }
                    data.TableName = "schema";
                    data.Columns.Cast<DataColumn>().ToList().ForEach(c => c.ColumnMapping = MappingType.Attribute);
                    using (MemoryStream stream = new MemoryStream())
                    {
                        data.WriteXml(stream, XmlWriteMode.WriteSchema);
                        this.Items = Encoding.UTF8.GetString(stream.ToArray());
                    }
                }
                // The rows just written are read back so every column name can be added to
                // FieldMap, which lets the clone write all exported columns back.
                List<XElement> elements = this.ParseItems(this.Items);
                elements.ForEach(delegate (XElement itemRow) {
                    itemRow.Attributes().ToList().ForEach(delegate (XAttribute attribute) {
                        FieldMapRec item = new FieldMapRec(attribute.Name.LocalName, attribute.Name.LocalName);
                        if (this.FieldMap.FirstOrDefault(fmr => fmr.SourceField.Equals(attribute.Name.LocalName)) == null)
                        {
                            this.FieldMap.Add(item);
                        }
                    });
                });
                // The clone is set to Update and to a query that matches items by Title, then
                // registered both as a sub-instruction and as a file named from this type and the
                // clone's type.
                ListMetadataInstruction clone = (ListMetadataInstruction)this.Clone();
                clone.Action = ListMetadataAction.Update;
                // Each row goes back to the items of its own Title (the default placeholder), not to
                // every item the export selected.
                clone.SelectionQuery = "<Where><Eq><FieldRef Name=\"Title\" /><Value Type=\"Text\">{Title}</Value></Eq></Where>";
                base.AddSubInstruction(clone);
                string fileName = AbstractInstructionHelper.GetFileName(base.GetType(), clone.GetType());
                base.AddFile(fileName, clone.GetType());
                base.Log("Export Item Attributes to {0}", fileName);
                this.LogItems(items, spList);
            }
        }

        /// <summary>
        /// Appends one "Title:ID" entry per item, e.g. items A (1) and B (2) give
        /// "&lt;b&gt;A&lt;/b&gt;:1&lt;br/&gt;&lt;b&gt;B&lt;/b&gt;:2&lt;br/&gt;", after a header
        /// naming the list's root folder; a null collection logs nothing.
        /// </summary>
        private void LogItems(SPListItemCollection itemsToTag, SPList list)
        {
            if (itemsToTag != null)
            {
                string folderUrl = list.RootFolder.ServerRelativeUrl;
                string itemsText = string.Empty;
                foreach (SPListItem item in itemsToTag)
                {
                    itemsText = string.Format("{2}<b>{0}</b>:{1}<br/>", item.Title, item.ID, itemsText);
                }
                itemsText = string.Format("<b>ListMetadataInstruction</b><br/>Location: {0}<br/><br/>{1}", folderUrl, itemsText);
                base.Log(itemsText);
            }
        }

        /// <summary>
        /// Selects items with SelectionQuery and logs them before removing any.
        /// </summary>
        public void DeleteItems(string selectionQuery, ListMetadataAction action, SPList spList)
        {
            SPQuery query = new SPQuery();
            query.Query = selectionQuery;
            SPListItemCollection items = spList.GetItems(query);
            this.LogItems(items, spList);

            foreach (SPListItem item in items)
            {
                try
                {
                    // The ID is read before deletion, since each removal goes through the list's
                    // collections by ID.
                    int itemId = item.ID;

                    if (action == ListMetadataAction.DeleteItems)
                    {
                        // Folder items are deleted through the list's folder collection, other
                        // items through its item collection.
                        if (item.Folder != null)
                        {
                            spList.Folders.DeleteItemById(itemId);
                        }
                        else
                        {
                            spList.Items.DeleteItemById(itemId);
                        }
                        base.Log(item.ID + "Deleted");
                    }
                    else if (action == ListMetadataAction.RecycleItems)
                    {
                        // Recycling moves the item to the recycle bin instead of deleting it
                        // outright; the log entry is written before the recycle is tried.
                        base.Log(item.ID + "Recycled");
                        spList.Items.GetItemById(itemId).Recycle();
                    }
                }
                catch (Exception e)
                {
                    // A failure on one item is logged and the loop goes on with the next.
                    LogException(e);
                }
            }
        }

        /// <summary>
        /// Returns the root's child elements named "schema" in the msdata namespace or, when there
        /// are none, those with no namespace; Items must be valid XML or parsing throws.
        /// </summary>
        private List<XElement> ParseItems(string items)
        {
            XDocument document = XDocument.Parse(items);
            XElement source = document.Root;
            XNamespace msdata = "urn:schemas-microsoft-com:xml-msdata";
            List<XElement> list = source.Elements(msdata + "schema").ToList();
            if (list.Count() == 0)
            {
                list = source.Elements("schema").ToList();
            }
            return list;
        }
    }
}
