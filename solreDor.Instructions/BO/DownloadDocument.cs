namespace solreDor.Instructions.BO
{
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using solreDor.Instructions.DownloadSpider.BO;

    /// <summary>
    /// A document met by the download spider: where it came from and the addresses it was
    /// redirected through.
    /// </summary>
    public class DownloadDocument
    {
        public string SourceUrl = string.Empty;

        public List<string> Redirects = new List<string>();

        /// <summary>
        /// Where the spider saved the document.
        /// </summary>
        public string LocalFilePath = string.Empty;

        /// <summary>
        /// The Content-Type header it was served with ("Unknown" when there was none).
        /// </summary>
        public string ContentType = string.Empty;

        /// <summary>
        /// The download's error text, or the serialized exception.
        /// </summary>
        public string Error = string.Empty;

        public DocumentAction Action;

        public SourceStateEnum SourceState;

        /// <summary>
        /// The links found on the page.
        /// </summary>
        public List<string> Links = new List<string>();

        public List<Metadata> MetaData = new List<Metadata>();

        /// <summary>
        /// The page's HTML when it is held in memory rather than in LocalFilePath.
        /// </summary>
        public string Content;

        [JsonIgnore]
        public string FullUrl
        {
            get { return SourceUrl; }
        }

        [JsonIgnore]
        public string SourceName
        {
            get { return SourceUrl; }
        }

        /// <summary>
        /// The last segment of the source address's path ("c.html" for http://h/b/c.html).
        /// </summary>
        [JsonIgnore]
        public string Filename
        {
            get { return SourcePath.Substring(SourcePath.LastIndexOf('/') + 1); }
        }

        /// <summary>
        /// The folder of the source address's path ("/b" for http://h/b/c.html).
        /// </summary>
        [JsonIgnore]
        public string FolderName
        {
            get { return SourcePath.Substring(0, Math.Max(SourcePath.LastIndexOf('/'), 0)); }
        }

        private string SourcePath
        {
            get
            {
                Uri uri;
                return Uri.TryCreate(SourceUrl ?? string.Empty, UriKind.Absolute, out uri) ? Uri.UnescapeDataString(uri.AbsolutePath) : SourceUrl ?? string.Empty;
            }
        }

        /// <summary>
        /// What a download adds to the document to be inserted with it: its metadata.
        /// </summary>
        public List<Metadata> GetInsertables()
        {
            return MetaData;
        }

        public void CopyChildrenFromRespProps(List<Metadata> insertables)
        {
            if (insertables != null && insertables != MetaData)
                MetaData.AddRange(insertables);
        }
    }
}
