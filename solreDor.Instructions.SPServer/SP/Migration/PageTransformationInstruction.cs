/*
 * For each downloaded item whose source URL passes OriginalFilter, finds the entry in the web's
 * "Site Assets" list whose SourceUrl field equals that URL and takes the publishing page with the
 * same item ID. It then raises OnPageTransform so subscribers can rewrite the page, and publishes
 * the page file unless a subscriber set Cancel. Every handler call receives the web, this
 * instruction's Envelopes and one PageHelper shared by all pages of the call. A failure on one
 * page is logged and the loop continues, while a pending cancellation ends it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.Administration;


using solreDor.Instructions;
using solreDor.Instructions.BO;
using System.ComponentModel;
using solreDor.Instructions.DownloadSpider.Helpers;
using solreDor.Instructions.Helpers;

namespace solreDor.Instructions.SP.Migration
{
    public class PageTransformationInstruction : BaseEnvelopeInstruction
    {
        public event TransformationHandler OnPageTransform;



        public PageTransformationInstruction()
        {
        }

        public override AbstractInstruction GetSample()
        {
            PageTransformationInstruction instr = new PageTransformationInstruction { Tags = new string[] { "Content", "Transformation", "Migration" }, InstanceId = "master-html-transformation" };
            return instr;
        }

        public override void ProcessWeb(AbstractInstruction caller, SPWeb web, List<KeyValuePair<DownloadDocument, SPDestination>> items)
        {
            PublishingWeb _pw = PublishingWeb.GetPublishingWeb(web);
            PublishingPageCollection _pageCollection = _pw.GetPublishingPages();

            // Looked up by title on the current web, once per call rather than per item.
            SPList _assetLibrary = web.Lists["Site Assets"];

            PageHelper _pageHelper = new PageHelper(_pw);

            foreach (KeyValuePair<DownloadDocument, SPDestination> kvp in items)
            {
                if (OriginalFilter(kvp.Key.SourceUrl))
                {
                    SPQuery _query = new SPQuery();
                    // Checked only for items that pass the filter, so cancellation takes effect
                    // before the next matching item's query is built.
                    if (CancellationPending)
                    {
                        break;
                    }

                    // Escape keeps characters such as '&' or '<' in the URL from breaking the CAML
                    // XML, and Eq requires an exact text match on the SourceUrl field.
                    _query.Query = string.Format("<Where><Eq><FieldRef Name='SourceUrl' /><Value Type='Text'>{0}</Value></Eq></Where>", System.Security.SecurityElement.Escape(kvp.Key.SourceUrl));

                    SPListItemCollection _items = _assetLibrary.GetItems(_query);
                    if (_items == null || _items.Count == 0)
                    {
                        this.LogWarning("Item {0} is missing from the hidden library", kvp.Key.SourceUrl);
                    }
                    else
                    {
                        // When several asset items share the same SourceUrl, only the first one
                        // returned is used.
                        SPListItem _item = (SPListItem)_items[0];

                        // Errors from the page lookup, the handlers or publishing are all caught
                        // here, so one bad page does not stop the remaining items.
                        try
                        {
                            // The asset item's ID is used to look up the publishing page, so both
                            // lists must share the same item IDs; a missing page is logged below.
                            SPListItem _pageItem = _pw.GetPublishingPage(_item.ID).ListItem;

                            this.LogInformation("Start retrieving master content for page {0}", kvp.Key.SourceUrl);

                            // Built fresh for each page, so Cancel starts false and a cancel on
                            // one page does not carry over to the next.
                            PageTransformationArguments _args = new PageTransformationArguments
                            {
                                web = web,
                                Envelopes = this.Envelopes,
                                PageHelper = _pageHelper
                            };

                            // With no subscribers the page is still published unchanged.
                            if (OnPageTransform != null)
                            {
                                OnPageTransform(caller, _pageItem, _args);
                            }

                            if (!_args.Cancel)
                            {
                                _pageHelper.Publish(_pageItem.File);
                            }
                        }
                        catch (Exception ex) { this.LogError(ex); }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Context handed to OnPageTransform handlers; setting the inherited Cancel to true skips
    /// publishing that page.
    /// </summary>
    public class PageTransformationArguments : CancelEventArgs
    {
        public SPWeb web;
        public List<DocEnvelope> Envelopes;
        public PageHelper PageHelper;
    }

}
