using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Weltetia.Common.Utils.Extension
{
    public static class CollectionExtensions
    {
        public static void AddRange<T>(this IList<T> list, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// A new list with the same items.
        /// </summary>
        public static List<T> Clone<T>(this IList<T> list)
        {
            return new List<T>(list);
        }

        /// <summary>
        /// The list without the pairs of the key.
        /// </summary>
        public static IList<KeyValuePair<TKey, TValue>> DeleteElementByKey<TKey, TValue>(this IList<KeyValuePair<TKey, TValue>> list, TKey key)
        {
            return list.Where(pair => !EqualityComparer<TKey>.Default.Equals(pair.Key, key)).ToList();
        }

        /// <summary>
        /// The element's content as XML text, without the element's own tags.
        /// </summary>
        public static string InnerXml(this XElement element)
        {
            return string.Concat(element.Nodes().Select(node => node.ToString(SaveOptions.DisableFormatting)).ToArray());
        }
    }
}
