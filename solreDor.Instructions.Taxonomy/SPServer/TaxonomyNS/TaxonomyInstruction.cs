using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System;
using System.Collections.Generic;
using System.Linq;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    public class TaxonomyInstruction : AbstractInstruction
    {
        TaxonomyHelper taxonomyHelper = new TaxonomyHelper();

        public bool AllowMultipleValues = false;

        public string FieldScope = "List";

        public bool CreateField = false;

        public List<string> ListUrls = new List<string>();

        public string FieldId = string.Empty;

        public Guid TermStoreId = Guid.Empty;

        public Guid TermSetId = Guid.Empty;

        public string TaxonomyFieldName = "TaxonomicField";

        public bool ClearExistingItems = false;

        public List<TransformationRecord> Map = new List<TransformationRecord>();

        public override List<AbstractInstruction> GetSamples()
        {
            var instr = new TaxonomyInstruction()
            {
                TaxonomyFieldName = "EventDescriptors",
                Tags = new string[] { "COLLABORATION" }
            };

            return (new AbstractInstruction[] { instr }).ToList();
        }

        public void SetTaxonomyField(object rawValue, SPListItem li, TaxonomyField dest, SPSite site)
        {
            taxonomyHelper.SetTaxonomyField(rawValue, li, dest, site);
        }

        /// <summary>
        /// Opens its own site for this URL and disposes it, with the web opened from it, in the
        /// finally blocks, so each list URL is handled in isolation.
        /// </summary>
        private void ProcessListUrl(string listUrl)
        {
            SPSite site = new SPSite(listUrl);
            try
            {
                TermStore termStore = taxonomyHelper.GetTermStore(site, TermStoreId);
                TermSet termSet = taxonomyHelper.GetTermSet(termStore, TermSetId);
                if (ClearExistingItems)
                {
                    List<Term> terms = termSet.GetAllTerms().ToList();
                    AppendLog("deleted terms count:  " + terms.Count);
                    terms.ForEach(delegate(Term term)
                    {
                        DeleteTerm(term);
                    });

                    // Deletions are committed before new terms are saved, so the store never holds
                    // both the old and the new terms in one pending batch.
                    termSet.TermStore.CommitAll();
                    AppendLog("updated Term Store, DELETE OPERATION");
                    // Reset after the first list, so when several list URLs are given the term set
                    // is cleared only once and terms created for earlier lists survive.
                    ClearExistingItems = false;
                }

                List<TransformationRecord> enabledRecords = Map.Where(IsEnabled).ToList();
                // Enabled records with a NewValue have their term saved by that name; those without
                // one that are not obsolete have the term of their TermId deleted.
                List<TransformationRecord> newTermRecords = enabledRecords.Where(record => !HasEmptyValue(record)).ToList();

                newTermRecords.ForEach(delegate(TransformationRecord record)
                {
                    taxonomyHelper.SaveTermByName(TermSetId, termStore, record.NewValue);
                });
                enabledRecords.Where(record => HasEmptyValue(record) && !record.IsObsolete).ToList().ForEach(record => DeleteTerm(termSet.GetTerm(record.TermId)));

                // New terms must be committed before items are filled, or the lookups in SetValues
                // would not find them.
                termSet.TermStore.CommitAll();

                SPWeb web = site.OpenWeb();
                try
                {
                    SPFolder folder = web.GetFolder(listUrl);
                    Guid listId = folder.ParentListId;
                    SPList list = web.Lists[listId];
                    SPField sourceField = null;
                    // FieldId is tried first through GetField; only if that throws is it parsed as
                    // a Guid, so a value that is neither a field name nor a Guid throws out of the
                    // second attempt.
                    try
                    {
                        sourceField = list.Fields.GetField(FieldId);
                    }
                    catch (Exception)
                    {

                        sourceField = list.Fields[new Guid(FieldId)];
                    }

                    TaxonomyField taxonomyField = null;

                    if (!string.IsNullOrEmpty(TaxonomyFieldName))
                    {
                        bool isGuid = false;
                        Guid fieldGuid = Guid.Empty;
                        // A name that parses to the empty Guid is treated as a plain field name,
                        // not an id.
                        try
                        {

                            fieldGuid = new Guid(TaxonomyFieldName);
                            if (Guid.Empty.Equals(fieldGuid))
                            {
                                isGuid = false;
                            }
                            else
                            {
                                isGuid = true;
                            }
                        }
                        catch
                        {

                            isGuid = false;
                        }

                        SPWeb rootWeb = null;

                        // A new field is created only when TaxonomyFieldName is not a Guid; a Guid
                        // always means binding an existing field.
                        if (isGuid == false && CreateField)
                        {
                            bool addToWeb = false;
                            bool addToRootWeb = false;
                            // Any FieldScope other than "List" or "RootWeb" creates the field on
                            // the current web.
                            if (FieldScope.Equals("List"))
                            {
                                taxonomyField = (TaxonomyField)list.Fields.CreateNewField("TAXONOMYFIELDREF", TaxonomyFieldName);

                            }
                            else if (FieldScope.Equals("RootWeb"))
                            {
                                rootWeb = web.IsRootWeb ? web : web.Site.RootWeb;
                                addToRootWeb = true;
                                taxonomyField = (TaxonomyField)rootWeb.Fields.CreateNewField("TAXONOMYFIELDREF", TaxonomyFieldName);

                            }
                            else
                            {
                                addToWeb = true;
                                taxonomyField = (TaxonomyField)web.Fields.CreateNewField("TAXONOMYFIELDREF", TaxonomyFieldName);
                            }

                            // SspId and TermSetId bind the column to the term store and term set
                            // resolved above, so it offers only terms from that set.
                            taxonomyField.StaticName = TaxonomyFieldName;
                            taxonomyField.AllowMultipleValues = AllowMultipleValues;
                            taxonomyField.SspId = termStore.Id;
                            taxonomyField.TermSetId = termSet.Id;

                            if (addToWeb)
                            {
                                // Fields.Add may return an internal name that differs from the
                                // display name, so the title is set again afterwards and the field
                                // is fetched back by its internal name.
                                string internalName = web.Fields.Add(taxonomyField);
                                web.Update();
                                web.Fields.GetField(internalName).Title = TaxonomyFieldName;
                                web.Update();
                                taxonomyField = (TaxonomyField)web.Fields.GetFieldByInternalName(internalName);
                            }

                            if (addToRootWeb)
                            {
                                string internalName = rootWeb.Fields.Add(taxonomyField);
                                rootWeb.Update();
                                rootWeb.Fields.GetField(internalName).Title = TaxonomyFieldName;
                                rootWeb.Update();
                                taxonomyField = (TaxonomyField)rootWeb.Fields.GetFieldByInternalName(internalName);
                            }

                            // Site-level fields created above are also added to the list, so every
                            // scope ends with the column on the list itself.
                            list.Fields.Add(taxonomyField);
                            list.Update();
                            // The field is fetched back from the list because the instance that
                            // was added is not the one the list holds.
                            taxonomyField = (TaxonomyField)list.Fields.GetField(TaxonomyFieldName);

                        }
                        else if (isGuid == true)
                        {
                            if (list.Fields.Contains(fieldGuid))
                            {
                                taxonomyField = (TaxonomyField)list.Fields[fieldGuid];
                            }
                            else
                            {
                                AppendLog("TRY TO ADD TAXONOMY FIELD: " + fieldGuid);
                                // web field pick 
                                if (web.AvailableFields.Contains(fieldGuid))
                                {
                                    // A field found only among the web's available fields is added
                                    // to the list so that items can hold it.
                                    taxonomyField = (TaxonomyField)web.AvailableFields[fieldGuid];
                                    list.Fields.Add(taxonomyField);
                                    list.Update();
                                    AppendLog("TAXONOMY FIELD WAS ADDED");
                                }
                                else
                                {
                                    AppendLog("NO FIELD [" + TaxonomyFieldName + "] was added");
                                }
                            }

                        }
                        else
                        {
                            if (!list.Fields.ContainsField(TaxonomyFieldName))
                            {
                                AppendLog("TRY TO ADD TAXONOMY FIELD: " + TaxonomyFieldName);
                                // web field pick 
                                if (web.AvailableFields.ContainsField(TaxonomyFieldName))
                                {
                                    taxonomyField = (TaxonomyField)web.AvailableFields.GetField(TaxonomyFieldName);
                                    list.Fields.Add(taxonomyField);
                                    list.Update();
                                    AppendLog("TAXONOMY FIELD WAS ADDED");
                                }
                                else
                                {
                                    AppendLog("NO FIELD [" + TaxonomyFieldName + "] was added");
                                }
                            }
                            else
                            {
                                taxonomyField = (TaxonomyField)list.Fields.GetField(TaxonomyFieldName);
                            }
                        }
                    }

                    // No values are written when the field could not be found or added, or when
                    // TaxonomyFieldName is empty.
                    if (taxonomyField != null)
                    {
                        SetValues(list.Items, site, sourceField, taxonomyField, termStore, termSet);
                    }

                }
                finally
                {
                    if (web != null)
                    {
                        web.Dispose();
                    }
                }

            }
            finally
            {
                if (site != null)
                {
                    site.Dispose();
                }
            }

        }

        private void ProcessListUrls()
        {
            ListUrls.ForEach(delegate(string listUrl)
            {
                ProcessListUrl(listUrl);
            });
        }

        /// <summary>
        /// An exception from any list stops the lists after it and is passed to HandleException
        /// instead of being thrown.
        /// </summary>
        public override void Run()
        {
            taxonomyHelper.SetParent(NotifyGeneric);
            try
            {
                ProcessListUrls();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Fills the taxonomy column of every item from the source column; an item that fails is
        /// passed to HandleException and the loop moves on to the next item.
        /// </summary>
        public void SetValues(SPListItemCollection lis, SPSite site, SPField from, TaxonomyField dest, TermStore termStore, TermSet termSet)
        {
            foreach (SPListItem listItem in lis)
            {
                try
                {
                    // The item is loaded again by id, so it is updated from a fresh copy rather
                    // than the one in the enumerated collection.
                    SPListItem item = listItem.ParentList.GetItemById(listItem.ID);
                    List<string> values = taxonomyHelper.ParseChoiceValues(item[from.Id]);

                    // Saved, creating the terms not found.
                    taxonomyHelper.UpdateTaxonomyListItem(values, item, site, dest, termStore, termSet, true, true);
                }
                catch (Exception ex)
                {
                    HandleException(ex);
                }
            }
        }

        /// <summary>
        /// A failed delete is logged through HandleException and does not stop the remaining
        /// deletions.
        /// </summary>
        void DeleteTerm(Term term)
        {
            try
            {
                term.Delete();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        private static bool IsEnabled(TransformationRecord record)
        {
            return record.Enabled;
        }

        private static bool HasEmptyValue(TransformationRecord record)
        {
            return string.IsNullOrEmpty(record.NewValue);
        }
    }
}
