/*
 * Creates, finds and deletes SharePoint lists by title, adds or adjusts their columns, and moves
 * model objects in and out of list items through caller-supplied converter delegates. CreateList
 * hands the new or existing list to an optional delegate and then saves the list once, so column
 * setup such as the CheckColumnDefinition overloads or AddMultipleLookupField can run inside that
 * delegate. Get and GetList read items through a Func converter, while Save and SaveList fill
 * items through ModifyItem delegates. The methods share no state; each works on the SPWeb or
 * SPList it is given. Write paths switch on the web's AllowUnsafeUpdates flag during the change
 * and then put back the value it had before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Weltetia.Common.Utils.Extension;
using Dev.SharePoint.Utils.Extensions;
using Microsoft.SharePoint;

namespace Weltetia.Charts.DAL
{
    /// <summary>
    /// The class that provides the methods to manage the SharePoint list.
    /// </summary>
    public static class ListHelper
    {
        /// <summary>
        /// Creates the list.
        /// </summary>
        /// <param name="wweb">The web.</param>
        /// <param name="listTitle">The list title.</param>
        /// <param name="listDescription">The list description.</param>
        /// <param name="type">The type.</param>
        /// <param name="modifyFunction">The modify function.</param>
        /// <returns>Return the list created.</returns>
        public static SPList CreateList(SPWeb wweb, string listTitle, string listDescription, SPListTemplateType type, ModifyList modifyFunction)
        {
            // Captures the result outside the lambda, because RunWithElevatedPrivileges takes a
            // delegate that cannot return a value.
            SPList llist = null;

            // Objects opened inside the elevated delegate run with the application pool identity,
            // while the passed web keeps the caller's rights, so the site and web are reopened
            // from the web's URL.
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite site = new SPSite(wweb.Url))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        // Keeps the caller's flag so that it can be put back after the list is
                        // changed.
                        bool allowUnsafeUpdates = web.AllowUnsafeUpdates;
                        web.AllowUnsafeUpdates = true;
                        SPList list = null;
                        // Reuses a list that already has this title, so a second call with the
                        // same title adds no new list and only runs the delegate and Update again.
                        if (web.Lists.Contains(listTitle))
                        {
                            list = web.Lists[listTitle];
                        }
                        else
                        {
                            Guid listId = web.Lists.Add(listTitle, listDescription, type);
                            // Add returns only the new list's Guid, so the list object is fetched
                            // by that id.
                            list = web.Lists.GetList(listId, true);
                        }

                        // The delegate runs for both a newly created list and one that already
                        // existed.
                        if (modifyFunction != null)
                        {
                            modifyFunction(list);
                        }

                        // A single Update after the delegate persists the list-level changes it
                        // made.
                        list.Update();
                        llist = list;
                        web.AllowUnsafeUpdates = allowUnsafeUpdates;
                    }
                }
            });

            return llist != null ? wweb.Lists.GetList(llist.ID, true) : null;
        }

        /// <summary>
        /// Deletes the list.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="listTitle">The list title.</param>
        public static void DeleteList(SPWeb web, string listTitle)
        {
            // A missing title is not an error; nothing happens.
            if (web.Lists.Contains(listTitle))
            {
                web.Lists[listTitle].Delete();
            }
        }

        /// <summary>
        /// Check Column Definition of a column that is not required
        /// </summary>
        public static bool CheckColumnDefinition(SPList list, string displayName, SPFieldType type)
        {
            return CheckColumnDefinition(list, displayName, type, false);
        }

        /// <summary>
        /// Check Column Definition of a column that is not required, with its field configuration
        /// </summary>
        public static bool CheckColumnDefinition(SPList list, string displayName, SPFieldType type, IDictionary<string, string> fieldConfiguration)
        {
            return CheckColumnDefinition(list, displayName, type, fieldConfiguration, false);
        }

        /// <summary>
        /// Check Column Definition
        /// </summary>
        /// <param name="list">SharePoint List</param>
        /// <param name="displayName">Display Name which require check</param>
        /// <param name="type">Column Data Type</param>
        /// <param name="required">Is Required</param>
        /// <returns></returns>
        public static bool CheckColumnDefinition(SPList list, string displayName, SPFieldType type, bool required)
        {
            // Returns true only when it added a column, and false when a column with this display
            // name and type already exists. In that case the column is left unchanged even if its
            // required flag differs. Example: an existing Number column "Amount" asked for as
            // Number gives false; asked for as Text, a column named "Amount" is added and true is
            // returned.
            if (list.Fields.ContainsField(displayName) == false ||
                (list.Fields.GetField(displayName).Type != type))
            {
                list.Fields.Add(displayName, type, required);
                // The column is read back by display name so its visibility flags can be set.
                SPField field = list.Fields[displayName];
                // Makes the column visible on the new, edit and display forms, in views, in list
                // settings and in version history; field.Update stores all of these together.
                field.ShowInDisplayForm = true;
                field.ShowInEditForm = true;
                field.ShowInListSettings = true;
                field.ShowInNewForm = true;
                field.ShowInViewForms = true;
                field.ShowInVersionHistory = true;
                field.Update();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Check Column Definition
        /// </summary>
        /// <param name="list">SharePoint List</param>
        /// <param name="displayName">Display Name which require check</param>
        /// <param name="type">Column Data Type</param>
        /// <param name="fieldConfiguration">The field Configuration is like RichText ,RichTextMode, Choices etc.</param>
        /// <param name="required">Is Required</param>
        /// <returns></returns>
        public static bool CheckColumnDefinition(SPList list, string displayName, SPFieldType type, IDictionary<string, string> fieldConfiguration, bool required)
        {
            // Returns true for both outcomes: a missing column is added and configured, and an
            // existing column has its type and required flag brought into line.
            if (list.Fields.ContainsField(displayName) == false)
            {
                list.Fields.Add(displayName, type, required);
                SPField field = list.Fields[displayName];
                //// Allow to enable RichText Attribute of the Field
                //// Default value for the attribute is false. If the attribute is not mentioned explicitly, the field cannot be edited in full html mode
                if (fieldConfiguration != null && fieldConfiguration.Count > 0 && type == SPFieldType.Note)
                {
                    SPFieldMultiLineText spFieldMultiLineText = (SPFieldMultiLineText)field;
                    // Keys are matched exactly, values case-insensitively. Example:
                    // {"RichText":"TRUE","RichTextMode":"fullhtml"} gives rich text in FullHtml
                    // mode; {"RichText":"true"} alone gives Compatible mode; any other RichText
                    // value, or none, gives plain text.
                    if (fieldConfiguration.ContainsKey("RichText") && fieldConfiguration["RichText"].Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        spFieldMultiLineText.RichText = true;
                        if (fieldConfiguration.ContainsKey("RichTextMode") && fieldConfiguration["RichTextMode"].Equals("FullHtml", StringComparison.OrdinalIgnoreCase))
                        {
                            spFieldMultiLineText.RichTextMode = SPRichTextMode.FullHtml;
                        }
                        else
                        {
                            spFieldMultiLineText.RichTextMode = SPRichTextMode.Compatible;
                        }
                    }
                    else
                    {
                        spFieldMultiLineText.RichText = false;
                    }
                }

                field.ShowInDisplayForm = true;
                field.ShowInEditForm = true;
                field.ShowInListSettings = true;
                field.ShowInNewForm = true;
                field.ShowInViewForms = true;
                field.ShowInVersionHistory = true;
                field.Update();
                return true;
            }

            if (list.Fields.ContainsField(displayName))
            {
                SPField field = list.Fields[displayName];
                if (list.Fields.GetField(displayName).Type != type)
                {
                    // The type is changed and saved before any rich text work, and the column is
                    // then read again. The earlier field object keeps its old class, so it could
                    // not be cast to SPFieldMultiLineText.
                    field.Type = type;
                    field.Update();
                    //// Allow to enable RichText Attribute of the Field
                    //// Default value for the attribute is false. If the attribute is not mentioned explicitly, the field cannot be edited in full html mode
                    if (fieldConfiguration != null && fieldConfiguration.Count > 0 && type == SPFieldType.Note)
                    {
                        SPFieldMultiLineText spFieldMultiLineText = (SPFieldMultiLineText)list.Fields[displayName];
                        if (fieldConfiguration.ContainsKey("RichText") && fieldConfiguration["RichText"].Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            spFieldMultiLineText.RichText = true;
                            if (fieldConfiguration.ContainsKey("RichTextMode") && fieldConfiguration["RichTextMode"].Equals("FullHtml", StringComparison.OrdinalIgnoreCase))
                            {
                                spFieldMultiLineText.RichTextMode = SPRichTextMode.FullHtml;
                            }
                            else
                            {
                                spFieldMultiLineText.RichTextMode = SPRichTextMode.Compatible;
                            }
                        }
                        else
                        {
                            spFieldMultiLineText.RichText = false;
                        }

                        spFieldMultiLineText.Update();
                        field = spFieldMultiLineText;
                    }
                }

                // The required flag is compared on a fresh read and written only when it differs.
                // An existing column with the right type but the wrong required flag is therefore
                // still updated.
                if (list.Fields.GetField(displayName).Required != required)
                {
                    field.Required = required;
                    field.Update();
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Check Column Definition
        /// </summary>
        /// <param name="list">SharePoint List</param>
        /// <param name="displayName">Display Name which require check</param>
        /// <param name="type">Column Data Type</param>
        /// <param name="required">Is Required</param>
        /// <param name="defaultValue">Default value of the Column</param>
        public static void CheckColumnDefinition(SPList list, string displayName, SPFieldType type, bool required, object defaultValue)
        {
            // The default value is written only when the four-argument overload reports that it
            // added a column, so the values in an existing column are never overwritten.
            if (CheckColumnDefinition(list, displayName, type, required))
            {
                // Every existing item gets the value. SystemUpdate(false) saves the item without
                // changing its Modified and Editor values and without creating a new version.
                foreach (SPListItem oItem in list.Items)
                {
                    oItem[displayName] = defaultValue;
                    oItem.SystemUpdate(false);
                }
            }
        }

        /// <summary>
        /// Add a lookup field value from a SharePoint list.
        /// </summary>
        /// <param name="list">SharePoint list</param>
        /// <param name="targetList">SharePoint list with item that will be related</param>
        /// <param name="targetFieldName">Field name that will be created to the lookup</param>
        /// <param name="fieldRequired">Required checked</param>
        /// <param name="allowMultipleValues">Whether the lookup allows multiple values</param>
        public static void AddMultipleLookupField(SPList list, SPList targetList, string targetFieldName, bool fieldRequired, bool allowMultipleValues)
        {
            // Creates the lookup column under the given display name, pointing at the target list
            // by its ID.
            list.Fields.AddLookup(
                targetFieldName,
                targetList.ID,
                fieldRequired);
            SPFieldLookup fieldLookup = (SPFieldLookup)list.Fields[targetFieldName];
            // The lookup shows the target list's Title column, found through its built-in id and
            // referenced by internal name.
            fieldLookup.LookupField = targetList.Fields[SPBuiltInFieldId.Title].InternalName;
            // When true, the column can hold several target items instead of one.
            fieldLookup.AllowMultipleValues = allowMultipleValues;
            fieldLookup.Update();
        }

        /// <summary>
        /// Lists the exists.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="listTitle">The list title.</param>
        /// <returns>Returns true if the list exists</returns>
        public static bool ListExists(SPWeb web, string listTitle)
        {
            // Matches by list title, the same lookup the other methods use before they touch a
            // list.
            return web.Lists.Contains(listTitle);
        }

        /// <summary>
        /// Gets the data from SharePoint list.
        /// </summary>
        /// <typeparam name="T">Model class</typeparam>
        /// <param name="web">The web.</param>
        /// <param name="listTitle">The list title.</param>
        /// <param name="query">The query.</param>
        /// <param name="converter">The converter.</param>
        /// <returns>Returns the data</returns>
        /// <exception cref="System.ArgumentException">List does not exists - listTitle</exception>
        public static T Get<T>(SPWeb web, string listTitle, SPQuery query, Func<SPListItem, T> converter)
        {
            // Returns the converted first item matched by the query, so the query's sort order
            // decides which item wins. When nothing matches, it returns default(T): null for
            // reference types, 0 for numbers.
            if (web.Lists.Contains(listTitle))
            {
                SPListItemCollection items = web.Lists[listTitle].GetItems(query);

                if (items.Count > 0)
                {
                    return converter(items[0]);
                }
                else
                {
                    return default(T);
                }
            }

            // Get, GetList, Save and SaveList throw this ArgumentException with a localized
            // message when no list has the title.
            throw new ArgumentException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ListTitle"), listTitle));
        }

        /// <summary>
        /// Gets the list of data from SharePoint list.
        /// </summary>
        /// <typeparam name="T">Model class</typeparam>
        /// <param name="web">The web.</param>
        /// <param name="listTitle">The list title.</param>
        /// <param name="query">The query.</param>
        /// <param name="converter">The converter.</param>
        /// <returns>Returns the list of data</returns>
        /// <exception cref="System.ArgumentException">List does not exists - listTitle</exception>
        public static IList<T> GetList<T>(SPWeb web, string listTitle, SPQuery query, Func<SPListItem, T> converter)
        {
            if (web.Lists.Contains(listTitle))
            {
                SPList list = web.Lists[listTitle];

                // A null query reads every item through list.Items; otherwise only the matched
                // items are read. The converter runs once per item in the returned order, and no
                // items give an empty list.
                if (query == null)
                {
                    return (from SPListItem item in list.Items select converter(item)).ToList();
                }
                else
                {
                    return (from SPListItem item in list.GetItems(query) select converter(item)).ToList();
                }
            }

            throw new ArgumentException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ListTitle"), listTitle));
        }

        /// <summary>
        /// Saves the specified data in SharePoint list.
        /// </summary>
        /// <typeparam name="T">Model class</typeparam>
        /// <param name="data">The data.</param>
        /// <param name="web">The web.</param>
        /// <param name="listTitle">The list title.</param>
        /// <param name="query">The query.</param>
        /// <param name="insertConverter">The insert converter.</param>
        /// <param name="updateConverter">The update converter.</param>
        /// <returns>Returns the item</returns>
        /// <exception cref="System.ArgumentException">List does not exists - listTitle</exception>
        public static SPListItem Save<T>(T data, SPWeb web, string listTitle, SPQuery query, ModifyItem<T> insertConverter, ModifyItem<T> updateConverter)
        {
            // Works as an upsert: the first item matched by the query is updated, otherwise a new
            // item is added.
            if (web.Lists.Contains(listTitle))
            {
                bool webAllowUnsafeUpdates = web.AllowUnsafeUpdates;
                web.AllowUnsafeUpdates = true;
                SPList list = web.Lists[listTitle];
                SPListItemCollection items = list.GetItems(query);
                // Example: a query matching two items updates the first one; a query matching none
                // adds a new item.
                SPListItem item = items.Count > 0 ? items[0] : list.Items.Add();

                // Both converters run on the same item whether it is new or existing, insert first
                // and then update, so each must cope with either case.
                if (insertConverter != null)
                {
                    insertConverter(item, data);
                }

                if (updateConverter != null)
                {
                    updateConverter(item, data);
                }

                // One Update after both converters saves the item. The item is then returned in
                // its saved state, after the flag has been restored.
                item.Update();
                web.AllowUnsafeUpdates = webAllowUnsafeUpdates;

                return item;
            }

            throw new ArgumentException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ListTitle"), listTitle));
        }

        /// <summary>
        /// Saves the list of data to SharePoint list.
        /// </summary>
        /// <typeparam name="T">Model class</typeparam>
        /// <param name="data">The data.</param>
        /// <param name="web">The web.</param>
        /// <param name="listTitle">The list title.</param>
        /// <param name="insertConverter">The insert converter.</param>
        public static void SaveList<T>(IList<T> data, SPWeb web, string listTitle, ModifyItem<T> insertConverter)
        {
            if (web.Lists.Contains(listTitle))
            {
                bool webAllowUnsafeUpdates = web.AllowUnsafeUpdates;
                web.AllowUnsafeUpdates = true;
                SPList list = web.Lists[listTitle];

                // Always adds one new item per element and never looks for existing ones, so
                // saving the same data twice stores it twice. Each item is saved on its own, so
                // items written before a failing element stay saved. Empty data adds nothing.
                try
                {
                    foreach (T item in data)
                    {
                        SPListItem spItem = list.Items.Add();

                        if (insertConverter != null)
                        {
                            insertConverter(spItem, item);
                        }

                        spItem.Update();
                    }
                }
                finally
                {
                    web.AllowUnsafeUpdates = webAllowUnsafeUpdates;
                }

                return;
            }

            throw new ArgumentException(string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("Exception_ListTitle"), listTitle));
        }

        /// <summary>
        /// Deletes the SharePoint list items based on the specified query.
        /// </summary>
        /// <param name="web">The web.</param>
        /// <param name="listTitle">The list title.</param>
        /// <param name="query">The query.</param>
        public static void DeleteItems(SPWeb web, string listTitle, SPQuery query)
        {
            // The flag is read before the title check, so the restore at the end covers a missing
            // list as well.
            bool webAllowUnsafeUpdates = web.AllowUnsafeUpdates;
            if (web.Lists.Contains(listTitle))
            {
                web.AllowUnsafeUpdates = true;
                SPListItemCollection items = web.Lists[listTitle].GetItems(query);

                // When nothing matches, the flag is restored and the method returns early.
                if (items.Count <= 0)
                {
                    web.AllowUnsafeUpdates = webAllowUnsafeUpdates;
                    return;
                }

                // Deleting from the last index to the first keeps the indices of items not yet
                // deleted valid if the collection shrinks as items are removed.
                for (var i = items.Count - 1; i >= 0; i--)
                {
                    items[i].Delete();
                }
            }

            web.AllowUnsafeUpdates = webAllowUnsafeUpdates;
        }
    }
}
