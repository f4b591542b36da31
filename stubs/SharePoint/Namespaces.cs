// Stands in for SharePoint: namespaces the solreDor code imports without using any of their types.
// A namespace exists for the compiler only when it holds a public type, so each holds one marker.
namespace Microsoft.SharePoint.WebControls
{
    /// <summary>Marks the namespace; nothing of it is used.</summary>
    public static class SPWebControlsNamespaceMarker { }
}

namespace Microsoft.SharePoint.Security
{
    /// <summary>Marks the namespace; nothing of it is used.</summary>
    public static class SPSecurityNamespaceMarker { }
}

namespace Microsoft.SharePoint.Client
{
    /// <summary>Marks the namespace; nothing of it is used.</summary>
    public static class SPClientNamespaceMarker { }
}

namespace Microsoft.SharePoint.Publishing.Administration
{
    /// <summary>Marks the namespace; nothing of it is used.</summary>
    public static class PublishingAdministrationNamespaceMarker { }
}

namespace Microsoft.SharePoint.Publishing.Navigation
{
    /// <summary>Marks the namespace; nothing of it is used.</summary>
    public static class PublishingNavigationNamespaceMarker { }
}
