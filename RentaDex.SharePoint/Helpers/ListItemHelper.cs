/*
 * Extension methods that read one field from a list item or item version, by field name or by
 * field ID, and return null when the stored value is null. Reference types are cast directly,
 * value types come back as nullable, and the string variants call ToString on the stored value.
 * GetUrlValue reads the field as text through the Guid reader and turns it into an
 * SPFieldUrlValue.
 */
using System;
using Microsoft.SharePoint;

namespace RentaDex.SharePoint.Helpers
{
    public static class ListItemHelper
    {
        /// <summary>
        /// The stored value is cast, not converted, so T must match its runtime type; a boxed
        /// double read as string throws InvalidCastException.
        /// </summary>
        public static T GetFieldValue<T>(this SPListItem item, string fieldName) where T : class
        {
            if (item[fieldName] == null)
                return null;
            else
                return (T)item[fieldName];
        }

        /// <summary>
        /// Value-type counterpart returning T?; unboxing needs the exact type, so a boxed double
        /// read as int throws instead of converting.
        /// </summary>
        public static T? GetFieldValue2<T>(this SPListItem item, string fieldName) where T : struct
        {
            if (item[fieldName] == null)
                return null;
            else
                return (T)item[fieldName];
        }

        public static T GetFieldValue<T>(this SPListItem item, Guid fieldID) where T : class
        {
            if (item[fieldID] == null)
                return null;
            else
                return (T)item[fieldID];
        }

        public static T? GetFieldValue2<T>(this SPListItem item, Guid fieldID) where T : struct
        {
            if (item[fieldID] == null)
                return null;
            else
                return (T)item[fieldID];
        }


        public static T GetFieldValue<T>(this SPListItemVersion item, string fieldName) where T : class
        {
            if (item[fieldName] == null)
                return null;
            else
                return (T)item[fieldName];
        }

        public static T? GetFieldValue2<T>(this SPListItemVersion item, string fieldName) where T : struct
        {
            if (item[fieldName] == null)
                return null;
            else
                return (T)item[fieldName];
        }


        /// <summary>
        /// The field must hold text; a null field yields null rather than an empty SPFieldUrlValue.
        /// </summary>
        public static SPFieldUrlValue GetUrlValue(this SPListItem item, Guid fieldID)
        {
            string s = item.GetFieldValue<string>(fieldID);
            return s == null ? null : new SPFieldUrlValue(s);
        }

        public static string GetValueAsString(this SPListItem item, string fieldName)
        {
            return item[fieldName] == null ? null : item[fieldName].ToString();
        }

        /// <summary>
        /// Maps a null field value to an empty string, for callers that concatenate or compare
        /// without a null check.
        /// </summary>
        public static string GetValueAsStringOrEmpty(this SPListItem item, string fieldName)
        {
            return item[fieldName] == null ? string.Empty : item[fieldName].ToString();
        }

        public static string GetValueAsString(this SPListItem item, Guid fieldID)
        {
            return item[fieldID] == null ? null : item[fieldID].ToString();
        }

        public static string GetValueAsStringOrEmpty(this SPListItem item, Guid fieldID)
        {
            return item[fieldID] == null ? string.Empty : item[fieldID].ToString();
        }
    }
}
