/*
 * For each URL in ListUrls, opens the site, resolves the term store and term set by ID, empties
 * the term set once if ClearExistingItems is set, and deletes the terms of mapped records whose
 * NewValue is empty. It then finds the document library holding that URL, locates or creates the
 * taxonomy field named by TaxonomyFieldName, and fills it for every list item from the value of
 * the source field FieldId. Term and field work goes through the TaxonomyHelper, and Map decides
 * which terms are deleted.
 */
using System;
using System.Collections.Generic;
using System.Data.Metadata.Edm;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using solreDor.Instructions.Installer.TaxonomyConverter;

namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    public class TaxonomyInstruction : AbstractInstruction
    {
        TaxonomyHelper _helper = null;

        /// <summary>
        /// Gets or sets a value indicating whether multiple values are allowed
        /// </summary>
        /// <value><c>true</c> if [allow multiple values]; otherwise, <c>false</c>.</value>
        public bool AllowMultipleValues = true;

        /// <summary>
        /// Gets or sets the field scope.
        /// </summary>
        /// <value>The field scope.</value>
        public string FieldScope = null;

        /// <summary>
        /// Read only when TaxonomyFieldName is not a non-empty GUID; a new field is then created at
        /// the scope given by FieldScope.
        /// </summary>
        public bool CreateField = false;

        public List<string> ListUrls;
        public string FieldId;
        public Guid TermStoreId;
        public Guid TermSetId;
        /// <summary>
        /// Treated as a field ID when it parses to a non-empty GUID, otherwise as a field name.
        /// </summary>
        public string TaxonomyFieldName = "ImportedData1";
        /// <summary>
        /// Applies only to the first URL processed, because ProcessUrl resets it to false after
        /// clearing.
        /// </summary>
        public bool ClearExistingItems = true;

        /// <summary>
        /// A record whose IsObsolete is false and whose NewValue is null or empty has its TermId
        /// deleted from the term set.
        /// </summary>
        public List<TransformationRecord> Map;

        public override AbstractInstruction GetSample()
        {
            TaxonomyInstruction instr = new TaxonomyInstruction
            {
                TaxonomyFieldName = "FromSource",
                Tags = new[] { "Content" }
            };
            return instr;
        }


        /// <summary>
        /// Deletes, within TermSetId, the term of every Map record not flagged IsObsolete; the list
        /// and term arguments are not read.
        /// </summary>
        private void Clear(List<TransformationRecord> list, Term term, SPSite site)
        {
            List<TransformationRecord> items = Map.Where(i => !i.IsObsolete).ToList();

            items.ForEach(delegate(TransformationRecord record)
            {
                _helper.DeleteTermById(this._helper.GetTermById(TermSetId, record.TermId), site);
            });
        }

        public void SetTaxonomyField(object rawValue, SPListItem li, TaxonomyField dest, SPSite site)
        {
            _helper.SetTaxonomyField(rawValue, li, dest, site);
        }

        private void ProcessUrl(string url)
        {
            using (SPSite site = new SPSite(url))
            {
                TermStore store = _helper.GetManagedMetadataStore(site, TermStoreId);
                TermSet termSet = _helper.GetTermSet(store, TermSetId);

                if (this.ClearExistingItems)
                {
                    // Copied into a list before deleting, so the deletions do not alter the
                    // collection being walked.
                    List<Term> terms = termSet.GetAllTerms().ToList();
                    this.LogInformation(string.Format("Terms count: {0}", terms.Count));

                    terms.ForEach(delegate(Term term)
                    {
                        // DeleteTerm logs and swallows each failure, so one undeletable term does
                        // not stop the rest.
                        DeleteTerm(term);
                    });

                    // Deletions only reach the term store once committed.
                    termSet.TermStore.CommitAll();
                    this.LogInformation("Vocabulary cleared");

                    // Cleared so later URLs in the same Run do not wipe the term set again.
                    this.ClearExistingItems = false;
                }

                // Example: IsObsolete false with NewValue "" is deleted; IsObsolete true is kept
                // whatever its NewValue; IsObsolete false with NewValue "A" is kept.
                List<TransformationRecord> nonObsolete = Map.Where(i => !i.IsObsolete).ToList();
                List<TransformationRecord> obsolete = nonObsolete.Where(i => string.IsNullOrEmpty(i.NewValue)).ToList();
                foreach (var item in obsolete)
                {
                    _helper.DeleteTermById(_helper.GetTermById(termSet, item.TermId), site);
                }
                termSet.TermStore.CommitAll();

                using (SPWeb web = site.OpenWeb())
                {
                    // The URL is read as a folder path, and its containing document library is the
                    // list that gets updated.
                    SPFolder folder = web.GetFolder(url);
                    Guid listId = folder.ContainingDocumentLibrary;
                    SPList list = web.Lists[listId];

                    SPField field = null;
                    // FieldId is first tried as a title or internal name, then parsed as a GUID if
                    // that lookup throws.
                    try
                    {
                        field = list.Fields.GetField(FieldId);
                    }
                    catch (Exception)
                    {
                        field = list.Fields[new Guid(FieldId)];
                    }

                    TaxonomyField taxoField = null;
                    // An empty name leaves taxoField null, so no values are written.
                    if (!string.IsNullOrEmpty(TaxonomyFieldName))
                    {
                        bool isValidGuid = false;
                        Guid guidToCheck = Guid.Empty;

                        // "ImportedData1" fails to parse and goes down the name path; an all-zero
                        // GUID is also sent down the name path.
                        try
                        {
                            guidToCheck = new Guid(TaxonomyFieldName);

                            if (guidToCheck == Guid.Empty)
                            {
                                isValidGuid = false;
                            }
                            else
                            {
                                isValidGuid = true;
                            }
                        }
                        catch
                        {
                            isValidGuid = false;
                        }

                        SPWeb fieldWeb = null;
                        if (!isValidGuid && this.CreateField)
                        {
                            bool createdOnWeb = false;
                            bool createdOnRootWeb = false;

                            // Scope is matched by substring: "list" creates the field on the list,
                            // "sitecollection" on the root web, and any other value on the web.
                            if ((this.FieldScope ?? string.Empty).ToLower().Contains("list"))
                            {
                                taxoField = list.Fields.CreateNewField("TaxonomyFieldType", this.TaxonomyFieldName) as TaxonomyField;
                            }
                            else if ((this.FieldScope ?? string.Empty).ToLower().Contains("sitecollection"))
                            {
                                // A field scoped to the site collection is always created on the
                                // root web, even when this web is a subweb.
                                fieldWeb = web.IsRootWeb ? web : web.Site.RootWeb;

                                createdOnRootWeb = true;
                                taxoField = (fieldWeb.Fields.CreateNewField("TaxonomyFieldType", this.TaxonomyFieldName)) as TaxonomyField;
                            }
                            else
                            {
                                createdOnWeb = true;
                                taxoField = web.Fields.CreateNewField("TaxonomyFieldType", this.TaxonomyFieldName) as TaxonomyField;
                            }
                            // Binds the new field to the term store and term set resolved above,
                            // before it is added anywhere.
                            taxoField.Title = this.TaxonomyFieldName;
                            taxoField.AllowMultipleValues = this.AllowMultipleValues;
                            taxoField.SspId = store.Id;
                            taxoField.TermSetId = termSet.Id;

                            // Add returns the internal name it assigned; the title is set again on
                            // that stored field and the field re-read, so the list receives the
                            // stored site column.
                            if (createdOnWeb)
                            {
                                string name = web.Fields.Add(taxoField);
                                web.Update();
                                web.Fields.GetField(name).Title = TaxonomyFieldName;
                                web.Update();
                                taxoField = web.Fields.GetFieldByInternalName(name) as TaxonomyField;
                            }

                            if (createdOnRootWeb)
                            {
                                string name = fieldWeb.Fields.Add(taxoField);
                                fieldWeb.Update();
                                fieldWeb.Fields.GetField(name).Title = TaxonomyFieldName;
                                fieldWeb.Update();
                                taxoField = fieldWeb.Fields.GetFieldByInternalName(name) as TaxonomyField;
                            }


                            // Runs for all three scopes: a list-scoped field is added directly, a
                            // web or root-web column is added to the list, and the field is then
                            // re-read from the list by name.
                            string addedName = list.Fields.Add(taxoField);
                            list.Update();
                            taxoField = list.Fields.GetField(TaxonomyFieldName) as TaxonomyField;
                        }
                        else if (isValidGuid)
                        {
                            // A field already on the list is used as is; otherwise a matching site
                            // column from AvailableFields is added to the list, and if neither
                            // exists taxoField stays null.
                            if (list.Fields.Contains(guidToCheck))
                            {
                                taxoField = list.Fields[guidToCheck] as TaxonomyField;
                            }
                            else
                            {
                                this.LogInformation("Field not found, searching for accompagnying fields: " + guidToCheck);
                                if (web.AvailableFields.Contains(guidToCheck))
                                {
                                    taxoField = web.AvailableFields[guidToCheck] as TaxonomyField;
                                    string addedName = list.Fields.Add(taxoField);
                                    list.Update();
                                    this.LogInformation("Lookup field found and added");
                                }
                                else
                                {
                                    this.LogInformation("Lookup field not found: " + TaxonomyFieldName);
                                }
                            }
                        }
                        else
                        {
                            if (!list.Fields.ContainsField(this.TaxonomyFieldName))
                            {
                                this.LogInformation("Field not found, searching for accompagnying fields: " + this.TaxonomyFieldName);

                                if (web.AvailableFields.ContainsField(this.TaxonomyFieldName))
                                {
                                    taxoField = web.AvailableFields.GetField(this.TaxonomyFieldName) as TaxonomyField;
                                    string addedName = list.Fields.Add(taxoField);
                                    list.Update();
                                    this.LogInformation("Lookup field found and added");
                                }
                                else
                                {
                                    this.LogInformation("Lookup field not found: " + this.TaxonomyFieldName);
                                }
                            }
                            else
                            {
                                // The name path mirrors the GUID path but matches by title or
                                // internal name.
                                taxoField = list.Fields.GetField(TaxonomyFieldName) as TaxonomyField;
                            }
                        }
                    }

                    // A null taxoField leaves the list's items untouched.
                    if (taxoField != null)
                    {
                        SetValues(list.Items, site, field, taxoField, store, termSet);
                    }
                }
            }
        }

        /// <summary>
        /// The catch sits outside ForEach, so an exception from one URL is logged and the remaining
        /// URLs are skipped.
        /// </summary>
        public override void Run()
        {
            try
            {
                this.ListUrls.ForEach(i => this.ProcessUrl(i));
            }
            catch (Exception ex) { this.LogError(ex); }
        }

        /// <summary>
        /// Each item is reloaded by ID to get an editable copy, its source value is turned into a
        /// string and split into IDs by the helper, and the helper writes the matching terms into
        /// dest.
        /// </summary>
        public void SetValues(SPListItemCollection lis, SPSite site, SPField from, TaxonomyField dest, TermStore termStore, TermSet termSet)
        {
            foreach (SPListItem li in lis)
            {
                try
                {
                    SPListItem editableItem = li.ParentList.GetItemById(li.ID);
                    // A null source value throws here; the exception is logged and only that item
                    // is skipped.
                    List<string> ids = _helper.GetIds(editableItem[from.Id].ToString());

                    SPListItem updated = _helper.SetValues(ids, editableItem, site, dest, termStore, termSet, true, false);
                }
                catch (Exception ex) { this.LogError(ex); }

            }
        }

        /// <summary>
        /// Logs instead of throwing, so one failure does not interrupt the clearing loop.
        /// </summary>
        private void DeleteTerm(Term term)
        {
            try
            {
                term.Delete();
            }
            catch (Exception ex) { this.LogError(ex); }
        }
    }
}
