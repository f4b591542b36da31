/*
 * Holds one term set together with its group and term store, so a chosen list row can be traced
 * back to them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.SharePoint.Taxonomy;

namespace solreDor.Instructions.DTO
{
    public class SPTermSetItem
    {
        public TermSet TermSet;
        public string Name;
        public Group Group;
        public TermStore TermStore;

        public override string ToString()
        {
            // Needs TermStore, Group and TermSet set; gives e.g. "Store : Group : Set".
            return String.Format("{0} : {1} : {2}", TermStore.Name, Group.Name, TermSet.Name);
        }

    }
}
