/*
 * Reads and edits single attributes in chart settings JSON. Attribute keys carry a leading
 * underscore, and the settings sit either at the root or inside a "chart" object. Each public
 * method parses the string afresh and picks a working object: the "chart" object when present,
 * otherwise the root. It then reads or edits that object, and for edits puts it back into the root
 * and serialises compactly. ReplaceJSONAttributes merges one settings string into another by
 * calling AttributeExists, ReplaceAttributeValue and AddAttribute once per key. SetNewPrefix and
 * SetOldPrefix swap the underscore key prefix for "@" and back by plain text replacement.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Weltetia.Charts.Business.Helpers
{
    public static class JsonOperationHelper
    {
        /// <summary>
        /// Key of the optional wrapper object; every lookup first checks whether the root has it.
        /// </summary>
        private const string chart = "chart";

        /// <summary>
        /// Replaces the Attribute Value
        /// </summary>
        /// <param name="json">The original json</param>
        /// <param name="attribute">The Attribute Name to be Replaced</param>
        /// <param name="attributeValue">The new value </param>
        /// <returns></returns>
        public static string ReplaceAttributeValue(string json, string attribute, string attributeValue)
        {
            JObject parent = JObject.Parse(json);
            JObject child;
            // A wrapped "chart" object is parsed into a detached copy, so the edit happens on the
            // copy and must be written back into the root after the loop.
            if (parent[chart] != null)
                child = JObject.Parse(parent[chart].ToString(Newtonsoft.Json.Formatting.None));
            else
                child = parent;
            foreach (var pair in child)
            {
                // Only the underscore-prefixed key at the top of the working object matches, and
                // the comparison is case-sensitive. For example, "title" matches "_title" but not
                // "title" or "_Title", and nested objects are not searched.
                if (pair.Key.Equals(("_" + attribute)))
                {
                    // The new value is always stored as a JSON string, so passing "5" for a key
                    // that held the number 5 turns it into the string "5". The loop stops at the
                    // first match; when nothing matches, the JSON comes back unchanged apart from
                    // formatting.
                    child[pair.Key] = attributeValue;
                    break;
                }
            }
            // Without this Replace the edit would exist only in the detached copy, and the
            // returned JSON would still hold the old value.
            if (parent[chart] != null)
                parent[chart].Replace(child);
            string jsonResult = parent.ToString(Newtonsoft.Json.Formatting.None);
            parent = null;
            child = null;
            return jsonResult;
        }

        /// <summary>
        /// helper method to check if a Json attribute exists
        /// </summary>
        /// <param name="json"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public static bool AttributeExists(this string json, string attribute)
        {
            // Uses the same lookup as ReplaceAttributeValue: the result is true only when the
            // working object has the name with a leading underscore.
            bool result = false;
            JObject parent = JObject.Parse(json);
            JObject child;
            if (parent[chart] != null)
                child = JObject.Parse(parent[chart].ToString(Newtonsoft.Json.Formatting.None));
            else
                child = parent;
            foreach (var pair in child)
            {
                if (pair.Key.Equals(("_" + attribute)))
                {
                    result = true;
                    break;
                }
            }
            parent = null;
            child = null;
            return result;
        }

        /// <summary>
        /// helper method to add Attribute in json
        /// </summary>
        /// <param name="json"></param>
        /// <param name="attribute"></param>
        /// <param name="attributeValue"></param>
        /// <returns></returns>
        public static string AddAttribute(string json, string attribute, string attributeValue)
        {
            // A null or empty value returns the JSON unchanged, so an attribute is never added
            // with an empty value.
            if (string.IsNullOrEmpty(attributeValue))
                return json;

            JObject parent = JObject.Parse(json);
            JObject child = GetChild(parent);

            // JObject.Add throws if the key already exists, so existence has to be checked first,
            // as ReplaceJSONAttributes does with AttributeExists.
            child.Add("_" + attribute, attributeValue);

            return GetFinalJson(parent, child);
        }

        /// <summary>
        /// helper method to get Attribute value from json
        /// </summary>
        /// <param name="json"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public static object GetAttributeValue(this string json, string attribute)
        {
            JObject parent = JObject.Parse(json);
            JObject child;
            if (parent[chart] != null)
                child = JObject.Parse(parent[chart].ToString(Newtonsoft.Json.Formatting.None));
            else
                child = parent;
            object attribVal = null;
            foreach (var pair in child)
            {
                if (pair.Key.Equals(("_" + attribute)))
                {
                    // Only string and integer values are returned. Any other type (boolean, float,
                    // object, array or null) gives null, the same result as a missing attribute,
                    // and an integer outside the Int32 range makes the cast throw.
                    if (pair.Value.Type == JTokenType.String)
                    {
                        attribVal = (string)pair.Value;
                        break;
                    }
                    else if (pair.Value.Type == JTokenType.Integer)
                    {
                        attribVal = (int)pair.Value;
                        break;
                    }
                    else
                        break;
                }
            }

            parent = null;
            child = null;
            return attribVal;
        }

        /// <summary>
        /// Copies every key of json1's working object into json2: keys json2 already has are
        /// overwritten and the rest are added. Non-string values are passed as their JSON text, so
        /// they land in json2 as strings; for example, 5 becomes "5". json2 is parsed and
        /// serialised again for every key.
        /// </summary>
        public static string ReplaceJSONAttributes(string json1, string json2)
        {
            // With no source JSON, json2 is returned as given.
            if (string.IsNullOrEmpty(json1))
                return json2;
            JObject parent = JObject.Parse(json1);
            JObject child;
            if (parent[chart] != null)
                child = JObject.Parse(parent[chart].ToString(Newtonsoft.Json.Formatting.None));
            else
                child = parent;

            foreach (var pair in child)
            {
                // The key from json1 loses one leading underscore here, and each helper adds its
                // own underscore before matching or adding it. For example, keys "_title" and
                // "title" are both looked up and written as "_title" in json2.
                string key = pair.Key.StartsWith("_") ? pair.Key.Substring(1) : pair.Key;
                if (AttributeExists(json2, key))
                {
                    if (pair.Value.Type == JTokenType.String)
                    {
                        json2 = ReplaceAttributeValue(json2, key, (string)pair.Value);
                    }
                    else
                    {
                        json2 = ReplaceAttributeValue(json2, key, pair.Value.ToString());
                    }
                }
                else
                {
                    if (pair.Value.Type == JTokenType.String)
                        json2 = AddAttribute(json2, key, (string)pair.Value);
                    else
                        json2 = AddAttribute(json2, key, pair.Value.ToString());
                }
            }
            return json2;
        }

        /// <summary>
        /// helper method to get value of attribute which is direct child(not nested in _attributesSet) in json.
        /// </summary>
        /// <param name="json"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public static object GetDirectAttributeValue(string json, string attribute)
        {
            object attribVal = null;
            // Reads only the root, by the exact key with no underscore added, and ignores any
            // "chart" wrapper. Only string and integer values give a result; anything else gives
            // null.
            JValue typeToken = JObject.Parse(json)[attribute] as JValue;
            if (typeToken == null)
                return null;
            if (typeToken.Type == JTokenType.String)
            {
                attribVal = (string)typeToken.Value;
            }
            else if (typeToken.Type == JTokenType.Integer)
            {
                attribVal = Convert.ToInt32(typeToken.Value);
            }
            typeToken = null;
            return attribVal;
        }
        /// <summary>
        /// helper method to check if a Json attribute exists
        /// </summary>
        /// <param name="json"></param>
        /// <param name="attribute"></param>
        /// <returns></returns>
        public static bool IfExists(string json, string attribute, StringComparison comparison)
        {
            // Unlike AttributeExists, this matches the exact name with no prefix, looks only at
            // the root and uses the caller's comparison. For example, with OrdinalIgnoreCase,
            // "chart" finds a key named "Chart".
            bool result = false;
            JObject parent = JObject.Parse(json);
            JObject child;
            child = parent;

            foreach (var pair in child)
            {
                if (pair.Key.Equals(attribute, comparison))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        public static string SetNewPrefix(string JSONStr)
        {
            // Works on the text, not on parsed JSON: a "_" is changed to "@" only when it comes
            // right after {" or ,". So compact JSON such as {"_a":1,"_b":2} becomes
            // {"@a":1,"@b":2}, while a key that follows whitespace keeps its underscore.
            return JSONStr.Replace(",\"_", ",\"@").Replace("{\"_", "{\"@");
        }

        public static string SetOldPrefix(string JSONStr)
        {
            // Inverse of SetNewPrefix for compact JSON, turning a leading "@" on a key back into
            // "_".
            return JSONStr.Replace(",\"@", ",\"_").Replace("{\"@", "{\"_");
        }
        /// <summary>
        /// Unlike the other helpers, the name is used as the full key with no underscore added, so
        /// a caller passes "_title" to drop that key. A missing key leaves the JSON unchanged.
        /// </summary>
        public static string RemoveAttribute(string json, string attribute)
        {
            // A null or empty string is returned as is instead of being parsed.
            if (string.IsNullOrEmpty(json))
                return json;

            JObject parent = JObject.Parse(json);
            JObject child = GetChild(parent);

            child.Remove(attribute);

            return GetFinalJson(parent, child);
        }

        private static JObject GetChild(JObject parent)
        {
            // Without a wrapper, the root itself is the working object, so edits land in it
            // directly.
            if (parent[chart] == null)
                return parent;

            // Otherwise the method returns a detached copy of the "chart" value, which
            // GetFinalJson must put back.
            return JObject.Parse(parent[chart].ToString());
        }

        private static string GetFinalJson(JObject parent, JObject child)
        {
            // Writing the copy back is skipped when there is no wrapper, because the child then is
            // the root.
            if (parent[chart] != null)
                parent[chart].Replace(child);
            string jsonResult = parent.ToString(Newtonsoft.Json.Formatting.None);
            parent = null;
            child = null;
            return jsonResult;
        }
    }
}
