namespace solreDor.Instructions.SPServer.TaxonomyNS
{
    /// <summary>
    /// The names and values the term store helpers share.
    /// </summary>
    public static class TermConstants
    {
        /// <summary>The language (LCID) terms are created in.</summary>
        public const int Lcid = 1033;

        public const string CouldNotFindTermStore = "Could not find the term store.";

        /// <summary>"1" when terms are labelled with their dotted number id.</summary>
        public const string UseDottedNumberIdInLabel = "0";

        /// <summary>The root web property holding the id of the list that counts the subordinate terms.</summary>
        public const string TaskList = "TaskList";

        /// <summary>That list's field holding the number of subordinate terms.</summary>
        public const string NoOfSubordinateTerms = "NoOfSubordinateTerms";
    }
}
