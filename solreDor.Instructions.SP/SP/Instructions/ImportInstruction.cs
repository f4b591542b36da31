/*
 * Runs a SharePoint content-deployment import configured by this instruction's public properties.
 * Run calls Import and logs any exception it throws rather than letting it escape. Import hands a
 * new SPImportSettings and this instruction to SharePointBuilder.FillSettings and opens the site
 * at SiteUrl along with a web from it. It then attaches the logging handlers and an ImportContext
 * to the deployment events and runs SPImport. The context's web is disposed in a finally block and
 * the site by its using block, so both are released whether the import succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Deployment;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions.SP.Instructions
{
    public partial class ImportInstruction : AbstractInstruction
    {
        private EnumProp<ExportType> _exportType;

        public EnumProp<ExportType> ExportType
        {
            get => _exportType;
            set => _exportType = value;
        }

        /// <summary>
        /// Imports a set of artifacts.
        /// </summary>
        public override void Run()
        {
            // Exceptions from building the settings, opening the site or running the import are
            // logged against this instruction and not rethrown, so callers of Run do not see them.
            try
            {
                Import();
            }
            catch (Exception exception)
            {
                LogManager.LogError(this, exception);
            }
        }

        /// <summary>
        ///     Runs an SPImport object with the settings of this instruction.
        /// </summary>
        private void Import()
        {
            SPImportSettings impSettings = new SPImportSettings();
            // FillSettings is given the fresh settings object and this instruction, and its result
            // is cast back to SPImportSettings before use.
            impSettings = (SPImportSettings) SharePointBuilder.FillSettings(impSettings, this);
            // OpenWeb with no argument opens the web addressed by the URL the site was created
            // from, here SiteUrl.
            using (var site = new SPSite(SiteUrl))
            {
                var context = new ImportContext();
                context.Instruction = this;
                // The context carries both the opened web and this instruction, and its
                // OnImportStarted method is subscribed to the import's Started event below.
                context.Web = site.OpenWeb();
                try
                {
                    // Handlers are attached before Run so that errors, the start notification and
                    // each imported object are reported while the import executes.
                    var import = new SPImport(impSettings);
                    import.Error += this.onDeploymentError;
                    import.Started += context.OnImportStarted;
                    import.ObjectImported += this.onDeploymentObjectImported;
                    import.Run();
                }
                finally
                {
                    // Disposing the web here, inside the site's using block, releases it before
                    // the site itself is disposed, even when SPImport throws.
                    if (context.Web != null)
                    {
                        context.Web.Dispose();
                    }
                }
            }
        }

        #region SPImportSettings equivalent

        /// <summary>
        /// Each property shares its name with an SPImportSettings member, and the enum-valued ones
        /// are wrapped in EnumProp and assigned plain enum values in the sample below.
        /// </summary>
        public bool ActivateSolutions { get; set; }
        public string BaseFileName { get; set; }
        public bool CommandLineVerbose { get; set; }
        public bool FileCompression { get; set; }
        public string FileLocation { get; set; }
        public bool HaltOnNonfatalError { get; set; }
        public bool HaltOnWarning { get; set; }
        public bool IgnoreWebParts { get; set; }
        public EnumProp<SPIncludeSecurity> IncludeSecurity { get; set; }
        public EnumProp<SPIncludeUserCustomAction> IncludeUserCustomAction { get; set; }
        public string LogFilePath { get; set; }
        public bool RetainObjectIdentity { get; set; }
        public string SiteUrl { get; set; }
        public bool SuppressAfterEvents { get; set; }
        public EnumProp<SPUpdateVersions> UpdateVersions { get; set; }
        public EnumProp<SPImportUserInfoDateTimeOption> UserInfoDateTime { get; set; }

        public string WebUrl { get; set; }

        /// <summary>
        ///     Returns a set of ImportInstruction samples.
        /// </summary>
        public override List<AbstractInstruction> GetSamples() =>
            new List<AbstractInstruction>
            {
                new ImportInstruction
                {
                    // The sample sets each property of this region, with file paths on the local
                    // disk and both URLs pointing at localhost.
                    ActivateSolutions = true,
                    BaseFileName = "ExportDmoz",
                    CommandLineVerbose = true,
                    FileCompression = true,
                    FileLocation = "C:\\Deployments\\",
                    HaltOnNonfatalError = true,
                    HaltOnWarning = true,
                    IgnoreWebParts = true,
                    IncludeSecurity = SPIncludeSecurity.All,
                    IncludeUserCustomAction = SPIncludeUserCustomAction.IncludeAnonymous,
                    LogFilePath = "C:\\",
                    RetainObjectIdentity = true,
                    SiteUrl = "http://localhost/",
                    WebUrl = "http://localhost/",
                    SuppressAfterEvents = true,
                    UpdateVersions = SPUpdateVersions.Append,
                    UserInfoDateTime = SPImportUserInfoDateTimeOption.ImportAll,
                    Tags = new[] {"1"},
                    InstanceId = "ExportInstruction1"
                }
            }.ToList();

        /// <summary>
        ///     Logs errors raised by the deployment process.
        /// </summary>
        /// <param name="sender">
        ///     sender of the event.
        /// </param>
        /// <param name="e">
        /// 	event information.
        /// </param>
        private void onDeploymentError(object sender, SPDeploymentErrorEventArgs e)
        {
            // The handler only writes the error message to the log, first with a prefix and then
            // as received, and does not change the event arguments.
            LogManager.LogError(this, string.Format("Deployment error: {0}", e.ErrorMessage));
            LogManager.LogError(this, e.ErrorMessage);
        }

        /// <summary>
        ///     Logs each imported object.
        /// </summary>
        /// <param name="sender">
        ///     sender of the event.
        /// </param>
        /// <param name="e">
        /// 	event information.
        /// </param>
        private void onDeploymentObjectImported(object sender, SPObjectImportedEventArgs e)
        {
            // One message is logged per imported object, giving its source URL and object type.
            LogManager.LogMessage(this, string.Format("Import for object {0} of type {1}", e.SourceUrl,
                e.Type));
        }

        #endregion

        private sealed partial class ImportContext
        {
            /// <summary>
            /// Web is set from site.OpenWeb in Import and disposed there, and Instruction points
            /// back to the instruction that opened it.
            /// </summary>
            public SPWeb Web;
            public ImportInstruction Instruction;
        }
    }
}
