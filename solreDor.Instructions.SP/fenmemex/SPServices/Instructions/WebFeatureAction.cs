/*
 * Serializable set of feature actions; values are implicit, so reordering members changes their
 * numbers.
 */
namespace fenmemex.SPServices.Instructions
{
    using Microsoft.SharePoint;
    using System;

    [Serializable]
    public enum WebFeatureAction
    {
        Remove,
        Add,
        None,
        // The actions WebFeaturesInstruction applies.
        Activate,
        Deactivate
    }
}
