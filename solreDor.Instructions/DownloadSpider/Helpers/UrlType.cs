namespace solreDor.Instructions.DownloadSpider.Helpers
{
    public enum UrlType
    {
        /// <summary>
        /// FullUrl is 0 and the default; FullPath is implicitly 1.
        /// </summary>
        FullUrl = 0,
        FullPath,
        /// <summary>
        /// All (or NonStrict) keeps each link as it resolves, with its query and fragment; Absolute
        /// and Migration are other names of FullUrl and FullPath.
        /// </summary>
        All,
        NonStrict = All,
        Absolute = FullUrl,
        Migration = FullPath,
    }
}
