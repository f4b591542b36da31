/*
 * Declares the callback signature for transforming a list item, which receives the calling
 * instruction, the item and the page transformation arguments.
 */
using System.Xml.XPath;
using System.Web.UI.WebControls.WebParts;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.WebControls;
using Microsoft.SharePoint.WebPartPages;
using solreDor.Instructions;
using solreDor.Instructions.DownloadSpider.Helpers;
using solreDor.Logs;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;

namespace solreDor.Instructions.SP.Migration
{
    public delegate void TransformationHandler(AbstractInstruction caller, SPListItem li, PageTransformationArguments args);
}
