/*
 * Adds site columns to SharePoint lists and checks how lists and content types relate. Missing
 * fields are copied from the site collection's root web into the list, the list is updated, and
 * the list's own copy is returned. The two name-based variants hook an AssemblyResolve handler
 * onto the current domain only around that add-and-update step. Each handler is built once and
 * cached in a static field. Both handlers share one secondary AppDomain, created lazily.
 */
using System;
using System.Reflection;
using Microsoft.SharePoint;

namespace solreDor.Instructions.SPServer
{
    public class ListHelper
    {
        /// <summary>
        /// Cached so that the same delegate instance is added and later removed, and built only on
        /// the first call that needs it.
        /// </summary>
        static ResolveEventHandler staticNameResolveHandler;
        static ResolveEventHandler internalNameResolveHandler;
        /// <summary>
        /// Shared by both resolve handlers, created at the first resolve that misses in the current
        /// domain, and not unloaded here.
        /// </summary>
        static AppDomain instructionsDomain;
        
        public static bool ListUsesContentType(SPList list, SPContentType contentType)
        {
            if (list.ContentTypes.Count == 0)
                return false;

            // Compares each list content type's Parent id with the given id, so a list copy
            // derived from the site content type counts as a match.
            foreach (SPContentType ct in list.ContentTypes)
            {
                if (Equals(ct.Parent.Id, contentType.Id))
                    return true;
            }
            return false;
        }

        public static bool FieldExist(SPContentType contentType, SPFieldLink fieldLink)
        {
            try
            {
                // Any exception from the lookup is turned into false by the catch below, so both a
                // missing field and a null result report absence.
                return contentType.Fields[fieldLink.Id] != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static SPField EnsureField(SPList list, Guid fieldId)
        {
            // When the id is absent, the root web's field with that id is added and the list
            // saved; either way the result is read back from the list.
            if (!list.Fields.Contains(fieldId))
            {
                var fieldToUpdate = list.Site.RootWeb.Fields[fieldId];
                list.Fields.Add(fieldToUpdate);
                list.Update();
            }
            return list.Fields[fieldId];
        }

        public static SPField EnsureFieldWithStaticName(SPList list, string staticName)
        {
            if(!list.Fields.ContainsFieldWithStaticName(staticName))
            {
                // Built once and reused by later calls.
                if (staticNameResolveHandler == null)
                    staticNameResolveHandler = (sender, args) =>
                        {
                            // An assembly already loaded in this domain is returned when its full
                            // name matches. Otherwise one domain, made at the first such request
                            // and kept, is asked to load it, and any failure there yields null.
                            var currentdomain = sender as AppDomain;
                            var assemblies = currentdomain.GetAssemblies();
                            foreach (Assembly loaded in assemblies)
                                if (loaded.FullName == args.Name)
                                    return loaded;

                            try
                            {
                                AppDomain domain = instructionsDomain ?? (instructionsDomain = AppDomain.CreateDomain("Microsoft.SharePoint.Instructions"));
                                return domain.Load(args.Name);
                            }
                            catch (Exception)
                            {
                            }
                            return null;
                        };
                // Registered only for the add and update below, so that custom resolving applies
                // just to them.
                AppDomain.CurrentDomain.AssemblyResolve += staticNameResolveHandler;

                // The same string serves as the internal name for the root web lookup.
                var fieldToUpdate = list.Site.RootWeb.Fields.GetFieldByInternalName(staticName);
                list.Fields.Add(fieldToUpdate);
                list.Update();

                AppDomain.CurrentDomain.AssemblyResolve -= staticNameResolveHandler;
            }
            // Returns the list's field, not the root web instance that was added.
            return list.Fields.GetField(staticName);
        }

        public static SPField EnsureField(SPList list, string fieldName)
        {
            // Follows the flow of EnsureFieldWithStaticName with its own cached handler, but uses
            // ContainsField for the presence check.
            if (!list.Fields.ContainsField(fieldName))
            {
                if (internalNameResolveHandler == null)
                    internalNameResolveHandler = (sender, args) =>
                    {
                        var currentdomain = sender as AppDomain;
                        var assemblies = currentdomain.GetAssemblies();
                        foreach (Assembly loaded in assemblies)
                            if (loaded.FullName == args.Name)
                                return loaded;

                        try
                        {
                            AppDomain domain = instructionsDomain ?? (instructionsDomain = AppDomain.CreateDomain("Microsoft.SharePoint.Instructions"));
                            return domain.Load(args.Name);
                        }
                        catch (Exception)
                        {
                        }
                        return null;
                    };
                AppDomain.CurrentDomain.AssemblyResolve += internalNameResolveHandler;

                var fieldToUpdate = list.Site.RootWeb.Fields.GetFieldByInternalName(fieldName);
                list.Fields.Add(fieldToUpdate);
                list.Update();

                AppDomain.CurrentDomain.AssemblyResolve -= internalNameResolveHandler;
            }
            // Returns the list's field.
            return list.Fields.GetField(fieldName);
        }
    }
}
