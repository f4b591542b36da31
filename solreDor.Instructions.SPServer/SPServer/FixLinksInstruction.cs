/*
 * For each web, passes link rewriting to FixLinksHelper together with this instruction's
 * envelopes. The caller's stop flag and notification handler are passed on to the helper.
 */
namespace solreDor.Instructions.SPServer
{
    using Microsoft.SharePoint;
    using System.Collections.Generic;
    using System.Linq;
    using solreDor.Instructions.SP.Migration;

    public class FixLinksInstruction : BaseEnvelopeInstruction
    {
        /// <summary>
        /// Rewrites the links of the web's pages to the migrated documents of the envelopes.
        /// </summary>
        public override void ProcessWeb(AbstractInstruction caller, SPWeb web, List<KeyValuePair<solreDor.Instructions.BO.DownloadDocument, solreDor.Instructions.BO.SPDestination>> items)
        {
            var helper = new solreDor.Instructions.DownloadSpider.Helpers.FixLinksHelper() { StopPending = caller.StopPending };
            // Routes the helper's messages to the caller's NotifyGeneric, so progress is reported
            // through the calling instruction.
            helper.SetParent(caller.NotifyGeneric);
            helper.FixLinks(web, this.Envelopes);
        }

        /// <summary>
        /// Example instance with only its tags and instance id set.
        /// </summary>
        public override List<AbstractInstruction> GetSamples() => 
            new AbstractInstruction[] { new FixLinksInstruction { 
                Tags = new string[] { "links" }, InstanceId = "1"
             } }.ToList();
    }
}
