/*
 * Writes migrated metadata onto SharePoint files. For each map entry in a web, ProcessWeb finds
 * the destination file and combines the source document's metadata with the destination's. It
 * passes the result to SetDocumentMetadata, which resolves each key to a list field through
 * GetField's fallback lookups, sets or clears the value, saves the item by the chosen update
 * method and may check the file in. Entries with no destination URL, a missing file or no list
 * item are skipped. Failures are logged per item so one bad file does not stop the rest, and the
 * loop returns early when the worker is stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Publishing.Navigation;
using solreDor.Instructions;
using solreDor.Instructions.BO;
using solreDor.Instructions.SP;
using solreDor.Instructions.DTO;
using solreDor.Instructions.DownloadSpider.Helpers;
using solreDor.Instructions.DownloadSpider.BO;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.SP.Migration;
using solreDor.Instructions.SP.Helpers;
using solreDor.Instructions.SPServer.Helpers;
using solreDor.Instructions.SPServer.Utilities;
using ContentType = Microsoft.SharePoint.SPContentType;

namespace solreDor.Instructions.SPServer
{
    /// <summary>
    /// Update items metadata
    /// </summary>
    public class ItemMetadataInstruction : BaseEnvelopeInstruction
    {
        /// <summary>
        /// Chooses how SetDocumentMetadata saves each item; it starts from
        /// Parameters.DefaultUpdateMethod and is converted with ToUpdateMethod before use.
        /// </summary>
        public EnumProp<UpdateMethodEnum> UpdateMethod;
        /// <summary>
        /// When true, a file that is still checked out after the save is checked in with an empty
        /// comment.
        /// </summary>
        public bool Commit;

        private static bool CommitOnLogLevelChanged = Parameters.CommitOnLogLevelChanged;

        public ItemMetadataInstruction()
            : base()
        {
            UpdateMethod = new EnumProp<UpdateMethodEnum>(Parameters.DefaultUpdateMethod);
            Commit = Parameters.DefaultUpdateCommit;
        }

        /// <summary>
        /// Handles one web's share of the map entries; each entry pairs the downloaded source
        /// document with its destination, and both carry metadata.
        /// </summary>
        public override void ProcessWeb(AbstractInstruction caller, SPWeb web, List<KeyValuePair<DownloadDocument, SPDestination>> items)
        {
            CommitOnLogLevelChanged = Parameters.CommitOnLogLevelChanged;

            foreach (var item in items)
            {
                //Worker has been canceled or paused.
                if (caller.WorkerShouldStop()) return;

                // An entry without a destination URL has no file to update, so it is skipped.
                if (item.Value.DestinationUrl == null)
                {
                    continue;
                }

                SPFile spFile = null;
                try
                {
                    spFile = web.GetFile(item.Value.DestinationUrl);
                }
                catch (Exception ex)
                {
                    // If GetFile throws, the error is logged and only this entry is skipped
                    // instead of ending the loop.
                    this.OutputLogFormat("File {0} does not exists", item.Value.DestinationUrl);
                    OutputException(ex);
                    continue;
                }
                // A missing file is reported and skipped: reading its Item would throw.
                if (!spFile.ExistsOnServer())
                {
                    caller.OutputInfoFormat("File {0} does not exists at {1}.", item.Value.DestinationUrl, web.Url);
                    continue;
                }
                // A file that exists but has no list item has no fields to set, so it is skipped.
                if (spFile.Item == null) continue;

                try
                {
                    var spItem = spFile.GetListItem();
                    var list = spFile.GetList<SPDocumentLibrary>();
                    // The metadata written is the source document's list combined with the
                    // destination's through Override.
                    var itemMetadata = item.Key.MetaData.Override(item.Value.MetaData);
                    this.SetDocumentMetadata(spItem, spFile, list, itemMetadata, web, UpdateMethod.ToUpdateMethod(), Commit);
                }
                catch (Exception ex)
                {
                    // Any failure while setting one file's metadata is reported through the
                    // caller, and the loop moves on to the next entry.
                    caller.OutputException(ex);
                }
            }
        }

        public override List<AbstractInstruction> GetSamples()
        {
            return new List<AbstractInstruction>()
            {
                new ItemMetadataInstruction()
                {
                    Tags = new string[] { "Debug" },
                    InstanceId = "ENTER_INSTANCE_ID",
                    SharePointUrl = "ENTER_SITE_URL",
                    NumberOfThreads = 1,
                    UpdateMethod = UpdateMethodEnum.Clear,
                    SelectionTerms =
                    {
                        new SelectionTerm() { Predicate = SelectionPredicate.Contains, Property = Parameters.STORE_MAP_RELATIVE_DESTINATION_URL.ToName(), Text = "ENTER_FOLDER_URL" }
                    },
                    EnvelopesPathIn = @"ENTER_ENVELOPE_FOLDER",
                    EnvelopesPathOut = @"ENTER_DESTINATION_ENVELOPE_FOLDER",
                },
            };
        }

        #region Generic Helpers

        /// <summary>
        /// Writes each value to the item's field of that key (found as GetField finds it; a key
        /// without a field is logged), or empties those fields with Clear, saves the item by the
        /// update method and, with commit, checks the file in when it is checked out.
        /// </summary>
        private void SetDocumentMetadata(SPListItem item, SPFile file, SPDocumentLibrary library, List<Metadata> metadata, SPWeb web, UpdateMethodEnum updateMethod, bool commit)
        {
            // Keys are applied in list order, so if two keys resolve to the same field, the later
            // value is the one saved.
            foreach (var meta in metadata)
            {
                var field = GetField(meta.Key, library);
                if (field == null)
                {
                    this.OutputLogFormat("No field {0} in {1}.", meta.Key, library.Title);
                    continue;
                }
                // With Clear, the value is ignored and the field is set to null, so a key holding
                // "A" still leaves its field empty.
                item[field.InternalName] = updateMethod == UpdateMethodEnum.Clear ? null : meta.Value;
            }
            // None writes nothing to the server. Every value other than Update,
            // UpdateOverwriteVersion and None, Clear included, falls to SystemUpdate(false), which
            // saves without adding a version or changing the Modified fields.
            switch (updateMethod)
            {
                case UpdateMethodEnum.Update: item.Update(); break;
                case UpdateMethodEnum.UpdateOverwriteVersion: item.UpdateOverwriteVersion(); break;
                case UpdateMethodEnum.None: break;
                default: item.SystemUpdate(false); break;
            }
            // CheckOutType None means the file is not checked out, so CheckIn runs only for
            // checked-out files, and even after None was chosen.
            if (commit && file.CheckOutType != SPFile.SPCheckOutType.None) file.CheckIn(string.Empty);
            this.OutputInfoFormat("Metadata of {0} set.", file.ServerRelativeUrl);
        }

        /// <summary>
        /// Tries several lookups in turn and returns the first field found, or null. Each lookup's
        /// exceptions are swallowed, so a failure simply moves on to the next attempt.
        /// </summary>
        private SPField GetField(string fieldName, SPList docList)
        {
            SPField siteColumnField = null;
            try
            {
                // The first attempt matches by name through the collection's GetField.
                siteColumnField = docList.Fields.GetField(fieldName);
            }
            catch { }

            //If not found, try by ID
            if (siteColumnField == null)
            {
                Guid siteColumnFieldGuid;
                // A key that parses as a GUID is also tried as a field ID.
                if (Guid.TryParse(fieldName, out siteColumnFieldGuid))
                {
                    try { siteColumnField = docList.Fields[siteColumnFieldGuid]; } catch { }
                }
            }

            if (siteColumnField == null)
            {
                // Next, the key is tried as an internal name as given, then after ToInternalName
                // converts it.
                try { siteColumnField = docList.Fields.SPGetFieldByInternalName(fieldName); }
                catch { }
            }
            if (siteColumnField == null)
            {
                try { siteColumnField = docList.Fields.SPGetFieldByInternalName(fieldName.ToInternalName()); }
                catch { }
            }

            if (siteColumnField == null)
            {
                try
                {
                    string cleanFieldName = fieldName.ToInternalName();
                    cleanFieldName = cleanFieldName.ToInternalName();
                    siteColumnField = docList.Fields.GetField(cleanFieldName);
                }
                catch { }
            }

            return siteColumnField;
        }
        #endregion
    }
}
