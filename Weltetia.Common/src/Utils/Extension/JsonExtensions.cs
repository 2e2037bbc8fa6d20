using System.Collections.Generic;
using Newtonsoft.Json;

namespace Weltetia.Common.Utils.Extension
{
    public static class JsonExtensions
    {
        /// <summary>
        /// The object that the JSON text holds.
        /// </summary>
        public static T DeserializeObject<T>(this string value)
        {
            return JsonConvert.DeserializeObject<T>(value);
        }

        /// <summary>
        /// The strings of a JSON array; empty text gives an empty list.
        /// </summary>
        public static IList<string> DeserializeListOfStrings(this string value)
        {
            return string.IsNullOrEmpty(value) ? new List<string>() : JsonConvert.DeserializeObject<List<string>>(value);
        }
    }
}
