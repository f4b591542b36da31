/*
 * Defines an instruction that runs a SharePoint keyword search against a fixed site and logs how
 * many internal results match. GetSamples extends the base samples with one KeyWordSearch and one
 * OnTheFlyInstruction. Run opens the site from SPUrl, configures a KeywordQuery and logs the
 * result table's total row count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using solreDor.Instructions.BO;
using solreDor.Instructions.DTO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Office.Server.Search.Query;
using Microsoft.SharePoint.WebControls;

namespace solreDor.Instructions.SPServer
{
    public class KeyWordSearch : AbstractInstruction
    {
        /// <summary>
        /// Site collection used to scope the query in Run.
        /// </summary>
        public string SPUrl = "http://portal.example/consult";
        public KeyWordSearch()
        {
           
        }


        /// <summary>
        /// Both added samples share one InstanceId; splitting "My Tag" on a space gives each of
        /// them two tags, My and Tag.
        /// </summary>
        public override List<AbstractInstruction> GetSamples()
        {
            List<AbstractInstruction> list = base.GetSamples();
            list.Add
                (
                    new KeyWordSearch()
                    {
                        InstanceId = "IMPEDING THE INJURED",
                        Tags = "My Tag".Split(new char[] {' '})
                    }
                );
            list.Add
            (
                new OnTheFlyInstruction()
                {
                    Command = "run spaces",
                    InstanceId = "IMPEDING THE INJURED",
                    Tags = "My Tag".Split(new char[] { ' ' })
                }
            );
            return list;
        }


        public override void Run()
        {
            using (var site = new SPSite(SPUrl))
            {
                using (var query = new KeywordQuery(site))
                {
                    // Only internal results are requested and later filtered; stemming and
                    // duplicate trimming widen and clean matches, and RowLimit caps returned rows
                    // at 200.
                    query.ResultTypes = ResultType.InternalResults;
                    query.EnableStemming = true;
                    query.TrimDuplicates = true;
                    query.RowLimit = 200;
                    // Title and path are constants, so every run issues the same query; the
                    // invariant culture keeps the formatting independent of the server locale.
                    query.QueryText = string.Format
                                                (
                                                    CultureInfo.InvariantCulture,
                                                    "Title:{0} AND Path:http://portal.example/sites/vitality/action-plan/Pages/strategies/impede.aspx",
                                                    "IMPEDING THE INJURED"
                                                );
                    Microsoft.Office.Server.Search.Query.ResultTableCollection resultCollection = query.Execute();
                    Microsoft.Office.Server.Search.Query.ResultTable table = resultCollection.Filter(ResultType.InternalResults);
                    LogMessage(table.TotalRows);
                }
            }
        }
    }
}
