namespace solreDor.Instructions.BO
{
    using System.Collections.Generic;

    /// <summary>
    /// A document met by the download spider: where it came from and the addresses it was
    /// redirected through.
    /// </summary>
    public class DownloadDocument
    {
        public string SourceUrl = string.Empty;

        public List<string> Redirects = new List<string>();
    }
}
