namespace solreDor.Instructions.Taxonomy
{
    using Microsoft.SharePoint.Taxonomy;
    using solreDor.Instructions.DTO;

    /// <summary>
    /// Offline copies (DTOs) of live taxonomy items.
    /// </summary>
    public static class TaxonomyHelper
    {
        /// <summary>
        /// The term as an SPTerm, without the terms below it; the label is the term's last one
        /// (its other label when it has one, else its name).
        /// </summary>
        public static object GetOfflineItem(Term term)
        {
            return new SPTerm
            {
                Id = term.Id,
                Name = term.Name,
                Label = term.Labels[term.Labels.Count - 1].Value,
                IsAvailableForTagging = term.IsAvailableForTagging,
                CustomSortOrder = term.CustomSortOrder
            };
        }

        /// <summary>
        /// The term set as an SPTermSet, without its terms.
        /// </summary>
        public static object GetOfflineItem(TermSet termSet)
        {
            return new SPTermSet { Id = termSet.Id, Name = termSet.Name, Label = termSet.Name };
        }
    }
}
