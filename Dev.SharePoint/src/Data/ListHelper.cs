/*
 * Wraps common work on SharePoint lists found by title in a web: creating and deleting lists,
 * reading one or many items through converters the caller supplies, saving an item as insert or
 * update, inserting in bulk and deleting items. Each method checks that the list exists with the
 * Contains extension before using it. When the list is missing, Get, GetList, Save and InsertList
 * throw ArgumentException, while DeleteList and DeleteItems do nothing. The ModifyList and
 * ModifyItem delegates let callers set values before the helper calls Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dev.SharePoint.Utils.Extensions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace Dev.SharePoint.Data
{
    public static class ListHelper
    {
        /// <summary>
        /// When the title already exists, the existing list is returned unchanged and
        /// modifyFunction does not run.
        /// </summary>
        public static SPList CreateList(SPWeb web, string listTitle, string listDescription, SPListTemplateType type, ModifyList modifyFunction)
        {
            if (!web.Lists.Contains(listTitle))
            {
                Guid listGuid = web.Lists.Add(listTitle, listDescription, type);
                SPList newList = web.Lists.GetList(listGuid, true);

                if (modifyFunction != null)
                {
                    modifyFunction(newList);
                }

                // One Update after the callback saves all the changes made to the new list.
                newList.Update();
                return newList;
            }
            return web.Lists[listTitle];
        }

        public static void DeleteList(SPWeb web, string listTitle)
        {
            if (web.Lists.Contains(listTitle))
            {
                web.Lists[listTitle].Delete();
            }
        }

        /// <summary>
        /// Returns the first item the query matches, passed through the converter, or default(T)
        /// when nothing matches. A null query throws, but only after the list has been found.
        /// </summary>
        public static T Get<T>(SPWeb web, string listTitle, SPQuery query, Func<SPListItem, T> converter)
        {
            if (web.Lists.Contains(listTitle))
            {
                SPList list = web.Lists[listTitle];
                if (query == null)
                {
                    throw new ArgumentException("query");
                }

                SPListItemCollection items = list.GetItems(query);
                if (items.Count > 0)
                {
                    return converter(items[0]);
                }

                return default(T);
            }
            throw new ArgumentException(string.Format("There is no '{0}' list", listTitle));
        }

        public static IList<T> GetList<T>(SPWeb web, string listTitle, SPQuery query, Func<SPListItem, T> converter)
        {
            if (web.Lists.Contains(listTitle))
            {
                SPList list = web.Lists[listTitle];

                if (query == null)
                {
                    // With no query, every item in the list is converted.
                    return (from SPListItem item in list.Items
                            select converter(item)).ToList<T>();
                }
                return (from SPListItem item in list.GetItems(query)
                        select converter(item)).ToList<T>();
            }
            throw new ArgumentException(string.Format("There is no '{0}' list", listTitle));
        }

        /// <summary>
        /// Updates the first item the query matches by way of updateConverter. With no query or no
        /// match, it adds a new item and fills it by way of insertConverter. Either converter may
        /// be null, and the item is saved with Update in both cases.
        /// </summary>
        public static SPListItem Save<T>(T data, SPWeb web, string listTitle, SPQuery query, ModifyItem<T> insertConverter, ModifyItem<T> updateConverter)
        {
            if (web.Lists.Contains(listTitle))
            {
                SPList list = web.Lists[listTitle];
                SPListItem item;

                SPListItemCollection items = null;
                if (query != null)
                {
                    items = list.GetItems(query);
                }
                
                if (items != null && items.Count > 0)
                {
                    item = items[0];

                    if (updateConverter != null)
                    {
                        updateConverter(item, data);
                    }
                }
                else
                {
                    item = list.Items.Add();

                    if (insertConverter != null)
                    {
                        insertConverter(item, data);
                    }
                }

                item.Update();

                return item;
            }
            throw new ArgumentException(string.Format("There is no '{0}' list", listTitle));
        }

        public static void InsertList<T>(IList<T> data, SPWeb web, string listTitle, ModifyItem<T> insertConverter)
        {
            if (web.Lists.Contains(listTitle))
            {
                SPList list = web.Lists[listTitle];
                SPListItem item;

                foreach (T element in data)
                {
                    // Each element gets its own new item and its own Update call, so n elements
                    // mean n saves.
                    item = list.Items.Add();
                    if (insertConverter != null)
                    {
                        insertConverter(item, element);
                    }
                    item.Update();
                }
                return;
            }
            throw new ArgumentException(string.Format("There is no '{0}' list", listTitle));
        }

        /// <summary>
        /// Deletes the items the query matches, or every item when query is null. A missing list or
        /// an empty result changes nothing.
        /// </summary>
        public static void DeleteItems(SPWeb web, string listTitle, SPQuery query)
        {
            if (web.Lists.Contains(listTitle))
            {
                SPList list = web.Lists[listTitle];
                SPListItemCollection items = null;

                if (query == null)
                {
                    items = list.Items;
                }
                else
                {
                    items = list.GetItems(query);
                }

                if (items.Count <= 0)
                {
                    return;
                }

                for (int i = items.Count - 1; i >= 0; i--)
                {
                    items[i].Delete();
                }
            }
        }
    }

    /// <summary>
    /// Callback that copies values from data onto a list item before the helper saves it.
    /// </summary>
    public delegate void ModifyItem<T>(SPListItem item, T data);

    /// <summary>
    /// Callback that changes a newly created list before the helper saves it.
    /// </summary>
    public delegate void ModifyList(SPList list);
}
