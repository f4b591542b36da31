/*
 * Provisions SharePoint content types, site columns and list bindings for a web, and logs each
 * step through the inherited LogMessage and LogException. Content types come from two sources.
 * From an XML document, each element under the root describes one type, which is created only when
 * the web has no type of that name. From code, GetCType and GetCTypeWithID return an existing type
 * by name before creating a new one. SetContentTypeToList, AddCTypeToPages and SetUpToolbox then
 * attach types and libraries to lists, and ProcessCtypeInfo copies form template names from a
 * BO.CtypeInfo onto a content type.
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
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;
using solreDor.Instructions.DTO; 

namespace solreDor.Instructions.SP.Helpers
{
    public class BaseCTypeSetUp : LoggedClass
    {
#pragma warning disable 1591

        /// <summary>
        /// Group that GetSPField assigns to the site columns it creates; it is a public, mutable
        /// field, so callers can change it before provisioning.
        /// </summary>
        public string FieldGroup = "solreDor";
        /// <summary>
        /// Group that GetCType and GetCTypeWithID assign to the content types they create; content
        /// types built from XML in SetUpFromFile do not get it.
        /// </summary>
        public string ContentTypeGroup = "solreDor";

#pragma warning restore 1591

        public BaseCTypeSetUp()
        {
        }

        /// <summary>
        /// Adds the content type to the list and removes the other content types of the list
        /// </summary>
        public void SetContentTypeToList(SPList list, SPContentType cType)
        {
            // Turns on content type management and saves it straight away, before the list's
            // ContentTypes collection is changed below.
            if (!list.ContentTypesEnabled)
            {
                LogMessage("Enabling content types in list");

                list.ContentTypesEnabled = true;

                list.Update();
            }

            // Becomes true when the list already has a type with the same name (ordinal,
            // case-sensitive comparison); in that case nothing is added or removed and the list is
            // not updated.
            var exists = false;

            var contentTypesToRemove = new List<SPContentTypeId>();

            // Queues the ID of every list content type whose name differs from cType's; the
            // Contains check keeps the same ID from being queued twice.
            foreach (SPContentType listCType in list.ContentTypes)
            {
                if (String.Equals(listCType.Name, cType.Name))
                {
                    exists = true;
                }
                else if (!contentTypesToRemove.Contains(listCType.Id))
                {
                    contentTypesToRemove.Add(listCType.Id);
                }
            }

            // The type is added, and the others removed, only when it is missing, so a list that
            // already carries it keeps all its other content types.
            if (!exists)
            {
                list.ContentTypes.Add(cType);

                foreach (var cTypeId in contentTypesToRemove)
                {
                    try
                    {
                        // IDs beginning with 0x0120, and therefore every type derived from that
                        // ID, are never deleted; each delete sits in its own try, so one failure
                        // is logged and the remaining deletes still run.
                        if (!cTypeId.ToString().StartsWith("0x0120"))
                        {
                            LogMessage("Removing content type [" + cTypeId.ToString() + "] from list");

                            list.ContentTypes.Delete(cTypeId);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogException(ex);
                    }
                }

                // A single update saves the add and all deletes together.
                list.Update();
            }
        }

        /// <summary>
        /// Creates the content types in web from file
        /// </summary>
        public void SetUpFromFile(string filePath, SPSite site, SPWeb web)
        {
            var xmlDoc = new XmlDocument();
            // With no resolver, loading does not fetch external DTDs or entities that the file
            // refers to.
            xmlDoc.XmlResolver = null;

            xmlDoc.Load(filePath);

            SetUpFromFile(xmlDoc, site, web);
        }

        public void SetUpFromFile(Stream stream, SPSite site, SPWeb web)
        {
            var xmlReader = XmlReader.Create(stream);
            // MoveToContent skips the declaration, comments and whitespace, so the document is
            // loaded from the root element.
            xmlReader.MoveToContent();

            var xmlDoc = new XmlDocument();
            xmlDoc.Load(xmlReader);

            // The whole incoming document is logged as one message, so a large file produces a
            // large log entry.
            LogMessage(xmlDoc.OuterXml);

            SetUpFromFile(xmlDoc, site, web);
        }

        /// <summary>
        /// Creates the content types in web from file
        /// </summary>
        public void SetUpFromFile(XmlDocument xmlDoc, SPSite site, SPWeb web)
        {
            XmlElement xmlTemplateElem;

            // Expects one child element per content type under the root element.
            foreach (var node in (xmlDoc.DocumentElement.ChildNodes).Cast<XmlNode>())
            {
                // Comments, text and other non-element children are skipped; every remaining
                // element is treated as one content type definition.
                if (node == null || (node.NodeType != XmlNodeType.Element || node.Name.Equals("#comment")))
                {
                    continue;
                }

                xmlTemplateElem = node as XmlElement;

                try
                {
                    // If the ContentTypeName attribute is missing, reading .Value throws; the
                    // catch below logs the node's XML and the loop moves on to the next element.
                    var ctName = xmlTemplateElem.Attributes["ContentTypeName"].Value;

                    LogMessage("XML Node [" + ctName + "]");

                    // Names are matched exactly and case-sensitively within the web's own
                    // ContentTypes, so an existing type of that name is left as it is and is not
                    // updated from the XML.
                    var cType = web.ContentTypes.OfType<SPContentType>().FirstOrDefault(x => x.Name.Equals(ctName));

                    if (cType == null)
                    {
                        LogMessage("The AvailableContentType was not found [" + ctName + "]");

                        // A new type is built in a fixed order: an empty instance, then its
                        // definition loaded from this element, then its scope set to this web,
                        // then it is added and the web is saved.
                        cType = ContentTypesHelper.CreateEmptyContentType();

                        // The reader parses only this element's markup as an element fragment and
                        // shares the document's name table.
                        var xmlReader = new XmlTextReader(
                                                    xmlTemplateElem.OuterXml,
                                                    XmlNodeType.Element,
                                                    new XmlParserContext(xmlDoc.NameTable, null, "xmlns", XmlSpace.None));

                        ContentTypesHelper.LoadContentTypeFromXml(cType, xmlReader);

                        ContentTypesHelper.SetContentTypeScope(cType, web);

                        web.ContentTypes.Add(cType);

                        web.Update();
                    }
                    else
                    {
                        LogMessage("ContentType Exists [" + ctName + "]");
                    }
                }
                catch (Exception ex)
                {
                    LogMessage("XML Node - " + node.OuterXml);

                    LogException(ex);
                }
            }
        }

        /// <summary>
        /// Get field by name. If it doesn't exist it will create a new 
        /// </summary>
        /// <param name="web"></param>
        /// <param name="internalName"></param>
        /// <param name="title"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        protected SPField GetSPField(SPWeb web, string internalName, string title, SPFieldType type)
        {
            SPField field = null;

            // get the field
            if (!web.Fields.ContainsField(internalName))
            {
                LogMessage("GetSPField[" + internalName + "] from web[" + web.Title + "], site["
                    + web.Url + "]");

                // The constructor's third argument is the display name, so the column is created
                // under internalName and receives its real title only after it is added; the type
                // is passed as the enum's name, for example SPFieldType.Text becomes "Text".
                field = new SPField(web.Fields, type.ToString(), internalName);

                field.StaticName = internalName;

                // Give a group name so that it's easy for the user to find it
                field.Group = FieldGroup;

                web.Fields.Add(field);

                web.Update();

                // Fetches the column as stored in the web after Add, by internal name, so the
                // title change is made on that stored instance.
                field = web.Fields.GetFieldByInternalName(internalName);

                field.Title = title;

                // Update(true) pushes the new title to lists and content types that already use
                // this column.
                field.Update(true);

                web.Update();
            }
            else
            {
                LogMessage(String.Format("The field '{0}' does not exist in web '{1}' from the site collection '{2}'", internalName,
                           web.Title, web.Url));
            }

            // Both branches end here, so a column that already exists is returned with its title
            // and group unchanged.
            return web.Fields.GetField(internalName);
        }

        /// <summary>
        /// Get content type by name. If it doesn't exist it will create a new one with the given ID
        /// </summary>
        /// <param name="web"></param>
        /// <param name="cTypeName"></param>
        /// <param name="Id"></param>
        /// <returns></returns>
        protected SPContentType GetCTypeWithID(SPWeb web, string cTypeName, string Id)
        {
            // Delegates to the four-argument overload with "Item" as the base name.
            return GetCTypeWithID(web, cTypeName, "Item", Id);
        }

        /// <summary>
        /// Get content type by name. If it doesn't exist it will create a new one with the given ID
        /// </summary>
        /// <param name="web"></param>
        /// <param name="cTypeName"></param>
        /// <param name="baseCTypeName"></param>
        /// <param name="Id"></param>
        /// <returns></returns>
        protected SPContentType GetCTypeWithID(SPWeb web, string cTypeName, string baseCTypeName, string Id)
        {
            // The name indexer returns null when the web has no type of that name, and only that
            // case creates one.
            var cType = web.ContentTypes[cTypeName];

            if (cType == null)
            {
                LogMessage("The AvailableContentType was not found ["
                    + cTypeName + "] Web [" + web.ID.ToString() + "] --- " + web.Title);

                var baseContentTypeDoc = web.AvailableContentTypes[baseCTypeName];

                // Id must be a string that SPContentTypeId can parse; the new type's position in
                // the hierarchy is taken from that ID.
                cType = new SPContentType(new SPContentTypeId(Id), web.ContentTypes, cTypeName);

                cType.Group = ContentTypeGroup;

                web.ContentTypes.Add(cType);

                LogMessage("Created the Available Content Type - "
                    + cTypeName + "] Web [" + web.ID.ToString() + "] --- " + web.Title);
            }

            return cType;
        }

        /// <summary>
        /// Get content type by name. If it doesn't exist it will create a new one from the base content type
        /// </summary>
        /// <param name="web"></param>
        /// <param name="cTypeName"></param>
        /// <param name="baseCTypeName"></param>
        /// <returns></returns>
        protected SPContentType GetCType(SPWeb web, string cTypeName, string baseCTypeName)
        {
            var cType = web.ContentTypes[cTypeName];

            if (cType == null)
            {
                LogMessage("The AvailableContentType was not found ["
                    + cTypeName + "] Web [" + web.ID.ToString() + "] --- " + web.Title);

                var baseContentTypeDoc = web.AvailableContentTypes[baseCTypeName];//Document

                // The new type derives from a base found in AvailableContentTypes, which also
                // holds types from parent webs, so a base defined higher in the site collection
                // can be used.
                cType = new SPContentType(baseContentTypeDoc, web.ContentTypes, cTypeName);

                cType.Group = ContentTypeGroup;

                web.ContentTypes.Add(cType);

                LogMessage("Created the Available Content Type - "
                    + cTypeName + "] Web [" + web.ID.ToString() + "] --- " + web.Title);
            }

            return cType;
        }

        protected void ProcessCtypeInfo(BO.CtypeInfo cTypeInfo, SPWeb web, string cTypeName, SPContentType cType)
        {

            LogMessage("START - SetUpFromFile CType ["+cTypeName+"]");

            ////Add Field to CType
            cTypeInfo.Fields.ForEach((field) =>
            {

            });


            ////Add Event Receiver to CType
            cTypeInfo.EventReceivers.ForEach((eventReceiver) =>
            {

            });

            ////Add DisplayForm
            if (!String.IsNullOrEmpty(cTypeInfo.DisplayFormTemplateName))
                cType.DisplayFormTemplateName = cTypeInfo.DisplayFormTemplateName;

            ////Add EditForm
            if (!String.IsNullOrEmpty(cTypeInfo.EditFormTemplateName))
                cType.EditFormTemplateName = cTypeInfo.EditFormTemplateName;
            // Each of the three template names is copied only when it is non-empty, so an empty
            // value in cTypeInfo keeps the type's current setting.
            if (!String.IsNullOrEmpty(cTypeInfo.NewFormTemplateName))
                cType.NewFormTemplateName = cTypeInfo.NewFormTemplateName;

            // Update(true, true) pushes the changes to lists and content types that inherit from
            // this one, and throws if the type is sealed or read-only.
            cType.Update(true, true);

            LogMessage("END - SetUpFromFile CType ["+cTypeName+"]");
            LogMessage("");
        }



        public void AddCTypeToPages(SPWeb web, List<string> cTypeNames)
        {

            // cTypeNames needs at least one entry, because this message reads its first element.
            LogMessage("START - AddCTypeToPages() [" + web.ID.ToString() + "]" + web.Url + "] [" + cTypeNames[0] + "]");

            try
            {
                ////Get Pages from Pages Lib and Render Pages
                var pages = (web.Lists.TryGetList("Pages"));

                // Continues only when a list titled "Pages" exists and is a document library;
                // otherwise the method returns without changing anything.
                if (pages != null && (pages as SPDocumentLibrary) != null)
                {
                    var spDoc = (pages as SPDocumentLibrary);

                    var updated = false;

                    cTypeNames.ForEach(x => {//for each Content Type

                        // Names already on the library are skipped, so repeated calls add no
                        // duplicates; a missing name is taken from the parent web's available
                        // types.
                        if (!spDoc.ContentTypes.Cast<SPContentType>().Select(y => y.Name).Contains(x))
                        {
                            spDoc.ContentTypes.Add(spDoc.ParentWeb.AvailableContentTypes.Cast<SPContentType>().FirstOrDefault(z => z.Name.Equals(x)));
                            updated = true;
                        }

                    });

                    // The library is saved once, and only if at least one type was added.
                    if (updated) {
                        spDoc.Update();
                        LogMessage("The provisioned CTypes have been added.");
                    }

                }

            }
            catch (Exception ex)
            {
                LogMessage("END - AddCTypeToPages() [" + web.ID.ToString() + "]" + web.Url + "]");
                LogException(ex);
                // After logging, the exception is rethrown, so callers see the failure.
                throw;
            }
        }

        public void SetUpToolbox(SPWeb web)
        {
            var ctLocal = "Content_x0020_Components";
            // TryGetList looks up the list by title, so the picture library is created only when
            // no list with that title exists.
            var ctLibrary = web.Lists.TryGetList(ctLocal);

            if (ctLibrary == null)
                web.Lists.Add(ctLocal, string.Empty,
                        SPListTemplateType.PictureLibrary);
        }

        public void ProcessEventReceivers(BO.CtypeInfo cTypeInfo, SPWeb web, string cTypeName, SPContentType cType)
        {
            cTypeInfo.EventReceivers.ForEach((eventReceiver) =>
            {

            });
        }
    }
}
