/*
 * Crawls web pages into a local folder, keeping a list of DownloadDocument entries that records
 * each URL's state. Run creates the folder, optionally reloads a saved list from
 * DownloadDocumentPath, and queues the start URLs. It then repeatedly takes the first Queued
 * entry, downloads it through the shared ResourceHelper and saves the bytes under a unique file
 * name. For HTML pages it extracts links, filters them by extension and host, and queues the new
 * ones. Only Queued entries are fetched, and the list is written back at the end, so a later run
 * with the same path continues from where this one stopped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.XPath;
using solreDor.Instructions.BO;
using System.Linq;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.DownloadSpider.BO;
using solreDor.Instructions.DownloadSpider.Helpers;

namespace solreDor.Instructions.Download
{
    /// <summary>Downloads an entire URL, stores it as a file. Optionally follows links</summary>
    public class DownloadSiteInstruction : AbstractInstruction
    {
        /// <summary>
        /// Start URLs; AddInitialDocument normalizes each one through GetFullUrl and queues it once
        /// at the start of Run.
        /// </summary>
        public List<string> UrlsToCrawl = new List<string>();

        /// <summary>
        /// Extensions, in the form GetResourceExtensionType returns them, whose links are dropped
        /// before queuing; List.Contains compares exactly, so case must match.
        /// </summary>
        public List<string> ExtensionsToIgnore = new List<string>();

        /// <summary>
        /// With SameDomain or SubDirectory, each parsed page's Links receive the filtered links
        /// found in it; with any other value Links are left alone. Queuing of found links does not
        /// depend on this setting.
        /// </summary>
        public EnumProp<InternalLinksActions> InternalLinks = new EnumProp<InternalLinksActions>(InternalLinksActions.None);

        /// <summary>
        /// Substring patterns matched against a link's host; a link survives only if its host
        /// contains at least one of them, so an empty list drops every found link.
        /// </summary>
        public List<string> HostsToCrawl = new List<string>();

        /// <summary>
        /// One helper serves every request, so a handler set through SetPreDownloadHandler applies
        /// to all downloads.
        /// </summary>
        ResourceHelper resourceHelper = new ResourceHelper();
        /// <summary>
        /// Crawl state, one entry per source URL; entries move from Queued to Downloaded or Error,
        /// and Run may replace the whole list with a deserialized one.
        /// </summary>
        List<DownloadDocument> documents = new List<DownloadDocument>();

        private string localDirectory = string.Empty;
        public string LocalDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(localDirectory))
                {
                    // The first read fixes the folder name to the current time (digits only, a
                    // folder name on any system), and later reads return that same value, so one
                    // run writes into one folder.
                    localDirectory = DateTime.Now.ToString("yyyyMMddHHmmss");
                }

                return localDirectory;
            }
            set
            {
                localDirectory = value;
            }
        }
        /// <summary>
        /// When this names an existing file, Run starts from the list stored there; Run also writes
        /// the list here at the end and sometimes during the crawl.
        /// </summary>
        public string DownloadDocumentPath = "";
        
        public override void Run()
        {
            // A relative name such as the timestamp default resolves against the process's current
            // directory.
            DirectoryInfo folder = new DirectoryInfo(LocalDirectory);
            if (!folder.Exists)
            {
                LogMessage(this, "Local folder {0} doesn't already exist, creating now.".FormatWith(LocalDirectory));
                folder.Create();
            }

            // Loading comes before seeding, so start URLs already in the saved list are not added
            // again.
            if (!string.IsNullOrEmpty(DownloadDocumentPath) && File.Exists(DownloadDocumentPath))
            {
                documents = Serializer.Deserialize(documents.GetType(), File.ReadAllText(DownloadDocumentPath)) as List<DownloadDocument>;
            }

            UrlsToCrawl.ForEach(AddInitialDocument);
            DownloadDocument document = null;
            // Each pass takes the earliest Queued entry in list order, and new links are appended,
            // so pages are fetched breadth-first.
            while (IsNextUrl(this))
            {
                document = documents.FirstOrDefault(x => x.Action == DocumentAction.Queued);
                try {
                    if (document == null)
                        break;

                    LogMessage(this, "{0} downloads remaining. Downloading {1}".FormatWith(documents.Count(x => x.Action == DocumentAction.Queued), document.SourceUrl));
                    // A redirect onto a known URL can return a different entry than the one passed
                    // in; the rest of the pass works on the returned one.
                    document = ProcessDocument(document, LocalDirectory, documents);

                    // A Good SourceState can come from a file saved in this call or earlier, and
                    // the page is parsed from that file on disk.
                    if (document.Action == DocumentAction.Downloaded
                        && document.ContentType.ToLower().Contains("html")
                        && document.SourceState == SourceStateEnum.Good)
                    {
                        //query the doc for the links or images we need to download
                        Dictionary<string, string> urlsToDownload = resourceHelper.GetDictionaryTagsToDownload(document.SourceUrl, File.ReadAllText(document.LocalFilePath), UrlType.All);

                        // A fragment names a place in a page, not a page: links are queued without it.
                        var urls = urlsToDownload.Values.Select(u => u.Split('#')[0]).Distinct().ToList();
                        // The filter prunes urls in place and returns that same list, so from here
                        // on urls and urlsToCrawl hold the same filtered links.
                        var urlsToCrawl = NonCrossDomainUrlsToDownload(urls);

                        if (InternalLinks.Value == InternalLinksActions.SameDomain)
                            document.Links.AddRange(urls);
                        else if (InternalLinks.Value == InternalLinksActions.SubDirectory)
                            document.Links.AddRange(urlsToCrawl);

                        // Matching is by exact SourceUrl string, so a difference in case or a
                        // trailing slash creates a separate entry.
                        foreach (var link in urlsToCrawl)
                        {
                            var item = GetDocumentsBySourceUrl(link, documents).FirstOrDefault();
                            if (item == null)
                            {
                                var newDocument = new DownloadDocument() { SourceUrl = link, Action = DocumentAction.Queued };
                                documents.Add(newDocument);
                            }
                        }

                        //periodically persist
                        if (DateTime.Now.Second == 0)
                            File.WriteAllText(DownloadDocumentPath, Serializer.Serialize(documents));
                    }
                }catch(Exception error)
                {
                    // An error raised after ProcessDocument leaves the page marked Downloaded, so
                    // it is not retried and its links from this pass are not queued.
                    LogMessage(this, "Error processing {0}".FormatWith(document.SourceUrl));
                    LogException(this, error);

                }
            }

            // The final save runs however the loop ends, including when IsNextUrl stops it with
            // entries still Queued, so those stay for a later run.
            var json = Serializer.Serialize(documents);
            try
            {
                File.WriteAllText(DownloadDocumentPath, json);
            }
            catch (Exception ex)
            {
                LogException(this, ex);
            }
        }

        /// <summary>
        /// Iterates over a distinct copy because removing from the list being enumerated would
        /// throw. A link is dropped on the first matching test: a suffix substring, an ignored
        /// extension, or a host that matches no pattern.
        /// </summary>
        private List<string> NonCrossDomainUrlsToDownload(List<string> urls)
        {
            List<string> urlsCopy = urls.Distinct().ToList();

            foreach (var url in urlsCopy)
            {
                string extensionName = string.Empty;
                if (url.Contains(".css"))
                {
                    urls.Remove(url);
                }
                else if (url.Contains(".js"))
                {
                    urls.Remove(url);
                }
                else if (url.Contains(".png"))
                {
                    urls.Remove(url);
                }
                else
                {
                    try
                    {
                        extensionName = resourceHelper.GetResourceExtensionType(url);
                    }
                    catch (Exception ex)
                    {
                        LogMessage(this, "{0} getting extension of {1}".FormatWith(ex.Message, url));
                        LogException(this, ex);
                        // The rethrow ends filtering for the whole page and reaches the catch in
                        // Run.
                        throw;
                    }
                    if (ExtensionsToIgnore.Contains(extensionName))
                        urls.Remove(url);
                    else if (HostsToCrawl.FirstOrDefault(host => resourceHelper.GetHost(url).Contains(host)) == null)
                        urls.Remove(url);
                }
            }
            return urls;
        }

        /// <summary>
        /// Needs to be called before Run to affect its downloads.
        /// </summary>
        public void SetPreDownloadHandler(PrepareClientHandler handler)
        {
            resourceHelper.SetPreDownloadHandler(handler);
        }

        /// <summary>
        /// Lazy query with exact string equality; callers take only the first match.
        /// </summary>
        IEnumerable<DownloadDocument> GetDocumentsBySourceUrl(string sourceUrl, List<DownloadDocument> documentList)
        {
            return documentList.Where(x => x.SourceUrl == sourceUrl);
             
        }
        

	/// <summary>
	/// Downloads one Queued entry into dir, with no redirect handling or SourceState tracking;
	/// other entries come back unchanged. Each attempted download appends a timestamp metadata
	/// entry.
	/// </summary>
	public DownloadDocument ProcessDocument(DownloadDocument document, string dir)
	{
	    if (document.Action != DocumentAction.Queued) return document;

	    document.Error = string.Empty;

	    try
	    {
		Uri responseUri = null;

		byte[] docBytes;
		string contentType;
		string statusCode;

		if (resourceHelper.TryDownloadResource(document.SourceUrl, out contentType, out docBytes, out statusCode, out responseUri))
		{
		    document.Action = DocumentAction.Downloaded;
		    // GetFilePath picks a name not yet on disk, so repeated file names get a numeric
		    // prefix.
		    document.LocalFilePath = GetFilePath(document.SourceUrl, dir);

		    try
		    {
		        File.WriteAllBytes(document.LocalFilePath, docBytes);
		    }
		    catch (Exception)
		    {
		        LogMessage(this, "Could not save file: {0} ByteLength {1} from {2}".FormatWith(document.LocalFilePath, docBytes.Length, document.SourceUrl));
		        // The rethrow reaches the outer catch, which marks the entry Error and stores the
		        // serialized exception.
		        throw;
		    }
		}
		else
		    document.Action = DocumentAction.Error;

		document.MetaData.Add(new Metadata
		{
		    Key = "DownloadSpider",
		    Value = DateTime.Now.ToUniversalTime().ToLongDateString() + " " + DateTime.Now.ToUniversalTime().ToLongTimeString()
		});

		// On success Error also receives the status code text, so a non-empty Error alone does not
		// mean failure.
		document.Error = statusCode;
		document.ContentType = contentType;
	    }
	    catch (Exception ex)
	    {
		LogException(this, ex);
		document.Action = DocumentAction.Error;
		document.Error = Serializer.Serialize(ex);
	    }

            return document;
	}

	/// <summary>
	/// Used by Run. It may remove the passed entry from downloadDocuments and return another entry
	/// instead.
	/// </summary>
	private DownloadDocument ProcessDocument(DownloadDocument document, string dir, List<DownloadDocument> downloadDocuments)
	{
	    if (document.Action != DocumentAction.Queued)
		return document;

	    document.Error = string.Empty;

	    try
	    {
		Uri responseUri = null;

		byte[] docBytes;
		string contentType;
		string statusCode;

		if (resourceHelper.TryDownloadResource(document.SourceUrl, out contentType, out docBytes, out statusCode, out responseUri))
		{
		    var sourceUri = new Uri(document.SourceUrl);
		    // After a redirect, an existing entry for the final URL takes over: this entry leaves
		    // the list, its URL goes into that entry's Redirects, and the remaining steps update
		    // that entry.
		    if (sourceUri != responseUri)
		    {
		        var responseUrl = responseUri.ToString();
		        var localDoc = GetDocumentsBySourceUrl(responseUrl, downloadDocuments).FirstOrDefault();

		        if (localDoc != null)
		        {
		            localDoc.Redirects.Add(document.SourceUrl);
		            downloadDocuments.Remove(document);
		            document = localDoc;
		        }
		        else
		        {
		            document.Redirects.Add(responseUrl);
		        }
		    }

		    document.Action = DocumentAction.Downloaded;

		    // Bytes are written only for an entry not yet Good, so a redirect onto an entry saved
		    // earlier keeps that entry's file and LocalFilePath.
		    if (document.SourceState != SourceStateEnum.Good)
		    {
			document.LocalFilePath = GetFilePath(document.SourceUrl, dir);

			try
			{
			    File.WriteAllBytes(document.LocalFilePath, docBytes);
			    document.SourceState = SourceStateEnum.Good;
			}
			catch (Exception)
			{
			    LogMessage(this, "Could not save file: {0} ByteLength {1} from {2}".FormatWith(document.LocalFilePath, docBytes.Length, document.SourceUrl));
			    throw;
			}
		    }
		}
		else
		{
		    document.Action = DocumentAction.Error;
		    // Error entries are never Queued again, so a later run does not retry them.
		    document.SourceState = SourceStateEnum.Broken;
		}

		document.MetaData.Add(new Metadata
		{
		    Key = "DownloadSpider",
		    Value = DateTime.Now.ToUniversalTime().ToLongDateString() + " " + DateTime.Now.ToUniversalTime().ToLongTimeString()
		});

		document.Error = statusCode;
		document.ContentType = contentType;
	    }
	    catch (Exception ex)
	    {
		LogException(this, ex);
		document.Action = DocumentAction.Error;
		document.Error = Serializer.Serialize(ex);
	    }
	    return document;
	}

    /// <summary>
    /// Uses the URL's file name, or "index.html" when the helper gives none. If the name is taken,
    /// numbered prefixes are tried: with "page.html" present the result is "1page.html", then
    /// "2page.html" and so on.
    /// </summary>
    private string GetFilePath(string sourceUrl, string local)
    {
        string fileName = resourceHelper.GetResourceFileName(sourceUrl);
        if (string.IsNullOrEmpty(fileName))
            {
                fileName = "index.html";
            }

            string filePath = string.Empty;
            try
            {
                filePath = Path.Combine(local, fileName); //Get full local path;
            }
            catch (Exception ex)
            {
                LogMessage(this, "Could not see what I can do to: Cache.Path.Combine(local:'{0}',localFilePath: '{1}')".FormatWith(local,fileName));
                LogException(this, ex);
                throw;
            }

            int counter = 1;
            // Uniqueness is checked only against files on disk at this moment, and the counter
            // restarts at 1 on every call.
            while (File.Exists(filePath))
            {
                filePath = Path.Combine(local, (counter++).ToString() + fileName);
            }
            return filePath;
    }

	/// <summary>
	/// Applies the same tests as the list overload, but to dictionary keys, removing the whole key
	/// and value pair.
	/// </summary>
	private Dictionary<string, string> NonCrossDomainUrlsToDownload(Dictionary<string, string> urls)
	{
	//give the 'good stuff' a chance to remain in the dictionary
	var urlsToDownload = new string[urls.Keys.Count];
	urls.Keys.CopyTo(urlsToDownload, 0);

	foreach (string key in urlsToDownload)
	{
	    string extensionName = string.Empty;
	    if (key.Contains(".css"))
	    {
		urls.Remove(key);
	    }
	    else if (key.Contains(".js"))
	    {
		urls.Remove(key);
	    }
	    else if (key.Contains(".png"))
	    {
		urls.Remove(key);
	    }
	    else
	    {
		try
		{
		    extensionName = resourceHelper.GetResourceExtensionType(key);
		}
		catch (Exception ex)
		{
		    LogMessage(this, "{0} getting extension of {1}".FormatWith(ex.Message, key));
		    LogException(this, ex);
		    throw;
		}

		if (ExtensionsToIgnore.Contains(extensionName))
		{
		    urls.Remove(key);
		}
		else
		{
		    var host = resourceHelper.GetHost(key);
		    if (HostsToCrawl.FirstOrDefault(pattern => host.Contains(pattern)) == null)
		    {
			urls.Remove(key);
		    }
		}
	    }
	}
	return urls;
	}

	/// <summary>
	/// Returns one example instance with an ignore list, a host pattern and a start URL filled in.
	/// </summary>
	public override List<AbstractInstruction> GetSamples()
	{
	    var instruction = new DownloadSiteInstruction { LocalDirectory = DateTime.Now.ToString() };

	    instruction.DownloadDocumentPath = Path.Combine(LocalDirectory, "docsToDownload.json");

	    instruction.Tags = new[] { "Downloader", };
	    // Split yields four extensions: pdf, doc, docx and jpg.
	    instruction.ExtensionsToIgnore.AddRange("pdf,doc,docx,jpg".Split(','));
	    instruction.HostsToCrawl.Add("https://www.sample-site.example");
	    instruction.UrlsToCrawl.Add("https://www.sample-site.example");

	    return (new[] { instruction }).ToList<AbstractInstruction>();
	}

    /// <summary>
    /// Normalizes the URL before the duplicate check, so a start URL listed twice or already in the
    /// saved list is queued once, and an existing entry keeps its state.
    /// </summary>
    private void AddInitialDocument(string url)
    {
        var realUrl = resourceHelper.GetFullUrl(url);

        //determine whether the item you're adding already exists
        var item = documents.FirstOrDefault(x => x.SourceUrl == realUrl);
        if (item == null)
            documents.Add(new DownloadDocument{ SourceUrl = realUrl, Action = DocumentAction.Queued});
    }
}
}
