using System;
using System.Collections.Generic;
using System.Linq;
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
    }
}
