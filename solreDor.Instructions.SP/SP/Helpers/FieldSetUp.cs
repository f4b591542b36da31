/*
 * Creates site columns from XML and repairs lookup columns whose target list is stored as
 * something other than a GUID. The private SetUpFromFile walks each element under the root and
 * adds the element's XML as a new field when its FieldID is not yet in the web's fields; the
 * stream and file overloads only load the document and pass it on. FixFields picks the root web's
 * lookup columns by internal-name prefix. FixLookupField then points each of them at the list with
 * the matching title by writing that list's ID into the field schema.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint;
using System.Linq;
using Microsoft.SharePoint.Administration;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Web;
using System.Xml;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions.SP.Helpers
{
    public class FieldSetUp : LoggedClass
    {
        private void SetUpFromFile(XmlDocument xmlDoc, SPSite site, SPWeb web)
        {
            XmlElement xmlFieldElem;

            foreach (var node in (xmlDoc.DocumentElement.ChildNodes).Cast<XmlNode>())
            {
                if (node == null || (node.NodeType != XmlNodeType.Element || node.Name.Equals("#comment")))
                {
                    continue;
                }

                xmlFieldElem = node as XmlElement;

                try
                {
                    var attributes = xmlFieldElem.Attributes.OfType<XmlAttribute>();

                    // Elements without a FieldID attribute are skipped without a log entry; a
                    // value that is not a GUID makes the constructor throw, and the catch logs it
                    // together with the element's XML.
                    var attribute = attributes.FirstOrDefault(y => y.Name.Equals("FieldID"));

                    if (attribute != null)
                    {
                        var fieldID = new Guid(attribute.Value);

                        // Fields whose ID already exists are left alone, so running the setup
                        // again does not change columns created earlier.
                        if (web.Fields.Contains(fieldID))
                        {
                            LogMessage("Field [" + xmlFieldElem.Attributes["DisplayName"].Value + "] with ID ("
                                    + fieldID.ToString() + ") Exists");
                        }
                        else
                        {

                            LogMessage("Field Does Not Exist! [" + xmlFieldElem.Attributes["DisplayName"].Value + "] with ID ("
                                    + fieldID.ToString() + ")");

                            // The element's full markup is used as the field schema; the call
                            // returns the new field's internal name.
                            var fieldName = web.Fields.AddFieldAsXml(xmlFieldElem.OuterXml);

                            LogMessage("Done Creating the field! [" + fieldName + "]");

                            web.Fields.GetField(fieldName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("XML Node - " + xmlFieldElem.OuterXml);

                    LogException(ex);
                }
            }


        }


        /// <summary>
        /// Creates the fields in web from file
        /// </summary>
        public void SetUpFromFile(Stream stream, SPSite site, SPWeb web)
        {
            var xmlReader = XmlReader.Create(stream);
            xmlReader.MoveToContent();

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlReader);

            SetUpFromFile(xmlDoc, site, web);
        }

        /// <summary>
        /// Creates the fields in web from file
        /// </summary>
        public void SetUpFromFile(string filePath, SPSite site, SPWeb web)
        {
            var xmlDoc = new XmlDocument();
            // With no resolver, external references in the file are not fetched during the load.
            xmlDoc.XmlResolver = null;

            xmlDoc.Load(filePath);

            SetUpFromFile(xmlDoc, site, web);
        }

        /// <summary>
        /// Fixes the lookup fields of the given scope whose lookup list is not a valid ID
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="rootWeb"></param>
        public void FixFields(String scope, SPWeb rootWeb)
        {
            // Lowercasing both sides makes the prefix comparison below ignore case.
            scope = scope.ToLower();

            ////Get all Lookup fields
            var fieldsToBeFixed = new List<SPFieldLookup>();

            ////Get all lookup fields and check if their ID exists or not.
            foreach (SPField field in rootWeb.Fields)
            {
                var internalName = field.InternalName + "";
                // The prefix is the internal name up to the first space or underscore; for
                // example, "Proj_Client" gives "proj", which matches scope "PROJ". A name with no
                // separator is compared as a whole.
                var prefix = internalName.Split(' ', '_')[0].ToLower();

                if (!prefix.Equals(scope))
                {
                    continue;
                }

                // The check is for the exact type, so subclasses of SPFieldLookup such as user
                // fields are not selected.
                if (field.GetType() == typeof(SPFieldLookup))
                {
                    var fieldLookup = (SPFieldLookup)field;

                    try
                    {
                        // A LookupList that parses as a GUID counts as valid; any other value,
                        // such as a list title, puts the field on the list to fix.
                        new Guid(fieldLookup.LookupList);
                    }
                    catch (Exception)
                    {
                        fieldsToBeFixed.Add(fieldLookup);
                    }
                }

            }

            // Fixes run only after the scan of rootWeb.Fields has finished; each failure is logged
            // and the remaining fields are still processed.
            foreach (var lookupField in fieldsToBeFixed)
            {
                try
                {
                    LogMessage("Fixing Lookup for " + lookupField.LookupList);
                    FixLookupField(lookupField, rootWeb);
                }
                catch (Exception ex)
                {
                    LogException(ex);
                }

                LogMessage("-----xx-----" + lookupField.LookupList);
            }



        }

        private void FixLookupField(SPFieldLookup field, SPWeb web)
        {
            var listName = field.LookupList;

            var oldListName = listName;

            if (listName.Contains("{DynamicListName}"))
            {
                // For a value such as "Orders.{DynamicListName}", the text before the first "." or
                // ";" ("Orders") is used as the list title.
                listName = listName.Split(new[] { ".", ";" }, StringSplitOptions.None)[0];
            }

            // If no list has that title, lookupList is null and the ID read below throws; FixFields
            // logs it and continues.
            var lookupList = web.Lists.TryGetList(listName);


            // The lookup web is set to the given web and saved before the schema text is
            // rewritten.
            field.LookupWebId = web.ID;

            field.Update();

            var xmlSchema = field.SchemaXml;

            var listAttribute = "List=\"";

            // The schema is edited as text: every occurrence of List=" followed by the original
            // LookupList value, including any {DynamicListName} part, becomes List=" followed by
            // the found list's ID.
            var oldValue = listAttribute + oldListName;

            var newValue = listAttribute + lookupList.ID.ToString();

            var newSchema = xmlSchema.Replace(oldValue, newValue);

            field.SchemaXml = newSchema;
            // Update(true) pushes the rewritten schema to lists that use this column.
            field.Update(true);

        }

    }
}
