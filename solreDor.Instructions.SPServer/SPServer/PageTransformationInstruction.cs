/*
 * Runs a page helper over the publishing pages that stand for migrated documents. For each web,
 * ProcessWeb builds the publishing web, the site pages list and one PageHelper shared by all
 * entries. For each map entry it finds the page stub whose FileRef contains the source URL and
 * raises OnPageTransform so handlers can inspect or cancel. It then calls PageHelper.Run on the
 * page unless a handler cancelled. Entries that MustBeSkipped rejects or that have no stub are
 * skipped, and an exception on one page is logged without stopping the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using solreDor.Instructions;
using solreDor.Instructions.BO;
using solreDor.Instructions.DTO;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.SP;
using solreDor.Instructions.SP.Migration;
using solreDor.Instructions.SPServer.Helpers;
using solreDor.Instructions.SPServer.Utilities;

namespace solreDor.Instructions.SPServer
{
    /// <summary>
    /// Transform migrated pages based on the web and envelope information.
    /// </summary>
    public class PageTransformationInstruction : BaseEnvelopeInstruction
    {
        public override List<AbstractInstruction> GetSamples()
        {
            return new List<AbstractInstruction>()
            {
                new PageTransformationInstruction()
                {
                    Tags = new string[]{ "Replace" },
                    InstanceId = "813b63fb-031b-4fae-806d-24e6998a6a5f",
                },
            };
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PageTransformationInstruction"/> class.
        /// </summary>
        public PageTransformationInstruction()
            : base()
        {
        }

        /// <summary>
        /// Raised before each page is transformed, with the caller, the page's list item and the
        /// arguments; a handler that sets Cancel stops PageHelper.Run for that page.
        /// </summary>
        public event TransformationHandler OnPageTransform;

        public override void ProcessWeb(AbstractInstruction caller, SPWeb web, List<KeyValuePair<DownloadDocument, SPDestination>> items)
        {
            var publishingWeb = PublishingWeb.GetPublishingWeb(web);
            PublishingPageCollection pages = publishingWeb.GetPublishingPages();
            // Stubs are searched in the list named by Constant.SPListSitePages, and the same list
            // is handed to handlers as ParentList.
            SPList parentList = web.SPGetList(Constant.SPListSitePages);
            PageHelper ph = new PageHelper(publishingWeb);

            foreach(var item in items)
            {
                if (this.MustBeSkipped(item.Key.SourceUrl)) continue;

                SPQuery query = new SPQuery();

                //Worker has been canceled or paused.
                if(this.WorkerShouldStop()) return;

                // The CAML Contains on FileRef matches any item whose URL includes the source URL;
                // SecurityElement.Escape keeps characters such as & or < from breaking the query
                // XML.
                query.Query = String.Concat("<Where><Contains><FieldRef Name='FileRef'/><Value Type='Lookup'>", SecurityElement.Escape(item.Key.SourceUrl), "</Value></Contains></Where>");
                SPListItemCollection collection = parentList.GetItems(query);
                if (collection == null || collection.Count == 0)
                {
                    OutputLogFormat("Cannot find page stub {0} in Boostrapper", item.Key.SourceUrl);
                    continue;
                }
                // If several items match, the first one returned is used.
                var stub = collection[0];
                var page = publishingWeb.GetPublishingPage(stub.ID);

                try
                {
                    OutputLogFormat("Transforming page {0}.", item.Key.SourceUrl);

                    var source = new PageTransformationArguments()
                    {
                        Web = web,
                        Envelopes = this.Envelopes,
                        PageHelper = ph,
                        ParentList = parentList,
                        MapEntry = item,
                    };

                    //ADD EVENT FOR PLUGINS SUCH AS MEDIA TYPE
                    if(OnPageTransform != null) OnPageTransform(caller, page.ListItem, source);
                    // Cancel is read after all handlers have run, so the value left by the last
                    // one to touch it decides.
                    if (!source.Cancel)
                    {
                        ph.Run(page);
                    }
                }
                catch(Exception ex)
                {
                    // A failure on one page is logged and the loop moves on to the next entry.
                    OutputException(ex);
                    continue;
                }
            }
        }
    }
}
