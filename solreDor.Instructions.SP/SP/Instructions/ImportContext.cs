using Microsoft.SharePoint.Deployment;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions.SP.Instructions
{
    public partial class ImportInstruction
    {
        private sealed partial class ImportContext
        {
            /// <summary>
            /// Logs, through the instruction, that the import into the opened web has begun.
            /// </summary>
            public void OnImportStarted(object sender, SPDeploymentEventArgs e)
            {
                LogManager.LogMessage(Instruction, string.Format("Import started into {0}", Web.Url));
            }
        }
    }
}
