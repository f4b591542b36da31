/*
 * A list item event receiver type that overrides no event methods.
 */
namespace solreDor.SP.EventHandlers
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Security;

    public class SPReceiverSample : SPItemEventReceiver
    {
        public SPReceiverSample()
        {
        }
    }
}
