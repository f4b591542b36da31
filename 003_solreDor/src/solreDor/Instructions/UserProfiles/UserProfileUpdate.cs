using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Web;
using Microsoft.SharePoint;
using solreDor.Logs;
using solreDor.Instructions.BO;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.Office.Server.UserProfiles;

namespace solreDor.Instructions.UserProfiles
{
    public class UserProfileUpdate : AbstractInstruction
    {
        public string Url { get; set; }
        public List<UserProfileRecord> Records = new List<UserProfileRecord>();

        public override AbstractInstruction GetSample()
        {
            var instruction = new UserProfileUpdate();
            instruction.Tags = new string[] { "UPROFILE" };
            instruction.SiteURL = InstructionHelperSP.GetRootSite();
            instruction.Records = new List<UserProfileRecord>();
            var record = new UserProfileRecord();
            record.UserName = "johndoe";
            record.Properties = new List<PropertyValue>();
            var prop = new PropertyValue();
            prop.Name = "SPS-Department";
            prop.Values = "Accounting|Administration".Split('|').ToList();
            prop.UpdateType = UserProfilePropertySetType.Overwrite;
            record.Properties.Add(prop);

            instruction.Records.Add(record);
            return instruction;
        }

        public override void Run()
        {
            InstructionHelperSP.Upload(this, GetUploadSite(), Records);
        }

        void PropertyUpdate(UserProfile oProfile, PropertyValue prop)
        {
            LogManager.Info(this, "Attempt update profile {0}, up type {1}", prop.Name, ((UserProfilePropertySetType)prop.UpdateType).ToString());
            // The profile property is matched by exact, case-sensitive name; an unknown name
            // leaves this null and the next line throws, which Update logs before it moves on to
            // the next record.
            var prfProperty = (oProfile.Properties.ToList<ProfileSubtypeProperty>()).FirstOrDefault(x => x.Name == prop.Name);
            // Properties whose core type is bigint are skipped and never written.
            if (prfProperty.CoreProperty.Type == "bigint")
                return;
            if (prfProperty.CoreProperty.Type == "nvarchar")
            {
                LogManager.Info(this, "Update with values {0}", prop.Values.Count == 0 ? "" : prop.Values.Aggregate((i, s) => i + "|" + s));
                Object value = oProfile[prfProperty.Name].Value;
                if (prop.UpdateType == UserProfilePropertySetType.SetIfEmpty)
                {
                    if (value == null)
                    {
                        string value2 = prop.Values.First();
                        // Only the first supplied value is stored, cut to the core property's
                        // length; with an empty Values list First() throws.
                        if (value2.Length > prfProperty.CoreProperty.Length)
                            value2 = value2.Substring(0, prfProperty.CoreProperty.Length);
                        oProfile[prfProperty.Name].Value = value2;
                    }
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Overwrite)
                {
                    // The field is blanked first so an empty Values list still ends as an empty
                    // string rather than keeping the old value.
                    oProfile[prfProperty.Name].Value = string.Empty;
                    if (prop.Values.Count > 0)
                    {
                        string value2 = prop.Values.First();
                        if (value2.Length > prfProperty.CoreProperty.Length)
                            value2 = value2.Substring(0, prfProperty.CoreProperty.Length);
                        oProfile[prfProperty.Name].Value = value2;
                    }
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Clear)
                {
                    oProfile[prfProperty.Name].Value = string.Empty;
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Append)
                {
                    if (oProfile[prfProperty.Name].Value == null)
                        oProfile[prfProperty.Name].Value = string.Empty;
                    // The new value is joined straight onto the old one with no separator, and the
                    // total is cut to the core length, so the added text is the part that gets
                    // lost. For example, with length 10, "abcdefgh" plus "xyz" gives "abcdefghxy".
                    string value2 = oProfile[prfProperty.Name].Value + prop.Values.First();
                    if (value2.Length > prfProperty.CoreProperty.Length)
                        value2 = value2.Substring(0, prfProperty.CoreProperty.Length);
                    oProfile[prfProperty.Name].Value = value2;
                }
            }
            else if (prfProperty.CoreProperty.Type == "ntext")
            {
                LogManager.Info(this, "Update with values {0}", prop.Values.Count == 0 ? "" : prop.Values.Aggregate((i, s) => i + "|" + s));
                Object value = oProfile[prfProperty.Name].Value;
                if (prop.UpdateType == UserProfilePropertySetType.SetIfEmpty)
                {
                    if (value == null)
                    {
                        string value2 = prop.Values.First();
                        // Line breaks are removed before truncation, so the length limit counts
                        // only the characters that remain.
                        value2 = value2.Replace("\r\n", string.Empty);
                        if (value2.Length > prfProperty.CoreProperty.Length)
                            value2 = value2.Substring(0, prfProperty.CoreProperty.Length);
                        oProfile[prfProperty.Name].Value = value2;
                    }
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Overwrite)
                {
                    oProfile[prfProperty.Name].Value = string.Empty;
                    if (prop.Values.Count > 0)
                    {
                        string value2 = prop.Values.First();
                        value2 = value2.Replace("\r\n", string.Empty);
                        if (value2.Length > prfProperty.CoreProperty.Length)
                            value2 = value2.Substring(0, prfProperty.CoreProperty.Length);
                        oProfile[prfProperty.Name].Value = value2;
                    }
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Clear)
                {
                    oProfile[prfProperty.Name].Value = string.Empty;
                }
                else if (prop.UpdateType == UserProfilePropertySetType.Append)
                {
                    if (oProfile[prfProperty.Name].Value == null)
                        oProfile[prfProperty.Name].Value = string.Empty;
                    string value2 = oProfile[prfProperty.Name].Value + prop.Values.First();
                    // CRLF is stripped from the joined text, so any line breaks already in the
                    // stored value are removed as well.
                    value2 = value2.Replace("\r\n", string.Empty);
                    if (value2.Length > prfProperty.CoreProperty.Length)
                        value2 = value2.Substring(0, prfProperty.CoreProperty.Length);
                    oProfile[prfProperty.Name].Value = value2;
                }
            }
            else
            {
                // Datetime properties, and any other type not handled above, are left unchanged.
                if (prfProperty.CoreProperty.Type == "datetime")
                    return;
                if (prfProperty.CoreProperty.Type == "Taxonomy")
                {
                    // A Taxonomy property with no term set is skipped in every mode.
                    if (prfProperty.CoreProperty.TermSet != null)
                    {
                        ProfileValueCollectionBase values = oProfile[prfProperty.Name];
                        // Overwrite both clears and adds, Clear only clears, Append only adds, and
                        // SetIfEmpty does nothing for taxonomy properties.
                        if ((prop.UpdateType == UserProfilePropertySetType.Overwrite) || (prop.UpdateType == UserProfilePropertySetType.Clear))
                        {
                            values.Clear();
                        }
                        if ((prop.UpdateType == UserProfilePropertySetType.Overwrite) || (prop.UpdateType == UserProfilePropertySetType.Append))
                        {
                            prop.Values.ForEach(x => values.Add(x));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each record is committed separately, so a failure on one user is logged and the rest are
        /// still processed.
        /// </summary>
        public void Update(string url, List<UserProfileRecord> records)
        {
            using (var site = new SPSite(url))
            {
                using (var web = site.OpenWeb())
                {
                    SPServiceContext context = SPServiceContext.GetContext(site);
                    UserProfileManager pm = null;
                    try
                    {
                        // If the manager cannot be built, the error is logged and every record
                        // then fails on the null pm, and each failure is logged too.
                        pm = new UserProfileManager(context);
                    }
                    catch (Exception ex)
                    {
                        LogManager.Error(this, ex);
                    }
                    records.ToList().ForEach(record =>
                    {
                        try
                        {
                            UserProfile oProfile = pm.GetUserProfile(record.UserName);
                            foreach (PropertyValue prop in record.Properties)
                            {
                                PropertyUpdate(oProfile, prop);
                            }
                            oProfile.Commit();
                        }
                        catch (Exception ux)
                        {
                            LogManager.Error(this, ux);
                        }
                    });
                }
            }
        }
    }

    public class PropertyValue
    {
        [System.Xml.Serialization.XmlAttribute] public string Name;
        public List<string> Values = new List<string>();
        /// <summary>
        /// If no update type is given, new entries append.
        /// </summary>
        public EnumProp<UserProfilePropertySetType> UpdateType = new EnumProp<UserProfilePropertySetType>(UserProfilePropertySetType.Append);
    }
}
