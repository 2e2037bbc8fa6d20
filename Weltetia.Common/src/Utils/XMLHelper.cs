using System.Security;

namespace Weltetia.Common.Utils
{
    public static class XMLHelper
    {
        /// <summary>
        /// The text with the XML special characters (&amp; &lt; &gt; " ') replaced by entities.
        /// </summary>
        public static string XmlEncode(string value)
        {
            return SecurityElement.Escape(value);
        }

        /// <summary>
        /// The text with the XML entities (&amp;amp; &amp;lt; &amp;gt; &amp;quot; &amp;apos;) turned back into their characters.
        /// </summary>
        public static string XmlDecode(this string value)
        {
            if (value == null)
                return null;
            return value.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&apos;", "'").Replace("&amp;", "&");
        }
    }
}
