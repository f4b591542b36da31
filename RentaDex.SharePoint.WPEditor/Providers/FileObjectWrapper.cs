/*
 * Resolves a URL to a folder or file in the wrapper's web and stores it as the primary object.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace RentaDex.SharePoint.WPEditor.Providers
{
    public class FileObjectWrapper : RentaDex.SharePoint.Providers.WebObjectWrapper
    {
        public FileObjectWrapper(string url, bool isFolder)
            : base(url)
        {
            string absolutePath = Uri.UnescapeDataString(new Uri(url).AbsolutePath);

            if (isFolder)
            {
                PrimaryObject = Web.GetFolder(absolutePath);
            }
            else
            {
                PrimaryObject = Web.GetFile(absolutePath);
            }
        }
    }
}
