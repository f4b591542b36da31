namespace solreDor.Instructions.BO
{
    /// <summary>
    /// One named value of a document, as the download spider's stamp ("DownloadSpider", the time).
    /// </summary>
    public class Metadata
    {
        public string Key;

        public string Value;
    }
}
