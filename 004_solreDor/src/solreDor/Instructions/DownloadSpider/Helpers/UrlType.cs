namespace solreDor.Instructions.DownloadSpider.Helpers
{
    public enum UrlType
    {
        /// <summary>
        /// FullUrl is 0 and the default; FullPath is implicitly 1.
        /// </summary>
        FullUrl = 0,
        FullPath,
    }
}
