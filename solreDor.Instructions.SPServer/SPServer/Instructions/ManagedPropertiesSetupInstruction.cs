/*
 * Reads every managed property of the search schema reached through the site at SiteUrl and
 * returns them as XML in Result. Each property becomes a record of three text entries, keyed
 * "Name:", "PID:" and "Category:", the last taken from its ManagedType; the list of records is
 * then turned into a table and serialised by the ToDataTable and ToXml helpers.
 */
namespace solreDor.Instructions.SPServer.Instructions
{
    using Microsoft.Office.Server.Search.Administration;
    using Microsoft.SharePoint;
    using System.Collections.Generic;
    using System.Linq;
    using solreDor.Instructions;
    using solreDor.Instructions.SPServer;

    public class ManagedPropertiesSetupInstruction : AbstractInstruction
    {
        public string SiteUrl = "Url";

        public override void Run()
        {
            Schema schema = new Schema(SearchContext.GetContext(new SPSite(this.SiteUrl)));
            ManagedPropertyCollection managedProperties = schema.AllManagedProperties;
            List<Dictionary<string, string>> propertyRecords = new List<Dictionary<string, string>>();
            managedProperties.OfType<ManagedProperty>().ToList().ForEach(delegate (ManagedProperty managedProperty) {
                Dictionary<string, string> dict = new Dictionary<string, string>();
                dict.Add("Name:", managedProperty.Name.ToSPString());
                dict.Add("PID:", managedProperty.PID.ToSPString());
                dict.Add("Category:", managedProperty.ManagedType.ToSPString());
                propertyRecords.Add(dict);
            });
            base.Result = propertyRecords.ToDataTable().ToXml();
        }
    }
}
