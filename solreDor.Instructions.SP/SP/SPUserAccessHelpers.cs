// The helpers SPUserAccessInstruction calls: its report lines, the user and table helpers
// (Sharepoint), its report folder (Instruction) and the path extensions.
using System;
using System.Data;
using System.IO;
using System.Web.Security;
using Microsoft.SharePoint;

namespace solreDor.Instructions.SP
{
    public partial class SPUserAccessInstruction
    {
        private string context;

        /// <summary>
        /// The site the run works on; the report lines name it.
        /// </summary>
        private void SetContext(string siteUrl)
        {
            context = siteUrl;
        }

        /// <summary>
        /// Adds the report line to the instruction's response (one line each) and logs it.
        /// </summary>
        private void RecordProcessingReport(AbstractInstruction instruction, string report)
        {
            instruction.Response += report + Environment.NewLine;
            instruction.NotifyInformation(report);
        }

        private string RecordReport(string title, string file)
        {
            return string.Format("{0} of {1}: {2}", title, context, file);
        }

        private string RecordReport(SPUser user)
        {
            return string.Format("User {0} ({1}, id {2}) of {3}", user.LoginName, user.Name, user.ID, context);
        }
    }

    public static class Sharepoint
    {
        /// <summary>
        /// Whether the accounts come from Active Directory through the membership provider of the
        /// host program.
        /// </summary>
        public static bool IsUsingActiveDirectoryMembershipProvider(SPWeb web)
        {
            return Membership.Provider is ActiveDirectoryMembershipProvider;
        }

        /// <summary>
        /// The users of the web's site collection.
        /// </summary>
        public static SPUserCollection GetUsers(SPWeb web)
        {
            return web.SiteUsers;
        }

        /// <summary>
        /// An empty table of the instruction's kind with these columns.
        /// </summary>
        public static DataTable BuildDataTable(AbstractInstruction instruction, string[] columns)
        {
            return instruction.DefineDataTable(columns);
        }

        /// <summary>
        /// Gives the cells left empty an empty text and takes the rows as they are.
        /// </summary>
        public static void Normalize(DataTable table)
        {
            foreach (DataRow row in table.Rows)
            {
                foreach (DataColumn column in table.Columns)
                {
                    if (row.IsNull(column))
                    {
                        row[column] = string.Empty;
                    }
                }
            }
            table.AcceptChanges();
        }
    }

    public static class Instruction
    {
        /// <summary>
        /// A new folder name under the temporary folder (made when a file is put in it).
        /// </summary>
        public static string GenerateRandomFolder()
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        }
    }

    public static class PathExtensions
    {
        public static bool IsEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }

        /// <summary>
        /// The path of the file name in the folder, making the folder where it is missing.
        /// </summary>
        public static string FillUpPath(this string folder, string name)
        {
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }
    }
}
