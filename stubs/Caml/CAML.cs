/*
 * Stand-in for the CAML query builder library that the product calls (no package serves it).
 * Each member builds the CAML XML text of its element; field names and types are XML-escaped,
 * values are written as given (the callers encode them).
 */
using System;
using System.Globalization;
using System.Security;

namespace JohnHolliday.Caml.Net
{
    /// <summary>
    /// Builds CAML fragments as plain strings, each helper wrapping the text it is given. And, Or,
    /// Eq, Where and the like nest clauses that were already built, so a query is composed inside
    /// out. Escape turns a null field name or value type into an empty string.
    /// </summary>
    public static class CAML
    {
        public enum SortType
        {
            Ascending,
            Descending
        }

        public static string FieldRef(string fieldName)
        {
            return "<FieldRef Name=\"" + Escape(fieldName) + "\" />";
        }

        public static string FieldRef(string fieldName, SortType sortType)
        {
            return "<FieldRef Name=\"" + Escape(fieldName) + "\" Ascending=\""
                + (sortType == SortType.Ascending ? "TRUE" : "FALSE") + "\" />";
        }

        public static string Value(string value)
        {
            return Value("Text", value);
        }

        public static string Value(int value)
        {
            return Value("Integer", value.ToString(CultureInfo.InvariantCulture));
        }

        public static string Value(bool value)
        {
            return Value("Boolean", value ? "1" : "0");
        }

        public static string Value(object value)
        {
            return Value("Text", Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>The value is written as given: callers XML-encode what they take from users.</summary>
        public static string Value(string valueType, string value)
        {
            return "<Value Type=\"" + Escape(valueType) + "\">" + value + "</Value>";
        }

        public static string Where(string clause) { return Element("Where", clause); }
        public static string OrderBy(params string[] fieldRefs) { return Element("OrderBy", string.Concat(fieldRefs)); }
        public static string And(string left, string right) { return Element("And", left + right); }
        public static string Or(string left, string right) { return Element("Or", left + right); }
        public static string Eq(string fieldRef, string value) { return Element("Eq", fieldRef + value); }
        public static string Neq(string fieldRef, string value) { return Element("Neq", fieldRef + value); }
        public static string Gt(string fieldRef, string value) { return Element("Gt", fieldRef + value); }
        public static string Geq(string fieldRef, string value) { return Element("Geq", fieldRef + value); }
        public static string Lt(string fieldRef, string value) { return Element("Lt", fieldRef + value); }
        public static string Leq(string fieldRef, string value) { return Element("Leq", fieldRef + value); }
        public static string BeginsWith(string fieldRef, string value) { return Element("BeginsWith", fieldRef + value); }
        public static string Contains(string fieldRef, string value) { return Element("Contains", fieldRef + value); }
        public static string IsNull(string fieldRef) { return Element("IsNull", fieldRef); }
        public static string IsNotNull(string fieldRef) { return Element("IsNotNull", fieldRef); }

        private static string Element(string name, string content)
        {
            return "<" + name + ">" + content + "</" + name + ">";
        }

        private static string Escape(string text)
        {
            return SecurityElement.Escape(text ?? string.Empty);
        }
    }
}
