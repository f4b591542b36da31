/*
 * Proposes one destination per downloaded document. The target is the web of the target site whose
 * path begins the document's source path once that path is mapped under the site, and the site URL
 * itself is the fallback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using solreDor.Instructions.BO;
using solreDor.Instructions.SP.Migration;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions.SP.Migration
{
    /// <summary>
    ///     Process fly through
    /// </summary>
    public class SPSimpleMigrationStrategy : PrepareDownloadDocument
    {
        public SPSimpleMigrationStrategy() : base()
        {
            // Because the handler is subscribed here, every instance, samples included, fills its
            // envelopes during GetMap.
            OnProcessDocument += ProcessDocument;
        }

        public override System.Collections.Generic.List<AbstractInstruction> GetSamples()
		{
			var sample = new SPSimpleMigrationStrategy()
			{
				SPSiteUrl = "http://sharepoint.example:500",
				DownloadDocumentPathIn = "E:\\Downloads.cvs",
				DownloadDocumentPathOut = "E:\\Downloads.cvs",
				Tags = new string[] { "mapping" }
			};
			return new[] { sample }.ToList<AbstractInstruction>();
		}


        #region Process Document

        /// <summary>
        /// Never sets args.Cancel, so every document keeps its envelope. Each envelope gets one
        /// destination, marked for migration and pointing at the downloaded local file.
        /// </summary>
        DocEnvelope ProcessDocument(DocEnvelope envelope, DownloadDocument doc, ProcessDownloadDocumentArgs args)
        {
            var dest = new SPDestination()
            {
                DestinationType = DestinationTypeEnum.ProposedDestinationFile,
                MigrationState = DestinationStateEnum.ToMigrate, 
                LocalFilePath = doc.LocalFilePath
            };

            // Search for the suggested SPSite
            dest.EffectiveSPSite = FindEffectiveSharePoint(envelope, dest, args.SPUrls);
        
            // Update the envelope
            envelope.Destinations.Add(dest);
            return envelope;
        }

        string FindEffectiveSharePoint(DocEnvelope envelope, SPDestination destination, List<string> urls)
        {
            try
            {
                var refSpSite = NormalizeName(envelope.Source.SourceUrl).ToLower();
                var matchingUrls = (from url in urls
                              where (refSpSite + "/").StartsWith(url.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)
                              select url).ToList();
                // Matches nest as prefixes of one path, and a string sorts after its own prefix,
                // so descending order puts the deepest web first: "/sites/a/b" comes before
                // "/sites/a".
                var sorted = (from url in matchingUrls orderby url descending select url).ToList();
                if (sorted.Count() != 0)
                {
                    return sorted.First();
                }
            }
            catch (Exception ex)
            {
                Emit.OnError(this, ex);
            }
            // Reached when no web matches, or when a source URL cannot be parsed; in that case the
            // parse error has already been reported through Emit.OnError.
            return this.SPSiteUrl;

        }

        string NormalizeName(string sourceUrl)
        {
            // Remove the leading spsite "https" and "http"
            var siteUri = new Uri(this.SPSiteUrl);
            var sitePath = siteUri.AbsolutePath.TrimEnd('/');

            var extract = new Uri(sourceUrl).AbsolutePath.TrimStart('/');
            return new Uri(siteUri, string.Format("{0}/{1}", sitePath, extract)).AbsolutePath;
        }
		#endregion

    }
}
