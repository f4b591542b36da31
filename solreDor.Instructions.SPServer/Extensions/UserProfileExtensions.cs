using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Server.UserProfiles;

namespace solreDor.Instructions
{
    /// <summary>
    /// Profile values and account names (UserProfileUpdate).
    /// </summary>
    public static class UserProfileExtensions
    {
        /// <summary>
        /// The property's values as text.
        /// </summary>
        public static IEnumerable<string> ValueCollection(this UserProfileValueCollection values)
        {
            return values.Cast<object>().Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// The account name of a login in any form: a claims login ("i:0#.w|contoso\ann") gives the
        /// part after its last '|', any other login stays as it is.
        /// </summary>
        public static string FormatAccountName(this AbstractInstruction instruction, string login)
        {
            return login.Substring(login.LastIndexOf('|') + 1).Trim();
        }
    }
}
