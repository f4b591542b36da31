/*
 * Exposes SharePoint file check-out, check-in, discard and publish operations as named actions on
 * a file node, and decides which of them to show. GetUIOptions gets the allowed-action flags for
 * the wrapped SPFile and maps each method name to one flag. Each action method casts the wrapper's
 * primary object to SPFile and calls the matching SharePoint API. Dispatch does no work and
 * returns the default result.
 */
using System;
using Microsoft.SharePoint;
using RentaDex.SharePoint.WPEditor.Helpers;

namespace RentaDex.SharePoint.WPEditor.Providers
{
    public class FileActionProvider : RentaDex.Core.ActionProvider.IActionProvider
    {
        public void Initialize(Core.Forms.UIContext uiContext)
        {
        }

        public Core.ActionProvider.ActionResult Dispatch(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper, string method)
        {
            //We are ok with doing nothing.

            return Core.ActionProvider.ActionResult.Default;
        }

        public Core.ActionProvider.UIActionOptions GetUIOptions(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper, string method)
        {
            SPFile spFile = wrapper.PrimaryObject as SPFile;
            // Non-file objects such as folders get the default options rather than being filtered
            // by flags.
            if (spFile != null)
            {
                // Method names not listed below keep this true, so only the six named actions can
                // be hidden.
                bool visible = true;

                FileModerationActions fileModerationActions = FileHelper.GetFileModerationActions(spFile);

                switch (method)
                {
                    case "CheckOut":
                        visible = (fileModerationActions & FileModerationActions.CheckOut) != 0;
                        break;

                    // The three check-in variants all test the CheckIn flag; they differ only in
                    // the SPCheckinType passed when they run.
                    case "CheckInMinor":
                        visible = (fileModerationActions & FileModerationActions.CheckIn) != 0;
                        break;

                    case "CheckInMajor":
                        visible = (fileModerationActions & FileModerationActions.CheckIn) != 0;
                        break;

                    case "CheckInOverwrite":
                        visible = (fileModerationActions & FileModerationActions.CheckIn) != 0;
                        break;

                    case "DiscardCheckOut":
                        visible = (fileModerationActions & FileModerationActions.DiscardCheckOut) != 0;
                        break;

                    case "Publish":
                        visible = (fileModerationActions & FileModerationActions.Publish) != 0;
                        break;

                    default:
                        break;
                }

                return new Core.ActionProvider.UIActionOptions() { Visible = visible };
            }
            return Core.ActionProvider.UIActionOptions.Default;
        }

        /// <summary>
        /// The cast throws InvalidCastException if the primary object is not an SPFile.
        /// </summary>
        public Core.ActionProvider.ActionResult CheckOut(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper, string method)
        {
            ((SPFile)wrapper.PrimaryObject).CheckOut();

            return Core.ActionProvider.ActionResult.Default;
        }

        /// <summary>
        /// Checks in with an empty comment, creating a minor version.
        /// </summary>
        public Core.ActionProvider.ActionResult CheckInMinor(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper, string method)
        {
            ((SPFile)wrapper.PrimaryObject).CheckIn("", Microsoft.SharePoint.SPCheckinType.MinorCheckIn);

            return Core.ActionProvider.ActionResult.Default;
        }

        public Core.ActionProvider.ActionResult CheckInMajor(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper, string method)
        {
            ((SPFile)wrapper.PrimaryObject).CheckIn("", Microsoft.SharePoint.SPCheckinType.MajorCheckIn);

            return Core.ActionProvider.ActionResult.Default;
        }

        /// <summary>
        /// OverwriteCheckIn replaces the current version instead of adding a new one.
        /// </summary>
        public Core.ActionProvider.ActionResult CheckInOverwrite(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper, string method)
        {
            ((SPFile)wrapper.PrimaryObject).CheckIn("", Microsoft.SharePoint.SPCheckinType.OverwriteCheckIn);

            return Core.ActionProvider.ActionResult.Default;
        }

        /// <summary>
        /// UndoCheckOut drops the pending changes and releases the check-out.
        /// </summary>
        public Core.ActionProvider.ActionResult DiscardCheckOut(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper, string method)
        {
            ((SPFile)wrapper.PrimaryObject).UndoCheckOut();

            return Core.ActionProvider.ActionResult.Default;
        }

        public Core.ActionProvider.ActionResult Publish(Core.HierarchyProvider.HierarchyNode node, Core.HierarchyProvider.ObjectWrapper wrapper, string method)
        {
            SPFile spFile = ((SPFile)wrapper.PrimaryObject);

            // A file outside any list has an empty ParentListId; it is neither published nor
            // approved, and the default result is still returned.
            Guid parentListGuid = spFile.ParentFolder.ParentListId;
            if (!parentListGuid.Equals(Guid.Empty))
            {
                SPList parentList = spFile.ParentFolder.ParentWeb.Lists[parentListGuid];
                // Publishing only applies when minor versions are enabled; it promotes the current
                // draft to a major version.
                if (parentList.EnableMinorVersions)
                {
                    spFile.Publish("");
                }
                // Runs after Publish so that, when both settings are on, the newly published
                // version is the one approved.
                if (parentList.EnableModeration)
                {
                    spFile.Approve("");
                }
            }

            return Core.ActionProvider.ActionResult.Default;
        }

    }
}
