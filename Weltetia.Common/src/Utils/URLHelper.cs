using System;
using System.Web;

namespace Weltetia.Common.Utils
{
    public static class URLHelper
    {
        /// <summary>
        /// The server-relative path of a URL ("http://host/sites/a/page.aspx" gives "/sites/a/page.aspx");
        /// a URL that is already relative is returned as it is.
        /// </summary>
        public static string GetRelativeURL(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return Uri.UnescapeDataString(uri.AbsolutePath);
            }
            return url;
        }

        /// <summary>
        /// The value encoded for a query string.
        /// </summary>
        public static string QueryStringEncode(string value)
        {
            return HttpUtility.UrlEncode(value);
        }

        public static string URLDecode(string value)
        {
            return HttpUtility.UrlDecode(value);
        }

        /// <summary>
        /// The value escaped for a URI; empty for no value.
        /// </summary>
        public static string EscapeDataString(string value)
        {
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }
    }
}
