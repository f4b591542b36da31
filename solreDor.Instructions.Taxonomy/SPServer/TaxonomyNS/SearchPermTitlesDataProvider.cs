namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    using System;
    using System.Collections.Generic;
    using Microsoft.SharePoint;

    /// <summary>
    /// The count of subordinate terms kept in the list that the root web's TermConstants.TaskList
    /// property names: one row a term, its nTermId beginning with the ids of the terms above it.
    /// </summary>
    public static class SearchPermTitlesDataProvider
    {
        /// <summary>
        /// The counts held by the rows of the term and of the terms below it, before the term's
        /// own row, when its title is no longer the term's path (its label changed), is given
        /// that path and the number of rows below it; none without that list.
        /// </summary>
        public static int[] FindAndUpdateNumberOfSubordinateTermsIfLabelChanged(SPSite site, string termSetName, string termPath, string customSortOrder, string termId, bool isAvailableForTagging, string useDottedNumberIdInLabel)
        {
            List<int> before = new List<int>();
            SPWeb web = site.RootWeb;
            if (!web.Properties.ContainsKey(TermConstants.TaskList))
            {
                return before.ToArray();
            }
            SPList list = web.Lists.GetList(new Guid(web.Properties[TermConstants.TaskList]), false);
            SPQuery query = new SPQuery();
            query.Query = "<Where><BeginsWith><FieldRef Name=\"nTermId\" /><Value Type=\"Text\">" + termId + "</Value></BeginsWith></Where>";
            SPListItemCollection rows = list.GetItems(query);
            foreach (SPListItem row in rows)
            {
                before.Add(Convert.ToInt32(row[TermConstants.NoOfSubordinateTerms]));
                if (Convert.ToString(row["nTermId"]) == termId && Convert.ToString(row["Title"]) != termPath)
                {
                    row["Title"] = termPath;
                    row[TermConstants.NoOfSubordinateTerms] = rows.Count - 1;
                    row.Update();
                }
            }
            return before.ToArray();
        }
    }
}
