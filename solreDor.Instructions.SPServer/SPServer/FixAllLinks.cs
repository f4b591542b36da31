/*
 * Rewrites links in the pages of a web's Pages library, using a URL map loaded from the file at
 * UrlMapPath. Before the loop it switches off forced checkout, moderation and minor versions, and
 * the finally block turns back on only those that were on. Each page's Modified value is read
 * before FixLinksHelper runs and written back afterward. UpdateOverwriteVersion saves the item
 * without adding a new version. An exception ends the remaining pages for that web and is logged
 * rather than rethrown.
 */
namespace solreDor.Instructions.SPServer
{
    using Microsoft.SharePoint;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;
    using solreDor.Instructions.DownloadSpider.Helpers;
    using solreDor.Instructions.DTO;
    using fenmemex.SPServices.Instructions;

    public class FixAllLinks : WebIterator
    {
        /// <summary>
        /// Reloaded from UrlMapPath at the start of every RunWebAction call. It is excluded from
        /// XML, so only the path is serialized.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> UrlMap = new Dictionary<string, string>();
        public string UrlMapPath = string.Empty;
        private FixLinksHelper _flh = new FixLinksHelper();

        public override List<AbstractInstruction> GetSamples() => 
            new List<AbstractInstruction> { new FixAllLinks { 
                InstanceId = "1", Tags = new string[] { "links" }, SharePointUrl = "http://inc79987sp13/int/com", UrlMapPath = "c:\\temp\\map.xml", TargetWebs = "test.path1;test.path2".Split(new char[] { ';' }).ToList()
             } };

        public override void RunWebAction(SPWeb web, LoggedClass logger)
        {
            this.UrlMap = this.UrlMapPath.LoadUrlMap();
            SPList list = web.Lists[PublishingPageHelper.STR_PagesLibrary];
            this.LogDebug("old values: MasterPageUrl({0}), ThemeUrl({1}), css({2})", list.ForceCheckout, list.EnableModeration, list.EnableMinorVersions);
            bool forceCheckout = list.ForceCheckout;
            if (forceCheckout)
            {
                list.ForceCheckout = false;
            }
            bool enableModeration = list.EnableModeration;
            if (enableModeration)
            {
                list.EnableModeration = false;
            }
            bool enableMinorVersions = list.EnableMinorVersions;
            if (enableMinorVersions)
            {
                list.EnableMinorVersions = false;
            }
            // The list is saved only when at least one setting was changed. For example, if only
            // moderation was on, there is one Update here and one in the finally block.
            if (enableModeration || forceCheckout || enableMinorVersions)
            {
                list.Update();
            }
            try
            {
                foreach (SPListItem listItem in list.Items)
                {
                    // A stop request ends the loop before the next item, and the finally block
                    // still restores the list settings.
                    if (base.StopPending)
                    {
                        break;
                    }
                    SPFile file = listItem.File;
                    // Pages checked out by any user are only logged and are not changed.
                    if (file.CheckOutType != SPFile.SPCheckOutType.None)
                    {
                        this.LogDebug("Ignoring {0} -> {1}", file.Url, file.CheckedOutByUser.LoginName);
                    }
                    else
                    {
                        this.LogDebug("Processing {0}!", listItem.Url);
                        // Captured before FixLinks so the page keeps its earlier modified date
                        // after it is saved.
                        object modified = file.Item["Modified"];
                        this._flh.FixLinks(this.UrlMap, file);
                        SPListItem li = file.Item;
                        // Page Content is reassigned to its own value so that it is written
                        // together with the restored Modified value in the update below.
                        li["Page Content"] = li["Page Content"];
                        li["Modified"] = modified;
                        li.UpdateOverwriteVersion();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown. The remaining pages of this web are
                // skipped and the caller sees no exception.
                this.LogError(ex);
            }
            finally
            {
                // Restore runs whether the loop finishes or fails, so the settings are not left
                // off.
                if (forceCheckout)
                {
                    list.ForceCheckout = true;
                }
                if (enableMinorVersions)
                {
                    list.EnableMinorVersions = true;
                }
                if (enableModeration)
                {
                    list.EnableModeration = true;
                }
                if (enableModeration || forceCheckout || enableMinorVersions)
                {
                    list.Update();
                }
            }
        }
    }
}
