namespace solreDor.Instructions.DownloadSpider.Helpers
{
    public static class PublishingPageHelper
    {
        /// <summary>
        /// The pages library of a publishing web.
        /// </summary>
        public const string STR_PagesLibrary = "Pages";
    }
}
