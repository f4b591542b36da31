namespace solreDor.Instructions.SPServer
{
    using Microsoft.SharePoint;
    using System.Collections.Generic;
    using System.Linq;
    using solreDor.Instructions.SP.Migration;

    public class FixLinksInstruction : BaseEnvelopeInstruction
    {
        /// <summary>
        /// Sample instance used as a template; it sets only tags and an instance id.
        /// </summary>
        public override List<AbstractInstruction> GetSamples() => 
            new AbstractInstruction[] { new FixLinksInstruction { 
                Tags = new string[] { "links" }, InstanceId = "1"
             } }.ToList<AbstractInstruction>();
    }
}
