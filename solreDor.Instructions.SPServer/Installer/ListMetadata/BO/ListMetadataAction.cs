/*
 * Lists the actions a list metadata run can take; each has a fixed integer value, so a stored
 * number always maps back to the same action.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using solreDor.Instructions.SPServer;

namespace Installer.ListMetadata.BO
{
    [Serializable]
    public enum ListMetadataAction
    {
        Export = 0,
        Export_Old = 1,
        Import = 2,
        Update = 3,
        DeleteItems = 4,
        DeleteList = 5,
        RecycleItems = 6,
        Discovery = 7
    }
}
