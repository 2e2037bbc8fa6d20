/*
 * Base class for the list-backed managers. Each call opens its own SPObjects context using the
 * UseAdminCrendentials flag, works on the list named by ListTitle through ListHelper, and disposes
 * the context before returning. Subclasses give the list description and column setup, and pass
 * CAML queries with converters that map SPListItem to or from their own types. Writes save the
 * web's AllowUnsafeUpdates value, set it to true and restore it afterwards. The Safe helpers read
 * or write a column only when the item's fields contain it, so items from older lists still work.
 */
#region Imports

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using JohnHolliday.Caml.Net;
using Weltetia.Charts.DAL.Helpers;
using Weltetia.Common.Utils.Extension;
using Dev.SharePoint.Utils.Extensions;
using Microsoft.SharePoint.WebControls;
using Weltetia.Charts.Logs;

#endregion

namespace Weltetia.Charts.DAL.Managers
{
    /// <summary>
    /// Base class for data managers. Persists DAL data to SharePoint lists.
    /// </summary>
    public abstract class DataManager
    {
        /// <summary>
        /// Flag to indicate if newly created elevated context using being used.
        /// </summary>
        protected readonly bool UseAdminCrendentials;
        /// <summary>
        /// Gets the description of list containg data.
        /// </summary>
        public abstract string ListDescription
        {
            get;
        }
        /// <summary>
        /// Creates the list to store data if list does not exist.
        /// </summary>
        /// <param name="web">The instance of <see cref="SPWeb"/> web.</param>
        /// <returns><see cref="SPList"/> object</returns>
        public abstract SPList CreateList(SPWeb web);
        /// <summary>
        /// Gets or sets the title of list to save data.
        /// </summary>
        public string ListTitle
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataManager"/> class with list title.
        /// </summary>
        /// <param name="useAdminCredentials">Flag to indicate if with whom to use SharePoint Object</param>
        protected DataManager(bool useAdminCredentials)
        {
            // The flag is readonly, so it is fixed for the manager's lifetime and used by every
            // context the manager opens.
            UseAdminCrendentials = useAdminCredentials;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataManager"/> class with list title.
        /// </summary>
        /// <param name="useAdminCredentials">Flag to indicate if with whom to use SharePoint Object</param>
        /// <param name="listTitle">list title</param>
        protected DataManager(bool useAdminCredentials, string listTitle)
        {
            UseAdminCrendentials = useAdminCredentials;
            ListTitle = listTitle;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataManager"/> class.
        /// </summary>
        protected DataManager()
        {
        }
        /// <summary>
        /// Deletes the list from site.
        /// </summary>
        /// <param name="web">Object pointing to parent web</param>
        public virtual void DeleteList(SPWeb web)
        {
            // Removes the list named by ListTitle from the given web. Subclasses may override it.
            ListHelper.DeleteList(web, ListTitle);
        }

        /// <summary>
        /// Checks if requested list exists on current web
        /// </summary>
        /// <param name="listTitle">List title</param>
        /// <returns>True if list exists</returns>
        protected virtual bool ListExists(string listTitle)
        {
            // Asks ListHelper whether the list named by listTitle exists on the context's web.
            using (var SPObj = new SPObjects(UseAdminCrendentials))
                return ListHelper.ListExists(SPObj.Web, listTitle);
        }
        /// <summary>
        /// Runs the query on ListTitle and returns what ListHelper.Get builds with the converter. T
        /// is a class, so the result can be null.
        /// </summary>
        protected virtual T Get<T>(SPQuery query, Func<SPListItem, T> converter) where T : class
        {
            using (var SPObj = new SPObjects(UseAdminCrendentials))
                return ListHelper.Get(SPObj.Web, ListTitle, query, converter);
        }

        /// <summary>
        /// Like Get, but returns the list of converted items that ListHelper.GetList builds.
        /// </summary>
        protected virtual IList<T> GetItems<T>(SPQuery query, Func<SPListItem, T> converter) where T : class
        {
            using (var SPObj = new SPObjects(UseAdminCrendentials))
                return ListHelper.GetList(SPObj.Web, ListTitle, query, converter);
        }

        /// <summary>
        /// Inserts or updates one item through ListHelper.Save. The query selects the item, and the
        /// insert and update delegates fill its fields. Returns the SPListItem that ListHelper
        /// produces.
        /// </summary>
        protected virtual SPListItem Save<T>(T data, SPQuery query, ModifyItem<T> insertConverter, ModifyItem<T> updateConverter) where T : class
        {
            using (var SPObj = new SPObjects(UseAdminCrendentials))
            {
                var allowUnsafeUpdates = SPObj.Web.AllowUnsafeUpdates;
                // ListHelper.Save runs while unsafe updates are on. The saved value is put back
                // before returning.
                SPObj.Web.AllowUnsafeUpdates = true;
                var retValue = ListHelper.Save(data, SPObj.Web, ListTitle, query, insertConverter, updateConverter);

                SPObj.Web.AllowUnsafeUpdates = allowUnsafeUpdates;
                return retValue;
            }
        }

        /// <summary>
        /// Hands every element to ListHelper.SaveList with the insert delegate. It returns without
        /// opening a context when the list is null or empty.
        /// </summary>
        protected virtual void SaveItems<T>(IList<T> data, ModifyItem<T> insertConverter)
        {
            if (data == null || data.Count() == 0)
                return;
            using (var SPObj = new SPObjects(UseAdminCrendentials))
            {
                var allowUnsafeUpdates = SPObj.Web.AllowUnsafeUpdates;
                SPObj.Web.AllowUnsafeUpdates = true;
                ListHelper.SaveList(data, SPObj.Web, ListTitle, insertConverter);
                SPObj.Web.AllowUnsafeUpdates = allowUnsafeUpdates;
            }
        }

        /// <summary>
        /// Deletes through ListHelper.DeleteItems the items whose primaryKeyName column equals the
        /// integer value. The query sets no row limit.
        /// </summary>
        protected virtual void DeleteItems(string primaryKeyName, int primaryKeyValue)
        {
            var query = new SPQuery();
            query.Query = CAML.Where(CAML.Eq(CAML.FieldRef(primaryKeyName), CAML.Value(primaryKeyValue)));

            using (var SPObj = new SPObjects(UseAdminCrendentials))
                ListHelper.DeleteItems(SPObj.Web, ListTitle, query);
        }
        /// <summary>
        /// Like DeleteItems, but both the integer primary key and the string secondary key must
        /// match.
        /// </summary>
        protected virtual void DeleteFilterItems(string primaryKeyName, int primaryKeyValue, string secondryKeyName,
                                                 string secondryValue)
        {
            var query = new SPQuery();
            query.Query = CAML.Where(CAML.And(CAML.Eq(CAML.FieldRef(primaryKeyName), CAML.Value(primaryKeyValue)), CAML.Eq(CAML.FieldRef(secondryKeyName), CAML.Value(secondryValue))));
            using (var SPObj = new SPObjects(UseAdminCrendentials))
                ListHelper.DeleteItems(SPObj.Web, ListTitle, query);
        }
        /// <summary>
        /// Lists that are missing, or that lack webPartIdFieldName, are skipped instead of queried.
        /// Any stops at the first list returning at least one item. For example, with listTitles
        /// {"Chart Configuration"} and no such list on the web, the result is false.
        /// </summary>
        protected virtual bool HasConfiguration(string webPartId, string webPartIdFieldName, params string[] listTitles)
        {
            // Reads only the Title, because the method needs just a count.
            Func<SPListItem, string> converter = i => i.Title;
            SPQuery query = new SPQuery()
            {
                Query = CAML.Where(CAML.Eq(CAML.FieldRef(webPartIdFieldName), CAML.Value(webPartId)))
            };
            using (var SPObj = new SPObjects(UseAdminCrendentials))
                return listTitles.Where(listTitle => SPObj.Web.Lists.Contains(listTitle) && SPObj.Web.Lists[listTitle].Fields.ContainsField(webPartIdFieldName)).Any(listTitle => ListHelper.GetList(SPObj.Web, listTitle, query, converter).Count > 0);
        }

        /// <summary>
        /// When the column is absent, returns the type's default: for example 0 for an int or enum,
        /// or null for a string. Otherwise returns the raw item value, which may be null.
        /// </summary>
        protected object GetSafeItemValue(SPListItem item, string fieldName, Type type)
        {
            if (!item.Fields.Contains(fieldName))
                return GetDefaultValue(type);
            return item[fieldName];
        }

        private static object GetDefaultValue(Type type)
        {
            // Activator.CreateInstance on a value type returns its zero value.
            if (type.IsValueType)
                return Activator.CreateInstance(type);
            return null;
        }

        /// <summary>
        /// Assigns the value only when the column exists and does not persist the item, so the
        /// caller still has to update it. A missing column is logged and gives false.
        /// </summary>
        protected bool SetSafeItemValue(SPListItem item, string fieldName, object value, string webPartIdKey, string errMethodName)
        {
            bool retVal = true;
            if (item.Fields.Contains(fieldName))
                item[fieldName] = value;
            else
            {
                // The log entry includes the item's webPartIdKey value and the calling method's
                // name. It reads that column with ToString, so it must hold a value.
                LogManager.LogException((Exception)new System.MissingFieldException("SPListItem", fieldName), string.Format("Field Not Found:: {0}", fieldName),
                    item[webPartIdKey].ToString(), errMethodName, "Field is missing. Might have to Activate/De-Activate the feature");
                retVal = false;
            }
            return retVal;
        }
    }
}
