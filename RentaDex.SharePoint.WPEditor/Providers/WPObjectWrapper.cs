/*
 * Wraps one web part on a page. The base constructor resolves the page file. This constructor then
 * replaces the primary object with the web part found by ID, and keeps the shared-scope manager
 * and the file as secondary objects at indexes 0 and 1, which the typed properties read.
 */
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace RentaDex.SharePoint.WPEditor.Providers
{
    public class WPObjectWrapper : FileObjectWrapper
    {
        public WebPart WebPart { get { return (WebPart)PrimaryObject; } }
        public SPLimitedWebPartManager LimitedWPManager { get { return (SPLimitedWebPartManager)SecondaryObjects[0]; } }
        public SPFile File { get { return (SPFile)SecondaryObjects[1]; } }

        public WPObjectWrapper(string url, string wpID)
            : base(url, false)
        {
            SPFile spFile = (SPFile)PrimaryObject;
            SPLimitedWebPartManager limitedWebPartManager = spFile.GetLimitedWebPartManager(PersonalizationScope.Shared);
            // Stays null when no manager is returned, so WebPart can then be null.
            WebPart wp = null;
            if (limitedWebPartManager != null)
            {
                wp = limitedWebPartManager.WebParts[wpID];
            }

            PrimaryObject = wp;
            SecondaryObjects = new object[] { limitedWebPartManager, spFile };
        }
    }
}
