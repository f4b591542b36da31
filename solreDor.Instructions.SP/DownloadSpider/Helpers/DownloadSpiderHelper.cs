/*
 * Prepares document envelopes for migration into SharePoint and stores them as XML. GetSelection
 * narrows a list of envelopes by selection terms, strips a marker from each source URL and keeps
 * only certain source states. CalculateSiteMappings settles each source through
 * GetDocumentContent, which checks the local file and downloads when allowed. It then gives
 * envelopes without a destination a borrowed or default library and groups (source, destination)
 * pairs by effective SharePoint address. SharePointUrl is the shared base for those addresses, so
 * it has to be set before mapping. MigrationMapHelper writes lists to XML files and reads envelope
 * lists back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Installer.Spider;
using solreDor.Instructions.BO;
using solreDor.Instructions.DTO;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.DownloadSpider.BO;
using solreDor.Instructions.Download;

namespace solreDor.Instructions.DownloadSpider.Helpers
{
    /// <summary>
    /// One instance carries state across calls: the base SharePointUrl, a site cache, and two
    /// helpers whose event wiring lasts as long as the instance.
    /// </summary>
    public class InputHelper : LoggedClass
    {
        ResourceHelper resourceHelper;

        DownloadSiteInstruction downloadPage;

        /// <summary>
        /// Empty until a caller sets it. CalculateSiteMappings uses it as the base of every
        /// destination address and as the fallback library for envelopes that have no destination.
        /// </summary>
        public string SharePointUrl;

        /// <summary>
        /// Stays empty until CalculateAvailSites fills it.
        /// </summary>
        private List<string> availSites;
        public InputHelper()
        {
            this.resourceHelper = new ResourceHelper();
            this.downloadPage = new DownloadSiteInstruction();

            SharePointUrl = string.Empty;
            
            availSites = new List<string>();

            // Both helpers report through NotifyGeneric, so their messages come out through this
            // class's own notification path.
            downloadPage.NotifyEvent += this.NotifyGeneric;
            resourceHelper.NotifyEvent += this.NotifyGeneric;

        }
        /// <summary>
        /// Determines any site mapping that we need to notice at this time!
        /// </summary>
        private string GetSharePointUrl(DocEnvelope envelope, SPDestination destination)
        {
            // Appends the destination's DocumentLibraryPath, passed through UrlPlusEncodedPath, to
            // a Uri built from SharePointUrl.
            return UrlHelper.UrlPlusEncodedPath(UrlHelper.GenerateUri(SharePointUrl), destination.DocumentLibraryPath).ToString();

        }

        /// <summary>
        /// Fills the cache lazily. While the cache is empty, each call opens the SPSite and loads
        /// its sites; a query that returns nothing leaves it empty, so the next call queries again.
        /// Once the cache is filled, later calls return that same list whatever URL is passed, and
        /// callers get the cached list itself rather than a copy.
        /// </summary>
        List<string> CalculateAvailSites(string SharePointSiteUrl)
        {
            if (this.availSites.Count == 0)
            {
                SPSite site = SharePointHelper.GetSPSite(SharePointSiteUrl);

                // The finally block releases the SPSite even when GetSites throws; a null site
                // skips disposal.
                try
                {
                    string[] sites = SharePointHelper.GetSites(site).ToArray();
                    this.availSites.AddRange(sites);
                }
                finally
                {
                    if (site != null)
                        site.Dispose();
                }
            }

            return availSites;
        }
        /// <summary>
        /// Reseed the Destination.EffectiveSPSite property with an understanding of
        /// the destination SPSite where we will actually push the document.
        ///
        /// Note, the MigrationState has no affect here, later it is used to determine if we
        /// are ready to SharePointMigrate the document.
        /// </summary>
        public SDictionary<string, List<KeyValuePair<DownloadDocument, SPDestination>>> CalculateSiteMappings(List<DocEnvelope> docs, bool LocalMigrationOnly, string LocalDirectory)
        {
            // Maps each effective destination URL to the (source, destination) pairs bound for it,
            // in input order. An envelope with several destinations contributes one pair per
            // destination.
            var retValue = new SDictionary<string, List<KeyValuePair<DownloadDocument, SPDestination>>>();

            foreach (DocEnvelope envelope in docs)
            {
                // Runs first so that each source's state and local path are settled before the
                // failure check below reads them. LocalMigrationOnly and LocalDirectory are used
                // only through this call.
                GetDocumentContent(envelope.Source, LocalMigrationOnly, LocalDirectory);
                if (envelope.Destinations.Count == 0)
                {
                    //do I have a destination mapping already!

                    var sourceKey = resourceHelper.GetResource(envelope.Source.SourceUrl);
               
                    
                    // Looks for another envelope in the same list, one with a destination, whose
                    // lowercased SourceUrl contains the resource key, and borrows its first
                    // destination's library path. The lowercasing is on the URL only; sourceKey is
                    // used as returned.
                    DocEnvelope matchDest = docs.FirstOrDefault(x => x.Destinations.Count > 0 && x.Source.SourceUrl.ToLower().Contains(sourceKey));

                    // Falls back to the base SharePointUrl when no other envelope matches.
                    string libraryUrl = SharePointUrl;
                    
                    if (matchDest != null)
                    {
                        libraryUrl = matchDest.Destinations[0].DocumentLibraryPath;
                    }

                    // The new destination sets only ParentLibrary, while the address below is
                    // built from DocumentLibraryPath.
                    envelope.Destinations.Add(new SPDestination{ ParentLibrary = libraryUrl });
                }


               
                // A source that ended unreadable or without a local file marks every destination
                // failed. Those destinations are still grouped below and still get an
                // EffectiveSPSite.
                if (envelope.Source.SourceState == SourceStateEnum.FoundUnreadable || FileNameHelper.StringEmpty(envelope.Source.LocalFilePath))
                {
                    envelope.Destinations.ForEach((x) => x.MigrationState = DestinationStateEnum.MigrationFailed);
                }
                foreach (SPDestination destination in envelope.Destinations)
                {
                    string destUrl = this.GetSharePointUrl(envelope, destination);

                    // An address already below SharePointUrl (as GetSharePointUrl makes it) is kept.
                    if (! StringHelper.StartsWith(destUrl, "LocalMigrationOnlyLocation" , StringComparison.CurrentCultureIgnoreCase) && ! StringHelper.StartsWith(destUrl, SharePointUrl, StringComparison.OrdinalIgnoreCase)) 
                        destUrl = string.Format("{0}/{1}", SharePointUrl.TrimEnd('/'), destUrl.TrimStart('/'));

                    destination.EffectiveSPSite = destUrl;

                    //construct
                    List<KeyValuePair<DownloadDocument, SPDestination>> siteDocuments = new List<KeyValuePair<DownloadDocument, SPDestination>>();
                    // The existing list is fetched by reference, so the Add below already updates
                    // the stored entry; the else branch stores the same list again.
                    if (retValue.ContainsKey(destUrl))
                    {
                        siteDocuments = retValue[destUrl];
                    }
                    siteDocuments.Add(new KeyValuePair<DownloadDocument, SPDestination>(envelope.Source, destination));

                    //demand add/upsert
                    if (!retValue.ContainsKey(destUrl))
                    {
                        retValue.Add(destUrl, siteDocuments);
                    }
                    else
                    {
                        retValue[destUrl] = siteDocuments;
                    }

                }
            }

            return retValue;
        }

        /// <summary>
        /// Removes every occurrence of the literal SelectionDocUrlBase, then all leading slashes;
        /// for example, SelectionDocUrlBase/docs/a.pdf becomes docs/a.pdf. A null Url throws.
        /// </summary>
        private string UrlCleanSelectionUrlProperty(string Url)
        {
            string retValue = Url.Replace("SelectionDocUrlBase", string.Empty);

            return retValue.TrimStart('/');
            
        }

        /// <summary>
        /// Apply the SelectionTerms to filter out documents from mapping file that should not be considered
        /// because they are unwanted.
        /// 
        /// Such terms may be passed in on the command line.
        /// </summary>
        public List<DocEnvelope> GetSelection(List<DocEnvelope> documents, List<SelectionTerm> SelectionTerms)
        {
            // Starts from a copy, but once any term is present the filters start from documents
            // itself. Each Where(...).ToList() makes a new list, so only terms that match no
            // filter leave retValue pointing at the caller's list.
            List<DocEnvelope> retValue = documents.ToList() ;
            if (SelectionTerms != null)
            if (SelectionTerms.Count > 0)
            {
                retValue = documents;

                // Terms apply in sequence, each narrowing the previous result, so they combine as
                // AND. A term whose predicate or property matches no branch filters nothing.
                foreach (SelectionTerm term in SelectionTerms)
                {
                    if (term.Predicate == SelectionPredicate.isEqual)
                    {
                        if (CompareHelper.CompareIgnoreCase(term.Property, "directory"))
                        {

                            // Directory terms compare the source URL after the marker and leading
                            // slashes are stripped, using case-sensitive string Equals. An
                            // argument must therefore be in that stripped form, such as
                            // docs/a.pdf.
                            retValue = retValue.Where(x => UrlCleanSelectionUrlProperty(x.Source.SourceUrl).Equals(term.Argument)).ToList();
                            

                        }
                        else
                        {
                            // Equals is called on the document's value, so a null Filename or
                            // FolderName throws here.
                            if (CompareHelper.CompareIgnoreCase(term.Property, "filename"))
                                retValue = retValue.Where(x => x.Source.Filename.Equals(term.Argument)).ToList();
                            if (CompareHelper.CompareIgnoreCase(term.Property, "folderName"))
                            {
                                retValue = retValue.Where(x => x.Source.FolderName.Equals(term.Argument)).ToList();
                            }
                        }

                    }
                    else if (term.Predicate == SelectionPredicate.isNotEqual)
                    {

                        if (CompareHelper.CompareIgnoreCase(term.Property, "directory"))
                        {

                            retValue = retValue.Where(x => !UrlCleanSelectionUrlProperty(x.Source.SourceUrl).Equals(term.Argument)).ToList();
                            

                        }
                        else
                        {
                            if (CompareHelper.CompareIgnoreCase(term.Property, "filename"))
                                retValue = retValue.Where(x => !x.Source.Filename.Equals(term.Argument)).ToList();
                            if (CompareHelper.CompareIgnoreCase(term.Property, "folderName"))
                                retValue = retValue.Where(x => !x.Source.FolderName.Equals(term.Argument)).ToList();
                        }
                    }
                    else if (term.Predicate == SelectionPredicate.isNull)
                    {
                        // For isNull, isNotNull and isSet, the filename and folderName checks sit
                        // outside an else, so they are tested even after the directory check
                        // matched.
                        if (CompareHelper.CompareIgnoreCase(term.Property, "directory"))
                        {

                            retValue = retValue.Where(x => StringHelper.IsNullOrEmpty(UrlCleanSelectionUrlProperty(x.Source.SourceUrl))).ToList();


                        }
                            if (CompareHelper.CompareIgnoreCase(term.Property, "filename"))
                                retValue = retValue.Where(x => StringHelper.IsNullOrEmpty(x.Source.Filename)).ToList();
                            if (CompareHelper.CompareIgnoreCase(term.Property, "folderName"))
                                retValue = retValue.Where(x => StringHelper.IsNullOrEmpty(x.Source.FolderName)).ToList();
                    }
                    else if (term.Predicate == SelectionPredicate.isNotNull)
                    {
                        if (CompareHelper.CompareIgnoreCase(term.Property, "directory"))
                        {

                            retValue = retValue.Where(x => !StringHelper.IsNullOrEmpty(UrlCleanSelectionUrlProperty(x.Source.SourceUrl))).ToList();


                        }
                            if (CompareHelper.CompareIgnoreCase(term.Property, "filename"))
                                retValue = retValue.Where(x => !StringHelper.IsNullOrEmpty(x.Source.Filename)).ToList();
                            if (CompareHelper.CompareIgnoreCase(term.Property, "folderName"))
                                retValue = retValue.Where(x => !StringHelper.IsNullOrEmpty(x.Source.FolderName)).ToList();
                    }
                    else if (term.Predicate == SelectionPredicate.isMatch)
                    {
                        // isMatch ignores Property and keeps envelopes whose Filename contains the
                        // argument as a case-sensitive substring; a null Filename throws.
                        retValue = retValue.Where(x => x.Source.Filename.Contains(term.Argument)).ToList();
                    }
                    else if (term.Predicate == SelectionPredicate.isSet)
                    {
                        // Filters exactly as isNotNull does.
                        if (CompareHelper.CompareIgnoreCase(term.Property, "directory"))
                        {

                            retValue = retValue.Where(x => !StringHelper.IsNullOrEmpty(UrlCleanSelectionUrlProperty(x.Source.SourceUrl))).ToList();


                        }
                            if (CompareHelper.CompareIgnoreCase(term.Property, "filename"))
                                retValue = retValue.Where(x => ! StringHelper.IsNullOrEmpty(x.Source.Filename)).ToList();
                            if (CompareHelper.CompareIgnoreCase(term.Property, "folderName"))
                                retValue = retValue.Where(x => !StringHelper.IsNullOrEmpty(x.Source.FolderName)).ToList();
                    }
                }
            }

            // Runs after filtering, on envelope objects shared with the caller's list, so their
            // SourceUrl is rewritten in place.
            retValue.ForEach(this.FixSourceUrl);

            

            List<DocEnvelope> results =new List<DocEnvelope> () ;

            retValue.ForEach((envelope) =>
               
                    {
                        // Keeps only NonExistent, NotCalculated, FoundInCenterLib and
                        // NotFoundInCenterLib. States such as FoundUnreadable and
                        // FoundLocallyAfterCenterLib are dropped.
                        if (envelope.Source.SourceState == SourceStateEnum.NonExistent || envelope.Source.SourceState == SourceStateEnum.NotCalculated || envelope.Source.SourceState == SourceStateEnum.FoundInCenterLib
                            || envelope.Source.SourceState == SourceStateEnum.NotFoundInCenterLib)
                        {
                            results.Add(envelope);
                        
                        }

                    }
            );
            
            retValue = results;

            // Returns a fresh list, so the caller never gets back the input list itself.
            return retValue.ToList();
        }

        
        /// <summary>
        /// The service of determining the source state is used to reseed the reality of source url, file, etc.
        /// and point from these properties to LOCAL MIGRATION ONLY locals..
        /// </summary>
        public void GetDocumentContent(DownloadDocument doc, bool LocalOnly, string LocalDirectory)
        {
            // First pass: NotCalculated is settled by whether the local file exists. A
            // FoundInCenterLib source missing its insertables, path or file is demoted to
            // FoundLocallyAfterCenterLib. A source already FoundUnreadable returns at once,
            // skipping the log at the end.
            if (doc.SourceState == SourceStateEnum.NotCalculated)
            {
                if (FileNameHelper.FileExists(doc.LocalFilePath))
                {
                    doc.SourceState = SourceStateEnum.FoundInCenterLib;
                }
                else
                {
                    doc.SourceState = SourceStateEnum.NotFoundInCenterLib;
                }
            }
            else if (doc.SourceState == SourceStateEnum.FoundInCenterLib)
            {
                if (FileNameHelper.StringEmpty(doc.GetInsertables()) || FileNameHelper.StringEmpty(doc.LocalFilePath) || !FileNameHelper.FileExists(doc.LocalFilePath))
                {
                    doc.SourceState = SourceStateEnum.FoundLocallyAfterCenterLib;
                }
            }
            else if (doc.SourceState == SourceStateEnum.FoundUnreadable)
            {
                return;
            }

            //do all internet nice things here if center lib absent
            if (LocalOnly == false && doc.SourceState == SourceStateEnum.NotFoundInCenterLib)
            {
                // Only NotFoundInCenterLib sources are downloaded, and only when LocalOnly is
                // false. The request carries the source URL alone, so nothing else from doc
                // reaches the download.
                DownloadDocument tempDoc = downloadPage.ProcessDocument(new DownloadDocument { SourceUrl = doc.SourceUrl }, LocalDirectory);
                


                // NotModified counts as unreadable, yet the fields below are still copied from
                // tempDoc.
                if (tempDoc.Action == DocumentAction.NotModified)
                    doc.SourceState = SourceStateEnum.FoundUnreadable;

                // Error, URL, path and insertables are taken from the result whatever its Action.
                // doc.SourceUrl may therefore change here, and the resource check below sees the
                // returned URL.
                doc.Error = tempDoc.Error;
                doc.SourceUrl = tempDoc.SourceUrl;
                doc.LocalFilePath = tempDoc.LocalFilePath;
                doc.CopyChildrenFromRespProps(tempDoc.GetInsertables());

                if (tempDoc.Action == DocumentAction.Unreadable)
                {
                    doc.SourceState = SourceStateEnum.FoundUnreadable;
                }
                else if (resourceHelper.GetResource(doc.SourceUrl) == "1")
                {

                    // When the resource lookup for the returned URL yields "1", the parent URLs
                    // from GetUrlCollection are tried in the order it returns them.
                    List<string> urlCollection = UrlHelper.GetUrlCollection(doc.SourceUrl.TrimEnd('/'));


                    foreach (var parentUrl in urlCollection)
                    {
                        // An exception from one candidate is logged, and the loop goes on unless
                        // the check after the catch ends it.
                        try
                        {

                            var newUrl = UrlHelper.GenerateUri(parentUrl).ToString();

                            Log("newUrl to search against ", newUrl);


                            tempDoc = downloadPage.ProcessDocument(new DownloadDocument { SourceUrl = newUrl }, LocalDirectory);

                            // A candidate that cannot be read is passed over; the first one read
                            // is taken and ends the search.
                            if (tempDoc.Action == DocumentAction.NotModified || tempDoc.Action == DocumentAction.Unreadable)
                                continue;

                            // A successful candidate overwrites these fields but leaves
                            // SourceState as it was.
                            doc.Error = tempDoc.Error;
                            doc.SourceUrl = tempDoc.SourceUrl;
                            doc.LocalFilePath = tempDoc.LocalFilePath;
                            doc.CopyChildrenFromRespProps(tempDoc.GetInsertables());
                            break;
                        }
                        catch (Exception ex)
                        {
                            LogException(this, ex);
                        }

                        // This check is reached only after an exception, because a read candidate
                        // breaks and an unread one continues. So when the first download returned
                        // NotModified, the first candidate that throws ends the search.
                        if (doc.SourceState == SourceStateEnum.FoundUnreadable)
                            break;

                    }

                }

            }

            // Logged for every state except a source that was already FoundUnreadable on entry.
            Log("Serializable worked, noooooow there' it is ... ", doc.SourceUrl, doc.SourceState, doc.LocalFilePath);



        }

        /// <summary>
        /// edit the source document url and replace the document library (k + 1 token in the url path).
        /// </summary>
        List<string> MutateSourceDocLibraryUrlTokens(string Url)
        {
            // The list starts with the site URL. It then gains one URL per token that
            // MathHelper.Increment derives from "1", each appended to the original address. The
            // loop stops only when a URL repeats, so it ends only when Increment yields a token
            // already used.
            List<string> retValue = new List<string>();

            try
            {


                Uri uri = UrlHelper.GenerateUri(Url);

                retValue.Add(UrlHelper.GetSiteUrlFromUrl(uri));


                string tok = "1";
                while (true)
                {

                    tok = MathHelper.Increment("DefaultZeroBaseNumericPathPartOffsetToSchemaDocLibToken", tok);

                    string url = UrlHelper.UrlPlusEncodedPath(uri, tok).ToString();

                    if (retValue.Contains(url))
                        break;
                    else

                        retValue.Add(url);
                }
            }
            catch (Exception ex)
            {
                // On failure the original Url is appended after whatever was already collected, so
                // the result is never empty.
                LogException(this, ex);
                retValue.Add(Url);
            }
            return retValue;
        }
        /// <summary>
        /// In order to accomodate non compliantly source edms vault content, we are going to
        /// attempt to reseed the source document url such that it is a better address for the source
        /// document object.
        /// </summary>
        private void FixSourceUrl(DocEnvelope e)
        {
            // Rewrites the envelope in place; only the marker and leading slashes are removed, and
            // nothing else in the URL changes.
            e.Source.SourceUrl = this.UrlCleanSelectionUrlProperty(e.Source.SourceUrl);

        }




    }


    /// <summary>
    /// Persists envelope or destination lists as XML through Serializer. It reads back only
    /// envelope lists.
    /// </summary>
    public class MigrationMapHelper : LoggedClass
    {

        public MigrationMapHelper()
        {
            

        }

        /// <summary>
        /// Save as a SPDestination property list off the DocEnvelope.. but not the DocEnvelope
        /// </summary>
        public void SaveDocument(List<SPDestination> documents, string filePath)
        {
            Log("Entry Point", filePath);

            // The whole list is serialized as one XML string and handed to
            // FileHelper.CreateTextFile.
            string fileContent = Serializer.ToXmlString(documents);
            FileHelper.CreateTextFile(filePath, fileContent);

        }
        public void SaveDocument(List<DocEnvelope> documents, string filePath)
        {
            Log("Entry Point", filePath);

            string fileContent = Serializer.ToXmlString(documents);
            FileHelper.CreateTextFile(filePath, fileContent);

        }
        public List<DocEnvelope> LoadDocument(string DownloadDocumentPathIn)
        {
            List<DocEnvelope> retValue = new List<DocEnvelope>();
        
            // A blank path or a missing file yields an empty list rather than an error.
            if (!FileNameHelper.StringEmpty(DownloadDocumentPathIn))
            {
                if (FileNameHelper.FileExists(DownloadDocumentPathIn))
                {
                    // The empty list only tells the deserializer to build a List<DocEnvelope>; the
                    // file is read in full before parsing.
                    retValue = Serializer.FromXmlString(retValue.GetType(), File.ReadAllText(DownloadDocumentPathIn)) as List<DocEnvelope>;
                    
                     
                }
                
                

            }

            
            // Logs how many envelopes were loaded, zero when nothing was read.
            Log("Documents serialized to {0}", retValue.Count);

            return retValue;
        }

    }
}
