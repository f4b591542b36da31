using System;
using Microsoft.SharePoint;

namespace solreDor.Instructions.SPServer
{
    /// <summary>
    /// Serializable with implicit numbering, so inserting or reordering members changes stored
    /// values.
    /// </summary>
    [Serializable()]
    public enum UpdateMethodEnum
    {
        SystemUpdate,
        UpdateOverwriteVersion,
        Update,
        None,
        /// <summary>
        /// The fields named by the metadata are emptied (saved as SystemUpdate does).
        /// </summary>
        Clear
    }
}
