/*
 * Works out, from an SPFile's list, check-out level and item fields, which moderation actions
 * apply to it and whether it must be checked out before editing. Both methods first look up the
 * file's parent list ID and offer nothing for a file outside any list.
 */
using System;
using Microsoft.SharePoint;

namespace RentaDex.SharePoint.WPEditor.Helpers
{
    internal class FileHelper
    {
        #region Methods (2) 

        // Internal Methods (2) 

        internal static FileModerationActions GetFileModerationActions(SPFile file)
        {
            Guid id = file.ParentFolder.ParentListId;

            // A file that is not in a list has an empty parent list ID, so no actions are offered.
            if (id.Equals(Guid.Empty))
            {
                return FileModerationActions.None;
            }

            SPList list = file.ParentFolder.ParentWeb.Lists[id];

            FileModerationActions actions = FileModerationActions.None;

            // At the Checkout level only check-in and discard are offered, and the item fields are
            // not read.
            if (file.Level == SPFileLevel.Checkout)
            {
                actions |= FileModerationActions.CheckIn | FileModerationActions.DiscardCheckOut;
            }
            else
            {
                SPListItem item = file.Item;

                if (item != null)
                {
                    try
                    {
                        object checkoutUser = item["CheckoutUser"];

                        // With no check-out user, CheckOut is offered. For example, a moderation
                        // status of "2" parses to 2, which is non-zero, so the result is CheckOut
                        // | Publish.
                        if (checkoutUser == null || String.IsNullOrEmpty(checkoutUser.ToString()))
                        {
                            actions |= FileModerationActions.CheckOut;

                            object moderationStatus = item["_ModerationStatus"];

                            int iModerationStatus = Int32.Parse(moderationStatus.ToString());

                            if (iModerationStatus != 0)
                            {
                                actions |= FileModerationActions.Publish;
                            }
                        }
                        else
                        {
                            actions |= FileModerationActions.DiscardCheckOut;
                        }
                    }
                    catch
                    {

                    }
                }
            }

            return actions;
        }

        internal static bool FileNeedsCheckout(SPFile file)
        {
            Guid id = file.ParentFolder.ParentListId;

            if (id.Equals(Guid.Empty))
            {
                return false;
            }

            SPList list = file.ParentFolder.ParentWeb.Lists[id];

            // True only when the list forces check-out, the file is not already at the Checkout
            // level and its parent folder is not named "forms" in any letter case.
            return list.ForceCheckout &&
                   file.Level != SPFileLevel.Checkout &&
                    String.Compare(file.ParentFolder.Name, "forms", true) != 0;
        }

        #endregion Methods 
   }
}
