/*
 * Finds SharePoint managed-metadata term stores, either across every web application in the local
 * farm or through a session for one site, and looks up or creates terms in them. Farm-wide lookups
 * open a site for each web application, gather its stores and dispose the site, and the public
 * farm-wide wrappers all lead into that one walk. Term-level helpers pass a term's name, path,
 * sort order, id and tagging flag to SearchPermTitlesDataProvider, log the int array it returns,
 * and call a non-public static AddTerm on TaxonomyField through reflection. Each single-site
 * lookup replaces the shared session field.
 */
namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Taxonomy;
    using Microsoft.SharePoint.Utilities;

    public class TermStoreHelper
    {
        /// <summary>
        /// Set by the constructor that takes a site; the methods below receive their site as an
        /// argument instead.
        /// </summary>
        private SPSite site;

        /// <summary>
        /// Holds the session created by the most recent GetFirstTermStore or GetTermStore call;
        /// each such call overwrites it.
        /// </summary>
        private TaxonomySession session;

        public TermStoreHelper()
        {
        }

        public TermStoreHelper(SPSite site)
        {
            this.site = site;
        }

        private List<TermStore> GetTermStores(TaxonomySession session)
        {
            List<TermStore> termStores = new List<TermStore>();
            // Copies every store of the session into a new list, so callers can filter or append
            // without touching the session's collection.
            session.TermStores.ToList().ForEach(delegate(TermStore ts)
            {
                termStores.Add(ts);
            });

            return termStores;
        }

        private List<TermStore> GetAllTermStores()
        {
            List<TermStore> termStores = new List<TermStore>();

            SPServiceCollection services = SPFarm.Local.Services;

            foreach (SPService service in services)
            {
                if (service is SPWebService)
                {
                    SPWebService webService = (SPWebService)service;

                    foreach (SPWebApplication webApplication in webService.WebApplications)
                    {
                        // The default-zone URL of the web application opens a site, which gives a
                        // TaxonomySession scoped to that application.
                        string siteUrl = webApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri;

                        SPSite site = new SPSite(siteUrl);

                        TaxonomySession session = new TaxonomySession(site);

                        List<TermStore> termstores_tmp = GetTermStores(session);

                        // Null entries are dropped before the stores are appended.
                        termstores_tmp = termstores_tmp.Where(delegate(TermStore store)
                            {
                                return store != null;

                            }).ToList();

                        // Nothing removes duplicates, so a store returned by the sessions of two
                        // web applications is listed twice.
                        termStores.AddRange(termstores_tmp);

                        // The site is disposed once its stores have been read; the store objects
                        // stay in the returned list.
                        if (site != null)
                            site.Dispose();
                     }
                }
            }

            return termStores;
        }

        public List<TermStore> GetAllTermStoresInFarm()
        {
            return GetAllTermStores();
        }

        /// <summary>
        /// The term stores of the farm (GetAllTermStoresInFarm).
        /// </summary>
        public List<TermStore> GetTermStores()
        {
            return GetAllTermStoresInFarm();
        }

        /// <summary>
        /// Runs the action on each term store of the farm.
        /// </summary>
        public void ExecuteForAllTS(Action<TermStore> action)
        {
            GetAllTermStoresInFarm().ForEach(action);
        }

        public Term GetOfficeTerm(string title, TermSet termSet, TermStore termStore)
        {
            // Only top-level terms of the set are searched, and only their first label is
            // compared, using case-sensitive ordinal Equals; terms without labels are skipped, and
            // when several match the first wins.
            Term term = termSet.Terms.FirstOrDefault(t => t.Labels.Count > 0 && t.Labels[0].Value.Equals(title));
            if (term == null)
            {
                // Create the term when none exists yet
                term = termSet.CreateTerm(title, TermConstants.Lcid);
                // CommitAll saves every pending change in the store, not just the new term.
                termStore.CommitAll();
            }
            return term;
        }

        public TermStore GetFirstTermStore(SPSite site)
        {
            session = new TaxonomySession(site);
            // First throws InvalidOperationException when the site's session has no term stores.
            return session.TermStores.First();
        }

        public TermStore GetTermStore(SPSite site, Guid termStoreId)
        {
            session = new TaxonomySession(site);
            TermStore termStore = session.TermStores.FirstOrDefault(ts => ts.Id == termStoreId);
            if (termStore == null)
            {
                // A missing id ends in an exception carrying the configured message rather than a
                // null result.
                throw new Exception(TermConstants.CouldNotFindTermStore);
            }
            return termStore;
        }

        internal TermSet GetTermSet(TermStore termStore, Guid termSetId)
        {
            return termStore.GetTermSet(termSetId);
        }

        internal void RefreshTaxonomyField(SPSite site, Term branchTerm)
        {
            // The provider update runs once before and once after the reflected AddTerm call, so
            // each run is logged with its own counts.
            UpdateTaxonomyField(site, branchTerm);

            // The setting must be the string "1" to pass true; any other value, including null,
            // passes false.
            InvokeTaxonomyFieldMethod(site, branchTerm, TermConstants.UseDottedNumberIdInLabel == "1");
            UpdateTaxonomyField(site, branchTerm);
        }

        internal void UpdateTaxonomyField(SPSite site, Term branchTerm)
        {
            // The term is identified by its term set name, hierarchy path and id string; its
            // custom sort order, its tagging flag and the raw configured setting go along with it.
            int[] noOfTermsBefore = SearchPermTitlesDataProvider.FindAndUpdateNumberOfSubordinateTermsIfLabelChanged(site, Convert.ToString(branchTerm.TermSet.Name), branchTerm.GetTermPathFromHierarchy(), branchTerm.CustomSortOrder, Convert.ToString(branchTerm.Id), branchTerm.IsAvailableForTagging, TermConstants.UseDottedNumberIdInLabel);

            // The returned array is logged as a list together with the term's full path.
            Utilities.Operationslogg("ClassificationSchema_TermAdded full path: ", branchTerm.GetFullPath(), noOfTermsBefore.ToList());
        }

        internal int InvokeTaxonomyFieldMethod(SPSite site, Term term, bool useDottedNumberIdInLabel)
        {
            int noOfTerms = 0;
            var oSPFieldType = typeof(TaxonomyField);
            // Matches only a non-public static AddTerm taking exactly SPSite, Term and bool; any
            // other signature yields null.
            MethodInfo methodinfo = oSPFieldType.GetMethod(
            "AddTerm",
            BindingFlags.Static | BindingFlags.NonPublic,
            null,
              new Type[] {
      typeof(SPSite),          // The first parameter 
      typeof(Term),            // The second parameter 
      typeof(bool)             // The third parameter 
                          },
              null);

            // When no such method exists, nothing is invoked and 0 is returned; otherwise the
            // method's result is unboxed to int.
            if (methodinfo != null)
            {
                noOfTerms = (int)methodinfo.Invoke(null, new object[] { site, term, useDottedNumberIdInLabel });
            }

            return noOfTerms;
        }

        private int GetNoOfSubordinateTerms(SPWeb spWeb, Guid termId)
        {
            int noOfsubordinateTerms = 0;

            Guid listId = new Guid();

            // When the web lacks the task list property, the count stays 0.
            if (spWeb.Properties.ContainsKey(TermConstants.TaskList))
            {
                Guid.TryParse(spWeb.Properties[TermConstants.TaskList], out listId);

                SPList list = spWeb.Lists.GetList(listId, false);

                SPQuery spQuery = new SPQuery();
                spQuery.RowLimit = 0;
                // Finds leaf entries whose nTermId begins with the given term id. Only the first
                // match's count is read; when there are no matches the result is 0.
                spQuery.Query = "<Where><And>" +
                                    "<BeginsWith><FieldRef Name=\"nTermId\" /><Value Type=\"Text\">" + termId + "</Value></BeginsWith>" +
                                    "<Eq><FieldRef Name=\"nTermLeaf\" /><Value Type=\"Boolean\">1</Value></Eq>" +
                                "</And></Where>";

                SPListItemCollection spListItemCollection = list.GetItems(spQuery);

                if (spListItemCollection.Count > 0)
                {
                    // Convert.ToInt32 turns a null field value into 0.
                    noOfsubordinateTerms = Convert.ToInt32(spListItemCollection[0][TermConstants.NoOfSubordinateTerms]);
                }
            }

            return noOfsubordinateTerms;
        }
    }
}
