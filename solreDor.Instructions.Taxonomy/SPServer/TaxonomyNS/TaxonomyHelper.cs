using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;

using Microsoft.SharePoint.Taxonomy;

using solreDor.Instructions;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    public class TaxonomyHelper : LoggedClass
    {
        TaxonomySession tSession = null;

        public TaxonomyHelper()
        {
        }

        #region field settings

        /// <summary>
        /// Splits a raw (multi choice) value into the list of labels to set
        /// </summary>
        /// <param name="rawValue">The raw value</param>
        /// <returns>The labels found in the raw value</returns>
        internal List<string> ParseChoiceValues(object rawValue)
        {
            List<string> values = new List<string>();
            SPFieldMultiChoiceValue choices = new SPFieldMultiChoiceValue(Convert.ToString(rawValue));

            for (int i = 0; i < choices.Count; i++)
            {
                string choice = choices[i];
                // A single choice containing ';' or ',' is split further, so "A;B" and "A,B" both
                // yield two labels; empty pieces are dropped.
                if (choice.Contains(";") || choice.Contains(","))
                {
                    List<string> parts = choice.Split(";,".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
                    parts.ForEach((x) => { values.Add(x.Trim()); });
                }
                else
                {
                    values.Add(choice.Trim());
                }
            }

            return values;
        }

        /// <summary>
        /// Sets one or more Term in the object value for a specified TaxonomyField
        /// </summary>
        /// <param name="objVal">The text values of the terms that should be set to the TaxonomyField</param>
        /// <param name="li">The destination SPListItem</param>
        /// <param name="site">The SPSite object</param>
        /// <param name="dest">The destination SPField as a TaxonomyField</param>
        /// <param name="autoSave">If true then the SPListItem will be updated once the TaxonomyField is set</param>
        /// <param name="createTermsIfNotFound">If true the terms are created if not found in the Term Store</param>
        public void SetValues(List<string> objVal, SPListItem li, SPSite site, TaxonomyField dest, bool autoSave, bool createTermsIfNotFound)
        {
            // An empty list returns at once without touching the item, unlike the inner overload,
            // which clears the field.
            if (objVal.Count == 0)
                return;

            try
            {
                TermStore termStore = GetTermStore(site, dest.SspId);
                TermSet termSet = GetTermSet(termStore, dest.TermSetId);

                SetValues(objVal, li, site, dest, termStore, termSet, autoSave, createTermsIfNotFound);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers get no sign that the value was not
                // written.
                if (li == null)
                {
                    this.LogError("La valeur du Champ Taxonomy 2010 n'a pas été mise à jour à cause de l'erreur suivante.");
                }
                else
                {
                    int id = li.ID;

                    string itemText = id.ToString();
                    // Aggregate needs at least one element, which the early return above
                    // guarantees.
                    string valoriToSet = objVal.Aggregate((xs, x) => xs + "; " + x);

                    if (li.File != null)
                    {
                        itemText = string.Concat(itemText, string.Format(" Fichier {0}", li.File.Url));
                    }

                    LogInfo("Erreur lors de la mise à jour Taxonomie de l'élément '{0}' (Val : {1})", itemText, valoriToSet);
                }
                LogStack(ex);
            }
        }

        /// <summary>
        /// Sets one or more Term in the object value for a specified TaxonomyField
        /// </summary>
        /// <param name="objVal">The text values of the terms that should be set to the TaxonomyField</param>
        /// <param name="li">The destination SPListItem</param>
        /// <param name="site">The SPSite object</param>
        /// <param name="dest">The destination SPField as a TaxonomyField</param>
        /// <param name="termStore">The TermStore of the TaxonomyField</param>
        /// <param name="termSet">The Term set of the TaxonomyField</param>
        /// <param name="AutoSave">If true then the SPListItem will be updated once the TaxonomyField is set</param>
        /// <param name="createTermsIfNotFound">If true the terms are created if not found in the Term Store</param>
        public SPListItem SetValues(List<string> objVal, SPListItem li, SPSite site, TaxonomyField dest, TermStore termStore, TermSet termSet, bool AutoSave, bool createTermsIfNotFound)
        {
            // Starts empty and is replaced by, or seeded with, the value already stored on the
            // item, so new terms are appended to existing ones.
            TaxonomyFieldValueCollection valTax = new TaxonomyFieldValueCollection(dest);

            // Hide Field On Item
            if (  li[dest.Id] == null 
               || String.IsNullOrEmpty(Convert.ToString(li[dest.Id])))
            {
                LogInfo("Hide Field On Item : '{0}'", dest.InternalName);
            }
            else
            {
                object oValTax = li[dest.Id];
                if (oValTax == null)
                {
                    LogInfo("Hide Field On Item : '{0}'", dest.InternalName);
                }
                else if (oValTax is TaxonomyFieldValueCollection && ((TaxonomyFieldValueCollection)oValTax).Count > 0)
                {
                    valTax = oValTax as TaxonomyFieldValueCollection;
                }
                else if (oValTax is TaxonomyFieldValue)
                {
                    valTax.Add((TaxonomyFieldValue)oValTax);
                }
            }

            // Check Out
            bool checkedOut = li.ParentList.ForceCheckout;
            // When the list forces check-out, a file not yet checked out is checked out before any
            // field is written; failures are only logged and the write still goes ahead.
            if (checkedOut)
            {
                if (li.File.CheckOutStatus == SPFile.SPCheckOutStatus.None)
                {
                    try
                    {
                        li.File.CheckOut();
                    }
                    catch (Exception ex)
                    {
                        LogStack(ex);
                    }
                }
            }

            string valueAsStr = string.Empty;
            string dVal = String.Empty;
            List<Term> term2Save = new List<Term>();

            string objValOrig = string.Empty;
            if (objVal == null)
            {
                // Blank (No Value But Field Created) ;
                objValOrig = "[EmptyValue]";
            }
            else
            {
                if (objVal.Count > 0)
                {
                    objValOrig = objVal.Aggregate((xs, x) => xs + "," + x);
                }

                if (objVal.Count == 0)
                    valueAsStr = string.Empty;

                foreach (var rawLabel in objVal)
                {
                    string label = rawLabel.Trim();
                    if (String.IsNullOrEmpty(label))
                        continue;

                    string name = TaxonomyItem.NormalizeName(label);

                    if (name != label)
                    {
                        LogInfo("Aligning XLF to Actual Label '{0}' => '{1}'", name, label);
                    }

                    // Search By Id
                    Term existingTerm = null;

                    try
                    {
                        // The text before the first '|' is tried as a term id; a label that is not
                        // a Guid throws here and falls through to the label and name searches.
                        Guid termId = new Guid(name.Split(new char[] { '|' }).First());
                        existingTerm = termSet.GetTerm(termId);
                    }
                    catch (Exception)
                    {
                        // Search By Actual Label
                    }

                    if (existingTerm == null)
                    {
                        // Search By Label
                        existingTerm = termSet.GetTerms(name, true).FirstOrDefault(x => x.IsDeprecated == false);
                    }

                    // Search By Term Name
                    if (existingTerm == null)
                    {
                        TermCollection terms = termSet.Terms;
                        // Only top-level terms of the set are compared by name; child terms are
                        // not reached by this search.
                        existingTerm = terms.FirstOrDefault(x => x.Name == name);
                    }

                    if (existingTerm == null)
                    {
                        // Term Not Found
                        if (createTermsIfNotFound)
                        {
                            // New terms are created with the untrimmed-then-trimmed original
                            // label, not the normalized name, and committed at once so the term id
                            // is usable for the field value below.
                            existingTerm = termSet.CreateTerm(label.Trim(), TermConstants.Lcid);
                            termStore.CommitAll();
                        }
                    }

                    if (existingTerm == null)
                    {
                        LogError("Term Inconnu : " + label);
                        continue;
                    }

                    term2Save.Add(existingTerm);

                    // The first label of the term is written, which may differ from the label the
                    // caller passed in.
                    string val = existingTerm.Labels[0].Value;
                    TaxonomyFieldValue vl = new TaxonomyFieldValue(dest);
                    vl.PopulateFromLabelGuidPair(string.Format("{0}{1}{2}", val, TaxonomyField.TaxonomyGuidLabelDelimiter, existingTerm.Id.ToString()));

                    if (!valTax.Contains(vl))
                    {
                        valTax.Add(vl);
                    }

                    // A term not yet used on the site has no item id; -1 is written as its id in
                    // the lookup text.
                    int[] wssIds = TaxonomyField.GetWssIdsOfTerm(site, termStore.Id, termSet.Id, existingTerm.Id, false, 1);
                    int wssId = -1;
                    if (wssIds.Length > 0)
                    {
                        wssId = wssIds[0];
                    }

                    dVal += string.Format("{0}{1}{2};", val, TaxonomyField.TaxonomyGuidLabelDelimiter, existingTerm.Id.ToString());
                    // Each value is "id;#label|guid;#", e.g. "12;#Paris|<guid>;#"; the trailing
                    // ";#" is trimmed after the loop.
                    valueAsStr += string.Format("{0};#{1}{2}{3};#", wssId, val, TaxonomyField.TaxonomyGuidLabelDelimiter, existingTerm.Id.ToString());

                    // Stop On The First Value For Single Valued Taxonomy Field
                    if (dest.AllowMultipleValues == false) { break; }
                }
            }
            // Trim removes any leading or trailing ';' or '#' characters, which also strips them
            // from the ends of the first or last label.
            valueAsStr = valueAsStr.Trim(";#".ToCharArray());

            LogInfo("SetValue('{0}','{1}','{2}','{3}','{4}')", valueAsStr, li.Url, li.ID.ToString(), objValOrig, dest.InternalName);

            // Keyword fields take the value collection directly, so the text built in the loop is
            // not used for them.
            if (dest.IsKeyword)
            {
                string validatedValue = dest.GetValidatedString(valTax);
                LogInfo("Taxonomy Presentation Format SetValue with : '{0}'", validatedValue);
                dest.SetFieldValue(li, valTax);
            }
            else if (String.IsNullOrEmpty(valueAsStr) == true)
            {
                // No term resolved: the field is cleared with an empty value, written once, saved
                // with UpdateOverwriteVersion, then the item is reloaded and the empty value
                // written again.
                TaxonomyFieldValue valTaxo = new TaxonomyFieldValue(dest);
                LogInfo("Taxonomy No Value SetValue('{0}'='{1}')", valTaxo.Label, dest.GetValidatedString(valTaxo));
                dest.SetFieldValue(li, valTaxo);

                // Ici Workaround un autre Bug SharePoint 2010
                li.UpdateOverwriteVersion();
                // From here on li is a fresh instance, and that instance is the one returned and
                // saved below.
                li = li.ParentList.GetItemById(li.ID);
                dest.SetFieldValue(li, valTaxo);
            }
            else if (dest.AllowMultipleValues)
            {
                // A multi-valued field takes the value collection, which holds the values the item
                // had and the new ones after them.
                dest.SetFieldValue(li, valTax);
            }
            else
            {
                // The lookup text and the hidden text field are written separately; both must
                // describe the same terms.
                li[dest.Id] = valueAsStr;
                li[dest.TextField] = dVal.Trim(';');
            }

            // Auto Commit
            if (AutoSave)
            {
                try
                {
                    // If Update fails, SystemUpdate saves without a new version or changed
                    // modified fields.
                    li.Update();
                }
                catch
                {
                    li.SystemUpdate();
                }

                if (checkedOut)
                {
                    try
                    {
                        // Check-in runs only when the list forces check-out, not depending on
                        // whether the check-out above succeeded.
                        li.File.CheckIn("Save Taxonomy Field Value", SPCheckinType.MajorCheckIn);
                    }
                    catch (Exception ex)
                    {
                        LogStack(ex);
                        li.File.CheckIn("Unable to CheckIn '{0}'");
                    }
                }

                // Moderation Status
                try
                {
                    if (li.ParentList.EnableModeration == true)
                    {
                        // Approval and publishing are attempted in turn; a failure in either is
                        // logged and not rethrown.
                        li.File.Approve("Approve Taxonomy Field Value");
                    }

                    if (li.ParentList.EnableMinorVersions == true)
                    {
                        li.File.Publish("Publish Taxonomy Field Value");
                    }
                }
                catch(Exception ex)
                {
                    LogStack(ex);
                }
            }

            return li;
        }

        /// <summary>
        /// SetValues under the name TaxonomyInstruction calls it by.
        /// </summary>
        public SPListItem UpdateTaxonomyListItem(List<string> objVal, SPListItem li, SPSite site, TaxonomyField dest, TermStore termStore, TermSet termSet, bool AutoSave, bool createTermsIfNotFound)
        {
            return SetValues(objVal, li, site, dest, termStore, termSet, AutoSave, createTermsIfNotFound);
        }

        /// <summary>
        /// Sets a Taxonomy field in an SPListItem.
        /// </summary>
        /// <param name="rawValue"></param>
        /// <param name="li"></param>
        /// <param name="dest"></param>
        /// <param name="site"></param>
        public void SetTaxonomyField(object rawValue, SPListItem li, TaxonomyField dest, SPSite site)
        {
            TermStore termStore = GetTermStore(site, dest.SspId);
            TermSet termSet = GetTermSet(termStore, dest.TermSetId);

            List<string> objVal = ParseChoiceValues(rawValue);
            objVal.ForEach((x) => { LogInfo("mvv : " + x); });
            SetValues(objVal, li, site, dest, termStore, termSet, true, true);
        }

        public void SetTaxonomyField(object rawValue, SPListItem li, TaxonomyField dest, SPSite site, bool commit, bool createIfNotFound)
        {
            TermStore termStore = GetTermStore(site, dest.SspId);
            TermSet termSet = GetTermSet(termStore, dest.TermSetId);

            List<string> objVal = ParseChoiceValues(rawValue);
            objVal.ForEach((x) => { LogInfo("mvv : " + x); });
            SetValues(objVal, li, site, dest, termStore, termSet, commit, createIfNotFound);
        }

        #endregion

        public Term GetOfficeTerm(string title, TermSet termSet, TermStore termStore)
        {
            // Searches every term at any depth by exact name, creating and committing a top-level
            // term when none matches.
            Term term = termSet.GetAllTerms().FirstOrDefault(x => x.Name == title);
            if (term == null)
            {
                term = termSet.CreateTerm(title, TermConstants.Lcid);
                termStore.CommitAll();
            }
            return term;
        }

        /// <summary>
        /// The term of the term set labelled with that name, created (not yet committed) at the top
        /// of the set when there is none.
        /// </summary>
        public Term SaveTermByName(Guid termSetId, TermStore termStore, string name)
        {
            TermSet termSet = GetTermSet(termStore, termSetId);
            Term term = termSet.GetTerms(name, false).FirstOrDefault();
            if (term == null)
            {
                term = termSet.CreateTerm(name, TermConstants.Lcid);
                LogInfo("Term created: '{0}'", term.Name);
            }
            return term;
        }

        #region upper functions
        /// <summary>
        /// Get the TermStore from the Taxonomy Session of the site
        /// </summary>
        /// <param name="site">The SPSite used to open the Taxonomy Session</param>
        /// <param name="termStoreId">The TermStoreId ( from TaxonomyField.SspId)</param>
        /// <returns>The TermStore definition that can be used for SPTaxonomyValue items</returns>
        public TermStore GetTermStore(SPSite site, Guid termStoreId)
        {
            // Each call opens a new session and replaces the one kept in the field.
            this.tSession = new TaxonomySession(site);

            TermStore ts = null;
            try
            {
                ts = this.tSession.TermStores[termStoreId];
            }
            catch(Exception)
            {
                LogError($"Unable to retrieve Taxnomy Store with the given Id '{termStoreId.ToString()}'");
                throw;
            }

            // A missing store surfaces as ArgumentNullException rather than as a not-found error.
            if (ts == null)
                throw new ArgumentNullException("Le Terme n'a pas pu être trouvé dans la Liste de Terme");

            return ts;
        }

        /// <summary>
        /// Retrieves the TermSet from the TermStore
        /// </summary>
        /// <param name="termStore">The TermStore instance that contains the termSet</param>
        /// <param name="termSetId">The TermSetId from the TaxonomyField</param>
        /// <returns>The TermSet containing the values for the TaxonomyField instance</returns>
        internal TermSet GetTermSet(TermStore termStore, Guid termSetId)
        {
            return termStore.GetTermSet(termSetId);
        }

        /// <summary>
        /// Refreshes the item ids of a term before and after calling the field's embedded label method
        /// </summary>
        /// <param name="site"></param>
        /// <param name="term"></param>
        internal void ResyncTerm(SPSite site, Term term)
        {
            UpdateTermIds(site, term);
            InvokeFieldMethod(site, term, true);
            // Item ids are read again after the label call to compare counts before and after it.
            UpdateTermIds(site, term);
        }

        /// <summary>
        /// Reads the item ids of a term and logs how many items of the hidden taxonomy list reference it
        /// </summary>
        /// <param name="site">The SPSite instance to retrieve the item ids</param>
        /// <param name="term">The Term to analyze.</param>
        internal void UpdateTermIds(SPSite site, Term term)
        {
            // The id array is read but not used; only the count from the hidden list is logged.
            TaxonomyField.GetWssIdsOfTerm(site, term.TermStore.Id, term.TermSet.Id, term.Id, true, 1);
            LogInfo("Taxonomy EmbeddedFieldId ValueTaxHTMLHidden : '{1}' of '{0}'", term.Name, CountListItemsByTerm(site.RootWeb, term.Id));
        }

        /// <summary>
        /// Calls the TaxonomyField method found by name through reflection
        /// </summary>
        /// <param name="site">The SPSite object.</param>
        /// <param name="term">The Term object.</param>
        /// <param name="flag">The boolean argument passed to the method.</param>
        /// <returns>The integer value returned by the method, or 0 if it is not found</returns>
        internal int InvokeFieldMethod(SPSite site, Term term, bool flag)
        {
            int result = 0;
            Type fieldType = typeof(TaxonomyField);
            string methodName = "GetLabelEmbedded";
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

            Type[] parameterTypes = new[]
                {
                typeof(SPSite),
                typeof(Term), 
                typeof(bool)
                };
            MethodInfo method = fieldType.GetMethod(methodName, flags, null, parameterTypes, null);
            // If the method is not found, nothing is called and 0 is returned.
            if (method != null)
            {
                // Invoked with a null target, so only a static method of that signature works.
                result = (int)method.Invoke(null, new object[] { site, term, flag });
            }
            return result;
        }

        /// <summary>
        /// Reads the value stored for a term in the hidden taxonomy list
        /// </summary>
        /// <param name="web">The SPWeb instance used to access the hidden list.</param>
        /// <param name="termId">The Id of the term.</param>
        /// <returns>The value stored for the term, or 0 if it is not found</returns>
        internal int CountListItemsByTerm(SPWeb web, Guid termId)
        {
            int ret = 0;

            Guid listId = default(Guid);
            // The hidden list id comes from a root web property; without it the count is 0.
            if (web.Properties.ContainsKey("TaxonomyHidden"))
            {
                listId = new Guid(web.Properties["TaxonomyHidden"]);

                SPList list = web.Lists[listId];
                SPQuery spQuery = new SPQuery();
                spQuery.Query = string.Format("<Where><Eq><FieldRef Name='Id'/><Value Type='Text'>{0}</Value></Eq></Where>", termId);
                SPListItemCollection items = list.GetItems(spQuery);

                // Only exactly one matching row gives a value; zero or several rows give 0.
                if (items.Count == 1)
                {
                    // int.Parse throws when the stored value is empty or not a number.
                    ret = int.Parse(Convert.ToString(items[0]["vLabel"]));
                }
            }

            return ret;
        }
        #endregion
    }
}
