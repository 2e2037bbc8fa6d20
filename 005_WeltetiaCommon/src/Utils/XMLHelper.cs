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
    }
}
