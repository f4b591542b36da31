using System;
using System.Reflection;
using System.Xml;
using Microsoft.SharePoint;

namespace solreDor.Instructions.SP.Helpers
{
    /// <summary>
    /// Uses reflection on non-public SharePoint members, so it depends on the internal signatures
    /// of the installed assembly.
    /// </summary>
    public class ContentTypesHelper
    {
        /// <summary>
        /// Creates empty SPContentType through its non-public constructor
        /// </summary>
        /// <returns>Empry Site Content Type</returns>
        public static SPContentType CreateEmptyContentType()
        {
            ////Yes, it's ugly, but works
            // Content types built this way have no parent collection until the XML load and
            // SetContentTypeScope fill them in.
            ConstructorInfo spContentTypeConstructor = typeof(SPContentType).GetConstructor(
                BindingFlags.NonPublic | BindingFlags.Instance, null,
                                System.Type.EmptyTypes, null);

            return (SPContentType)spContentTypeConstructor.Invoke(new object[] { });
        }

        /// <summary>
        /// Fills the content type from its XML definition, including ID, name and field links.
        /// </summary>
        public static void LoadContentTypeFromXml(SPContentType ctype, XmlTextReader xmlReader)
        {
            ////Ugly, ahh

            MethodInfo loadMethod = ctype.GetType().GetMethod("LoadContentTypeFromXml",
                                                                               BindingFlags.Public |
                                                                               BindingFlags.NonPublic |
                                                                               BindingFlags.Instance |
                                                                               BindingFlags.InvokeMethod,
                                                                               null,
                                                                               new System.Type[] { typeof(XmlReader) },
                                                                               null);

            //// Invoke method and pass arguments
            loadMethod.Invoke(ctype, new object[] { xmlReader });
        }


        /// <summary>
        /// Set content type scope. The web should before the content type was added.
        /// </summary>
        /// <param name="ctype">Content type to have their scope changed</param>
        /// <param name="web">Web in which scope should be provisioned</param>
        public static void SetContentTypeScope(SPContentType ctype, SPWeb web)
        {
            // The web should be the one the content type will be added to.
            var serverRelativeUrl = web.ServerRelativeUrl;

            // Set Scope (new content type)
            var newScope = serverRelativeUrl.TrimEnd('/');

            ////Ugly, ahh
            MethodInfo setScopeMethod = ctype.GetType().GetMethod("SetScope",
                                                              BindingFlags.Public |
                                                              BindingFlags.NonPublic |
                                                              BindingFlags.Instance |
                                                              BindingFlags.InvokeMethod,
                                                              null,
                                                              new System.Type[] { typeof(string) },
                                                              null);

            // Removes a trailing slash from the scope, e.g. "/sites/a/" becomes "/sites/a"; for
            // the root web "/" becomes "".
            setScopeMethod.Invoke(ctype, new object[] { newScope });
            PropertyInfo parentWeb = ctype.Group?.GetType().GetProperty("ParentWeb",
                                                                    BindingFlags.NonPublic |
                                                                    BindingFlags.Instance,
                                                                    null, typeof(string), System.Type.EmptyTypes, null);
            // Sets the ParentWeb property on the object returned by ctype.Group to the scope
            // string, where that object has one (a group name, a string, has none).
            parentWeb?.SetValue(ctype.Group, newScope, null);

            PropertyInfo ctypeParentWeb = ctype.GetType().GetProperty("ParentWeb",
                                                                 BindingFlags.NonPublic |
                                                                 BindingFlags.Instance,
                                                                 null, typeof(SPWeb), System.Type.EmptyTypes, null);
            // Ties the content type to the web so a later Add on web.ContentTypes accepts it.
            ctypeParentWeb.SetValue(ctype, web, null);
        }
    }
}
