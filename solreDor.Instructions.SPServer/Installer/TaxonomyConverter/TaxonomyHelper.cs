/*
 * Turns raw field text into managed metadata terms and writes them into a taxonomy field on a
 * SharePoint list item. SetTaxonomyField splits the raw value with ExplodeRaw and creates any
 * missing term through CreateTax. It then calls the full SetValues, which finds each name in the
 * field's term set, builds the new field value and, when asked, saves, checks in, publishes and
 * approves the item. The shorter SetValues overload resolves the term store and term set itself
 * and logs failures instead of throwing. GetTermStore replaces the shared session field on every
 * call.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;
using solreDor.Instructions;
using solreDor.Logs;

namespace Installer.TaxonomyConverter
{
    /// <summary>
    /// Logging goes through Warn, LogMessage, LogException and Trace, which come from LoggedClass.
    /// </summary>
    public class TaxonomyHelper : LoggedClass
    {
        /// <summary>
        /// A new session is created by each GetTermStore call; no other method reads it.
        /// </summary>
        private TaxonomySession session;

        /// <summary>
        /// Parses the raw text as a multi-choice value and returns a flat list of names in choice
        /// order, each passed through FixSpecialCharToProper, with duplicates kept. rawValue must
        /// be non-null because ToString is called on it.
        /// </summary>
        internal List<string> ExplodeRaw(object rawValue)
        {
            var list = new List<string>();
            SPFieldMultiChoiceValue multis = new SPFieldMultiChoiceValue(rawValue.ToString());
            for (int x = 0; x < multis.Count; x++)
            {
                string currValue = multis[x];
                // Values starting with "0;#" or "-1;#" are lookup-style pairs, so every part
                // between '#' separators after the id part becomes its own entry.
                if (currValue.StartsWith("0;#") || currValue.StartsWith("-1;#"))
                {
                    // RemoveEmptyEntries drops the empty piece that ";#" leaves, so "-1;#Red"
                    // yields "-1;" and "Red", and only "Red" is kept.
                    var items = currValue.Split(new string[] { "#" }, StringSplitOptions.RemoveEmptyEntries);
                    items.Skip(1).ToList().ForEach(q => list.Add(q.FixSpecialCharToProper()));
                }
                else
                {
                    // Plain choices are kept whole, including any '#' they contain.
                    list.Add(currValue.FixSpecialCharToProper());
                }
            }
            return list;
        }

        /// <summary>
        /// Returns at once for an empty list. Otherwise it resolves the store and set from the
        /// field's ids and delegates to the full overload. An exception is logged with the item id,
        /// the file path and the joined values, and is not rethrown, so the caller is not told of
        /// the failure.
        /// </summary>
        public void SetValues(List<string> objVal, SPListItem li, SPSite site, TaxonomyField dest, bool autoSave, bool createTermsIfNotFound)
        {
            if (objVal.Count == 0) { return; }
            try
            {
                var termStore = this.GetTermStore(site, dest.TermStoreId);
                var termSet = this.GetTermSet(termStore, dest.TermSetId);
                li = this.SetValues(objVal, li, site, dest, termStore, termSet, autoSave, createTermsIfNotFound);
            }
            catch (Exception ex)
            {
                if (li == null)
                {
                    this.Warn("Item could not be converted");
                }
                else
                {
                    string url = li.ID.ToString();
                    // Aggregate is safe here because the empty list returned earlier;
                    // ["Red","Blue"] gives "Red, Blue".
                    string val = objVal.Aggregate((i, j) => i + ", " + j);
                    if (li.File != null)
                    {
                        url += " FilePath: " + li.File.ServerRelativeUrl + ".";
                    }
                    this.LogException("Field: {0} Values: {1}", url, val);
                }
                this.LogException(ex);
            }
        }

        /// <summary>
        /// Looks up or creates a term for each name, collects the values, then writes them in one
        /// of two ways. A multi-value field gets the whole collection, while a single-value field
        /// gets a lookup string plus its hidden text field. The item is saved only when AutoSave is
        /// set, and the same item is returned.
        /// </summary>
        public SPListItem SetValues(List<string> objVal, SPListItem li, SPSite site, TaxonomyField dest, TermStore termStore, TermSet termSet, bool AutoSave, bool createTermsIfNotFound)
        {
            // Starts empty and bound to dest. It is then replaced by a stored non-empty
            // collection, or seeded with a stored single value; a stored empty collection leaves
            // it empty.
            TaxonomyFieldValueCollection currentValue = new TaxonomyFieldValueCollection(dest);
            if (li[dest.Id] != null && !string.IsNullOrEmpty(li[dest.Id].ToString()))
            {
                object val = li[dest.Id];
                if (val != null)
                {
                    if (val is TaxonomyFieldValueCollection && (val as TaxonomyFieldValueCollection).Count > 0)
                    {

                        TaxonomyFieldValueCollection av = val as TaxonomyFieldValueCollection;
                        currentValue = av;
                    }
                    else if (val is TaxonomyFieldValue)
                    {
                        currentValue.Add(val as TaxonomyFieldValue);
                    }
                }
                else
                {
                    LogMessage("dest: {0} cannot set a null value", dest.Correct());
                }

            }
            else
            {
                LogMessage("dest: {0} has no current value", dest.Correct());
            }
            // On lists that force checkout the file must be checked out before saving, unless
            // there is nothing to save; a failed checkout is only logged and the update is still
            // tried.
            bool isCheckedOut = li.ParentList.ForceCheckout;
            if (isCheckedOut)
            {
                if (li.File.CheckOutStatus == SPFile.SPCheckOutStatus.None && (objVal == null || objVal.Count > 0))
                {
                    try
                    {
                        li.File.CheckOut();
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                    }
                }
            }
            string finalOutput = "";
            string finalOutputParsed = "";
            List<Term> resultTerms = new List<Term>();
            string objValstr = string.Empty;
            if (objVal == null)
            {
                objValstr += "objVal is null ";
            }
            else
            {
                objValstr = string.Join(", ", objVal);
                List<string> aggregatedValue = objVal;
                // Returns before any save; no checkout was done above for it.
                if (aggregatedValue.Count == 0) { return li; }
                foreach (string value in objVal)
                {
                    string curr = value;
                    // Names that come out empty after FixSpecialCharToProper are skipped and
                    // produce no warning.
                    if (string.IsNullOrEmpty(curr.FixSpecialCharToProper())) { continue; }

                    // Matching and creation both use the FixSpecialCharToProper form.
                    Term termByID = termSet.GetAllTerms().FirstOrDefault(i => i.Name == curr.FixSpecialCharToProper());

                    if (termByID == null)
                    {
                        if (createTermsIfNotFound)
                        {
                            // A created term is committed at once, so there is one CommitAll per
                            // new term, and it is created with language 1033 under the fixed name.
                            termByID = termSet.CreateTerm(curr.FixSpecialCharToProper(), 1033);
                            termStore.CommitAll();
                        }
                    }

                    if (termByID == null)
                    {
                        this.Warn(string.Format("Could not find term: {0}", curr));
                        continue;
                    }
                    else
                    {
                        resultTerms.Add(termByID);
                        // The label has the form first label, InternalSeparator, term GUID, which
                        // PopulateFromLabelGuidPair parses; for example "Red" followed by the
                        // separator and the GUID.
                        string label = termByID.Labels[0].Value + BaseCommands.InternalSeparator + termByID.Id.ToString();

                        TaxonomyFieldValue newSingle = new TaxonomyFieldValue(dest);
                        newSingle.PopulateFromLabelGuidPair(label);

                        // The value is added only when Contains does not report it as already
                        // present in currentValue.
                        if (!currentValue.Contains(newSingle))
                        {
                            currentValue.Add(newSingle);
                        }

                        // Passing a limit of 1 returns at most one WSS id; if the term has none
                        // yet, the id stays -1 below.
                        int[] termIDToMap = TaxonomyField.GetWssIdsOfTerm(site, termStore.Id, termSet.Id, termByID.Id, true, 1);

                        int termToMapStr = -1;
                        if (termIDToMap.Length > 0)
                            termToMapStr = termIDToMap[0];
                        // finalOutputParsed, the hidden text, holds the term text alone, e.g.
                        // "Red|{guid}"; finalOutput uses the real WSS id, e.g. ";#12;#Red|{guid}".
                        finalOutputParsed += string.Format(";#{0}{1}{{{2}}}", termByID.Labels[0].Value, BaseCommands.InternalSeparator, termByID.Id.ToString());
                        finalOutput += string.Format(";#{0};#{1}{2}{{{3}}}", termToMapStr, termByID.Labels[0].Value, BaseCommands.InternalSeparator, termByID.Id.ToString());
                        // For a single-value field only the first name that resolves to a term is
                        // used; the rest are never looked up.
                        if (!dest.AllowMultipleValues) break;
                    }
                }
            }


            // TrimStart strips any leading ';' and '#' characters, so ";#12;#Red|{guid}" becomes
            // "12;#Red|{guid}" and an empty string stays empty.
            finalOutput = finalOutput.TrimStart(";#".ToCharArray());

            LogMessage(string.Format("List item: {0} : {1} {2} {3} {4}", finalOutput, li.UniqueUrl(), li.ID.ToString(), objValstr, dest.Correct()));
            // A multi-value field keeps the earlier values because currentValue started from them,
            // and GetValidatedString is only logged. A single-value field is overwritten with
            // finalOutput, so whatever was stored before is dropped.
            if (dest.AllowMultipleValues)
            {
                string values = dest.GetValidatedString(currentValue);
                this.LogMessage("Multivalue: {0}", values);
                dest.SetFieldValue(li, currentValue);
            }
            else
            {
                li[dest.Id] = finalOutput;
                li[dest.TextField] = finalOutputParsed.TrimStart(";#".ToCharArray());
            }
            if (AutoSave)
            {
                try
                {
                    // If Update throws, SafeSystemUpdate is tried instead, and its own exceptions
                    // are not caught here.
                    li.Update();
                }
                catch
                {
                    li.SafeSystemUpdate();
                }
                if (isCheckedOut)
                {
                    try
                    {
                        // If check-in fails, a publish is tried anyway, and an exception from that
                        // Publish leaves this method.
                        li.File.CheckIn("commiting taxonomy transform", SPCheckinType.OverwriteCheckIn);
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                        li.File.Publish("commiting taxonomy transform (attempting to publish anyway)");
                    }
                }

                // These steps run whenever minor versions or moderation are on, whether or not
                // this method checked the file out. A Publish failure skips Approve and is only
                // logged.
                try
                {
                    if (li.ParentList.EnableMinorVersions)
                    {
                        li.File.Publish("commiting taxonomy transform (publish ignorant approach)");
                    }
                    if (li.ParentList.EnableModeration)
                    {
                        li.File.Approve("commiting taxonomy transform (approval ignorent approach)");
                    }
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }


            }

            return li;
        }

        /// <summary>
        /// Runs the whole path with AutoSave on and term creation off, because CreateTax has
        /// already added every missing name.
        /// </summary>
        public void SetTaxonomyField(object rawValue, SPListItem li, TaxonomyField dest, SPSite site)
        {
            var termStore = this.GetTermStore(site, dest.TermStoreId);
            var termSet = this.GetTermSet(termStore, dest.TermSetId);
            List<string> values = this.ExplodeRaw(rawValue);
            values.ForEach(v => this.CreateTax(v, termStore, termSet, site));
            this.SetValues(values, li, site, dest, termStore, termSet, true, false);
        }

        /// <summary>
        /// Searches only the top-level terms of the set by exact name, unlike the GetAllTerms
        /// search in SetValues. On a miss it creates and commits a term with language 1033.
        /// </summary>
        public Term GetOfficeTerm(string title, TermSet termSet, TermStore termStore)
        {
            Term term = termSet.Terms.FirstOrDefault(i => i.Name == title);
            if (term == null)
            {
                term = termSet.CreateTerm(title, 1033);
                termStore.CommitAll();
            }
            return term;
        }

        /// <summary>
        /// Exceptions from the store indexer are logged and rethrown, and a null store becomes an
        /// Exception, so a returned store is never null.
        /// </summary>
        public TermStore GetTermStore(SPSite site, Guid termStoreId)
        {
            session = new TaxonomySession(site);
            TermStore termStore = null;
            try
            {
                termStore = session.TermStores[termStoreId];
            }
            catch (Exception)
            {
                this.Warn(string.Format("Term store {0} could not be loaded", termStoreId.ToString()));
                throw;
            }
            if (termStore == null)
            {
                throw new Exception("Term store not found");
            }
            return termStore;
        }

        internal TermSet GetTermSet(TermStore termStore, Guid termSetId)
        {
            // No null check is made here, so a missing term set is returned as null to the caller.
            TermSet termSet = termStore.GetTermSet(termSetId);
            return termSet;
        }

        internal void CopySettingsFromParent(SPSite site, Term term)
        {
            this.CheckTermCodes(site, term);
            int wssId = this.AddTermToWss(site, term, false);
            this.CheckTermCodes(site, term);
        }

        internal void CheckTermCodes(SPSite site, Term term)
        {
            int[] wssIds = TaxonomyField.GetWssIdsOfTerm(site, term.TermStore.Id, term.TermSet.Id, term.Id, true, 1);
            string info = string.Format("{0}: {1}", term.Name, this.GetTaxonomyCodes(site.RootWeb, term.Id));
        }

        /// <summary>
        /// Uses reflection to call the non-public static TaxonomyField.AddTaxonomyGuidToWss(SPSite,
        /// Term, bool). It returns -1 when no such method exists, and exceptions from the call
        /// arrive wrapped in TargetInvocationException.
        /// </summary>
        internal int AddTermToWss(SPSite site, Term term, bool isKeywordField)
        {
            int wssId = -1;
            MethodInfo method = typeof(TaxonomyField).GetMethod("AddTaxonomyGuidToWss",
                BindingFlags.NonPublic | BindingFlags.Static,
                null,
                new Type[] { typeof(SPSite), typeof(Term), typeof(bool) },
                null);
            if (method != null)
            {
                wssId = (int)method.Invoke(null, new object[] { site, term, isKeywordField });
            }
            return wssId;
        }

        /// <summary>
        /// Finds the list whose id is stored in the web property "ConverterLogTax" and looks for an
        /// item whose OriginalGuid text equals termId. It returns that item's ID only on exactly
        /// one match, and -1 when the property is missing or there are zero or several matches.
        /// </summary>
        internal int GetTaxonomyCodes(SPWeb web, Guid termId)
        {
            int returnID = -1;
            if (web.Properties.ContainsKey("ConverterLogTax"))
            {
                Guid guid = new Guid(web.Properties["ConverterLogTax"]);
                var list = web.Lists[guid];
                var query = new SPQuery();
                // The Guid is formatted in its default lowercase, hyphenated form without braces,
                // so OriginalGuid must be stored the same way to match.
                query.Query = String.Format(@"<Where><Eq><FieldRef Name=""OriginalGuid"" /><Value Type=""Text"">{0}</Value></Eq></Where>", termId);
                var items = list.GetItems(query);
                if (items.Count == 1)
                {
                    returnID = items[0]["ID"].ToString().IntParse();
                }
            }
            return returnID;
        }

        /// <summary>
        /// Creates nothing if any term in the set already carries objVal as a label; otherwise it
        /// adds one with language 1033.
        /// </summary>
        private void CreateTax(string objVal, TermStore store, TermSet parentSet, SPSite site)
        {
            var term = parentSet.GetTerms(objVal, false);
            if (term.Count > 0)
            {
                this.LogMessage(objVal + " already exists");
                return;
            }
            // The new term is committed before its settings are copied and the item refers to it.
            Term toAdd = parentSet.CreateTerm(objVal, 1033);
            store.CommitAll();
            this.Trace(string.Format("Creating: {0}", toAdd.Name));
            this.CopySettingsFromParent(site, toAdd);
        }
    }
}
