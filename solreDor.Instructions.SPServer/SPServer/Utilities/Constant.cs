namespace solreDor.Instructions.SPServer.Utilities
{
    public static class Constant
    {
        /// <summary>
        /// The site pages list (its URL below the web), where the migration leaves a stub of each page.
        /// </summary>
        public const string SPListSitePages = "SitePages";
    }
}
