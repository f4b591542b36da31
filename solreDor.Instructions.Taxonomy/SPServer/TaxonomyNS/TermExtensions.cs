namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    using Microsoft.SharePoint.Taxonomy;

    public static class TermExtensions
    {
        /// <summary>
        /// The names of the term's parents and of the term, from the top: "France;Paris".
        /// </summary>
        public static string GetTermPathFromHierarchy(this Term term)
        {
            return term.Parent == null ? term.Name : term.Parent.GetTermPathFromHierarchy() + ";" + term.Name;
        }

        /// <summary>
        /// The path with the term set's name before it: "Pays;France;Paris".
        /// </summary>
        public static string GetFullPath(this Term term)
        {
            return term.TermSet.Name + ";" + term.GetTermPathFromHierarchy();
        }
    }
}
