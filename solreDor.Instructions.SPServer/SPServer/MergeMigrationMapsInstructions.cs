using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using solreDor.Instructions;
using solreDor.Instructions.DTO;
using solreDor.Instructions.BO;
using solreDor.Instructions.SP.Migration;
using solreDor.Instructions.DownloadSpider.Helpers;
using solreDor.Instructions.SPServer.Helpers;
using solreDor.Instructions.Helpers;

namespace solreDor.Instructions.SPServer
{
    /// <summary>
    /// Merge two migration map, according to given terms
    /// </summary>
    public class MergeMigrationMapsInstructions : AbstractInstruction
    {
        #region Properties
        /// <summary>
        /// Any web URL in the site collection and where the migration map will be saved.
        /// </summary>
        public string MainDocumentPath;
        public string NewDocumentPath;
        /// <summary>
        /// Get documents those metadata match these terms, and process only these files
        /// </summary>
        public List<SelectionTerm> SelectionTerms;
        #endregion Properties

        private MigrationMapHelper mmh = new MigrationMapHelper();
        private MigrationHelper mh;
        private InputHelper ih = new InputHelper();
        private FixLinksHelper flh;

        public override List<AbstractInstruction> GetSamples()
        {
            return new List<AbstractInstruction>()
            {
                new MergeMigrationMapsInstructions()
                {
                    MainDocumentPath = "{md}/url?template=files",
                    NewDocumentPath="{md}/url2?template=files",
                    Tags = new string[]{ "Debug" }
                },
            };
        }
        /// <summary>
        /// Entries in the new map that pass the selection terms update or extend the main map, and
        /// the result overwrites the main map file.
        /// </summary>
        public override void Run()
        {
            //Initialize
            mmh.SetParent(NotifyGeneric);
            ih.SetParent(NotifyGeneric);
            List<DocEnvelope> original = mmh.LoadDocument(MainDocumentPath);
            var docs = mmh.LoadDocument(NewDocumentPath);
            var selected = ih.GetSelection(docs, SelectionTerms);

            selected.ForEach(env => {
                //Check if item already exists in original
                var existing = original.FirstOrDefault(doc => doc.SourceUrl == env.SourceUrl);
                if (existing != null)
                {
                    // Only MigrationLevel and AttachedFiles are copied; every other field of the
                    // existing entry keeps its original value.
                    existing.MigrationLevel = env.MigrationLevel;
                    existing.AttachedFiles = env.AttachedFiles; //Overwrite attched files from env, since env is the element used
                } else
                {
                    //Add to the end of the list
                    original.Add(env);
                }
            });

            //Save new map
            mmh.SaveDocument(original, MainDocumentPath);
        }
    }
}
