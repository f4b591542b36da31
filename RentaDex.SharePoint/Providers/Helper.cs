/*
 * Splits hierarchy node keys of the form value|type on the pipe; a key without a pipe comes back
 * whole from both methods.
 */
using System;

namespace RentaDex.SharePoint.Providers
{
    public static class Helper
    {
        public static string GetFirstSepPart(string key)
        {
            return key.Split(new char[] { '|' })[0];
        }

        public static string GetLastSepPart(string key)
        {
            string[] parts = key.Split('|');
            return parts[parts.Length - 1];
        }
    }
}
