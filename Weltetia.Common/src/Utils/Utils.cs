using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Weltetia.Common.Utils
{
    public static class Utils
    {
        public static IEnumerable<T> EnumGetValues<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }

        public static string SerializeObject(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T DeserializeObject<T>(string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }

        /// <summary>
        /// The number of rows that make up the given percentage of the total, rounded up.
        /// </summary>
        public static int GetPercentageValue(int total, int percentage)
        {
            return (int)Math.Ceiling(total * percentage / 100.0);
        }

        /// <summary>
        /// Makes the values of a row fit a data row: null becomes DBNull.
        /// </summary>
        public static void ParseRow(object[] itemArray)
        {
            for (int i = 0; i < itemArray.Length; i++)
            {
                if (itemArray[i] == null)
                {
                    itemArray[i] = DBNull.Value;
                }
            }
        }

        /// <summary>
        /// The value with the LIKE wildcards (% _ [) and the escape character escaped by it.
        /// </summary>
        public static string SqlEscapeLike(string escape, string value)
        {
            return value.Replace(escape, escape + escape).Replace("%", escape + "%").Replace("_", escape + "_").Replace("[", escape + "[");
        }

        public static string EscapeRegexCharacters(string value)
        {
            return Regex.Escape(value);
        }

        /// <summary>
        /// Copies the stream into a memory stream positioned at its start.
        /// </summary>
        public static MemoryStream ConvertStreamToMemoryStream(this Stream stream)
        {
            MemoryStream memoryStream = new MemoryStream();
            stream.CopyTo(memoryStream);
            memoryStream.Position = 0;
            return memoryStream;
        }
    }
}
