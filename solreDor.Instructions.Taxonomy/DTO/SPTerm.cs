/*
 * Holds a serializable snapshot of a SharePoint taxonomy term or term set as a tree, where each
 * node carries its own identity and display data and its child nodes sit in Terms. The GetSPTerm
 * overloads build the tree depth-first: each node's own data comes from
 * TaxonomyHelper.GetOfflineItem, then a recursive copy of every child term is appended. The Term
 * constructor copies such a result, and GetAllTerms flattens the tree back out.
 */
namespace solreDor.Instructions.DTO
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;

    using solreDor.Instructions.Taxonomy;

    [Serializable]
    [XmlInclude(typeof(SPTermSet))]
    public class SPTerm
    {
        public bool IsAvailableForTagging;
        public string LegacyGroup;
        public List<SPTerm> Terms;

        /// <summary>
        /// These defaults make a new node taggable, give it an empty legacy group and an empty
        /// child list to add to.
        /// </summary>
        public SPTerm()
        {
            this.IsAvailableForTagging = true;
            this.LegacyGroup = string.Empty;
            this.Terms = new List<SPTerm>();
        }

        /// <summary>
        /// A copy of the term with the whole subtree below it (as GetSPTerm).
        /// </summary>
        public SPTerm(Microsoft.SharePoint.Taxonomy.Term term) : this()
        {
            SPTerm copy = GetSPTerm(term);
            this.Id = copy.Id;
            this.Name = copy.Name;
            this.Label = copy.Label;
            this.CustomSortOrder = copy.CustomSortOrder;
            this.IsAvailableForTagging = copy.IsAvailableForTagging;
            // Owner, LegacyGroup and LegacyId are not copied and keep this constructor's defaults;
            // Terms is the copy's own list object.
            this.Terms = copy.Terms;
        }

        public string CustomSortOrder { get; set; }
        public static SPTerm GetSPTerm(Microsoft.SharePoint.Taxonomy.Term term)
        {
            var sptermresult = TaxonomyHelper.GetOfflineItem(term) as SPTerm;

            var innerterms = term.Terms;
            // Children are added in the order the term lists them, and the recursion goes as deep
            // as the subtree.
            innerterms.ToList().ForEach((t)=>
            {
                sptermresult.Terms.Add(SPTerm.GetSPTerm(t));
            });

            return sptermresult;
        }

        public static SPTerm GetSPTerm(Microsoft.SharePoint.Taxonomy.TermSet termSet)
        {
            // Only the root comes from the term set; every child below it goes through the Term
            // overload.
            var sptermresult = TaxonomyHelper.GetOfflineItem(termSet) as SPTerm;

            var innerterms = termSet.Terms;
            innerterms.ToList().ForEach((t)=>
            {
                sptermresult.Terms.Add(SPTerm.GetSPTerm(t));
            });

            return sptermresult;
        }

        public Guid Id { get; set; }
        public string Name { get; set; }
        
        /// <summary>
        /// Yields the subtree in pre-order, without this node itself: for A with children B
        /// (holding C) and D, it yields B, C, D.
        /// </summary>
        public IEnumerable<SPTerm> GetAllTerms()
        {
            foreach (var t in this.Terms)
            {
                yield return t;
                var innerTerms = t.GetAllTerms();
                foreach (var descendant in innerTerms)
                {
                    yield return descendant;
                }
            }
        }

        public string Label { get; set; }
        public string Owner { get; set; }
        public string LegacyId { get; set; }
    }
}
