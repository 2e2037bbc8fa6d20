/*
 * Adds Contains checks to SharePoint collections that turn failed lookups into false. Each
 * overload looks up the entry inside a try block. It returns true only when the lookup succeeds
 * and, where checked, the result is non-null or exists. Any exception gives false. ListHelper and
 * ListLogProvider use the SPListCollection overload before they access lists by title.
 */
using System;

using Microsoft.SharePoint;

namespace Dev.SharePoint.Utils.Extensions
{
    public static class SPCollectionExtensions
    {
        /// <summary>
        /// Joins the folder URL of the collection and the name with a slash, so "Shared Documents"
        /// and "Reports" give "Shared Documents/Reports", then checks Exists on that folder.
        /// </summary>
        public static bool Contains(this SPFolderCollection collection, string folderName)
        {
            try
            {
                var fullName = string.Format("{0}/{1}", collection.Folder.Url, folderName);
                return collection[fullName].Exists;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public static bool Contains(this SPFileCollection collection, string fileName)
        {
            try
            {
                var fullName = string.Format("{0}/{1}", collection.Folder.Url, fileName);
                return collection[fullName].Exists;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// An index that is negative or past the end gives false instead of an exception.
        /// </summary>
        public static bool Contains(this SPFileCollection fileCollection, int fileIndex)
        {
            try
            {
                return fileCollection[fileIndex].Exists;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Exceptions from looking up an unknown title give false; the list helpers rely on this
        /// check.
        /// </summary>
        public static bool Contains(this SPListCollection collection, string listName)
        {
            try
            {
                return collection[listName] != null;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public static bool Contains(this SPListCollection collection, Guid listId)
        {
            try
            {
                SPList list = collection[listId];
                if (list != null)
                {
                    return true;
                }
            }
            catch (Exception ex) { }

            return false;
        }

        public static bool Contains(this SPViewCollection collection, Guid viewId)
        {
            try
            {
                return collection[viewId] != null;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        public static bool Contains(this SPFieldCollection collection, string fieldName)
        {
            try
            {
                return collection[fieldName] != null;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Both a null result and an exception give false.
        /// </summary>
        public static bool Contains(this SPContentTypeCollection collection, string name)
        {
            try
            {
                SPContentType ct = collection[name];
                if (ct != null)
                {
                    return true;
                }
            }
            catch (Exception ex) { }

            return false;
        }

        public static bool Contains(this SPGroupCollection collection, string name)
        {
            try
            {
                SPGroup group = collection[name];
                if (group != null)
                {
                    return true;
                }
            }
            catch (Exception ex) { }

            return false;
        }

        public static bool Contains(this SPUserCollection collection, string name)
        {
            try
            {
                SPUser user = collection[name];
                if (user != null)
                {
                    return true;
                }
            }
            catch (Exception ex) { }

            return false;
        }

        /// <summary>
        /// Returns true whenever the indexer does not throw; the definition it returns is not
        /// examined.
        /// </summary>
        public static bool Contains(this SPRoleDefinitionCollection collection, string key)
        {
            try
            {
                SPRoleDefinition roleDefinition = collection[key];
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
