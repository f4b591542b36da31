namespace solreDor.Instructions.SPServer.Helpers
{
    public static class FileExtension
    {
        public const string ASPX = ".aspx";

        /// <summary>
        /// The extension of a downloaded page, taken off a page's name.
        /// </summary>
        public const string PAGE = ".html";
    }
}
