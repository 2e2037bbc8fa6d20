using System;

namespace Weltetia.Common.Utils
{
    public static class URLHelper
    {
        /// <summary>
        /// The server-relative path of a page URL (absolute or relative), without its query.
        /// </summary>
        public static string GetRelativeURL(string url)
        {
            Uri absolute;
            if (Uri.TryCreate(url, UriKind.Absolute, out absolute))
                return Uri.UnescapeDataString(absolute.AbsolutePath);
            return url.Split('?')[0];
        }
    }
}
