/*
 * Declares a callback type that receives an SPWeb with its event arguments, and a serializable set
 * of scopes for web-level work.
 */
namespace fenmemex.SPServices.Instructions
{
    using Microsoft.SharePoint;
    using System;

    public delegate void WebActionHandler(SPWeb web, WebActionEventArgs args);

    [Serializable]
    public enum WebScope
    {
        Single,
        Recursive,
        RecursiveExcludeFirst,
        // The scopes WebFeaturesInstruction works with.
        Web,
        AllWebs,
        All,
        Site
    }
}
