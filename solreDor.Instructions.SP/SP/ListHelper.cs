/*
 * Adds site columns to SharePoint lists on demand, checks content types for fields and lists for
 * content types, and resets a view's columns. The three Ensure methods share one pattern: test the
 * list's own field collection, copy the column from the parent web's available fields only when it
 * is absent, persist with list.Update, then return the list's instance of the field.
 */
using Microsoft.SharePoint;
using System;
using System.Collections.Generic;
using System.Linq;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions.SP
{
    public class ListHelper : LoggedClass
    {
        /// <summary>
        /// Creates a list field if it doesnt exist in the list
        /// </summary>
        public SPField EnsureField(SPList list, Guid fieldId)
        {
            // Looked up by ID, so a list field with the same name but another ID does not count as
            // present.
            var exist = list.Fields.Contains(fieldId);

            if (!exist)
            {
                list.Fields.Add(list.ParentWeb.AvailableFields[fieldId]);
                // Update persists the added column, and the lookup below then returns the list's
                // copy rather than the web's.
                list.Update();
            }
            return list.Fields[fieldId];
        }
        /// <summary>
        /// Creates a list field if it doesnt exist in the list
        /// </summary>
        public SPField EnsureField(SPList list, string fieldName)
        {
            if (!list.Fields.ContainsField(fieldName))
            {
                Trace("Field {0} added : {1}", fieldName, list.Title);
                var availableField = list.ParentWeb.AvailableFields[fieldName];
                list.Fields.Add(availableField);
                list.Update();
            }
            return list.Fields[fieldName];
        }
        /// <summary>
        /// Works like the name overload, but the presence test and both lookups go through the
        /// static name.
        /// </summary>
        public SPField EnsureFieldWithStaticName(SPList list, string staticName)
        {
            if (!list.Fields.ContainsFieldWithStaticName(staticName))
            {
                Trace("Field with static name {0} added : {1}", staticName, list.Title);
                var availableField = list.ParentWeb.AvailableFields.GetFieldByStaticName(staticName);
                list.Fields.Add(availableField);
                
                list.Update();
            }
            return list.Fields.GetFieldByStaticName(staticName);
        }
        /// <summary>
        /// Check if a field exist in a content type
        /// </summary>
        public bool FieldExist(SPContentType contentType, SPFieldLink fieldLink)
        {
            try
            {
                // Any exception, including one from a null fieldLink or an absent ID, is turned
                // into false.
                return contentType.Fields[fieldLink.Id] != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Check if a list uses a content type
        /// </summary>
        public bool ListUsesContentType(SPList list, SPContentType contentType)
        {            
            if (list.ContentTypes.Count == 0)
            {
                return false;
            }
            foreach (SPContentType listContentType in list.ContentTypes)
            {
                // Only an identical ID string counts; an ID that merely starts with contentType's
                // ID does not match.
                if (listContentType.Id.ToString().Equals(contentType.Id.ToString()))
                {
                    return true;
                }
            }            
            return false;
        }
        /// <summary>
        /// Setup a view with specified columns
        /// </summary>
        public void SetUpView(SPView view, List<string> cols, SPList list)
        {
            // Clearing first makes the view show exactly the columns in cols, in that order.
            view.ViewFields.DeleteAll();
            cols.ForEach(it => view.ViewFields.Add(it));
            view.Update();
            list.Update();
        }
    }
}
