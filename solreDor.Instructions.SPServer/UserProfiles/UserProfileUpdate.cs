/*
 * Carries user profile records, each holding property values to write to a user's profile.
 * GetSample builds an example instruction, and Run passes the records to
 * InstructionHelperSP.Upload. Update opens the site, builds a UserProfileManager for its service
 * context, and applies each record's properties through PropertyUpdate before committing the
 * profile. A failure in one record is logged and the remaining records still run.
 */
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
            // Splitting on '|' gives the two department values "Accounting" and "Administration".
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

        public void Update(string url, List<UserProfileRecord> records)
        {
            using (var site = new SPSite(url))
            {
                using (var web = site.OpenWeb())
                {
                    SPServiceContext context = SPServiceContext.GetContext(site);
                    UserProfileManager pm = null;
                    // A failed construction is only logged, leaving pm null, so each record then
                    // fails inside its own try and is logged.
                    try
                    {
                        pm = new UserProfileManager(context);
                    }
                    catch (Exception ex)
                    {
                        LogManager.Error(this, ex);
                    }
                    // Every record has its own try block, so a missing user or a failing property
                    // update skips only that record's Commit.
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
        /// <summary>
        /// Serialized as an XML attribute, while Values and UpdateType are elements.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute] public string Name;
        public List<string> Values = new List<string>();
        /// <summary>
        /// Defaults to Append when the serialized data gives no update type.
        /// </summary>
        public EnumProp<UserProfilePropertySetType> UpdateType = new EnumProp<UserProfilePropertySetType>(UserProfilePropertySetType.Append);
    }
}
