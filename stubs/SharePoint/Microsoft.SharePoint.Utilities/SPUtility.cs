// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Utilities: localized strings from the project's .resx files, URL encoding, dates.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml;

namespace Microsoft.SharePoint.Utilities
{
    /// <summary>
    /// The request path is cut at its first '?', and is empty outside a request. The ISO 8601 text
    /// ends in a literal Z whatever the date's Kind, since the value is formatted as it is and not
    /// converted. GetLocalizedString splits the reference into a file and a key. ResxCandidates
    /// builds the paths to try: the language's culture, then its parent culture, then the file with
    /// no culture, under each root that ResourceRoots yields. A language number that CultureInfo
    /// rejects leaves only the no-culture file. FindEntry matches names without regard to case.
    /// ReadResx keeps each parsed file in ResxCache, under a lock, until the file's write time
    /// changes, and it takes only data entries that have a name, have a value and have no type
    /// attribute.
    /// </summary>
    public static class SPUtility
    {
        private static readonly Dictionary<string, KeyValuePair<DateTime, Dictionary<string, string>>> ResxCache =
            new Dictionary<string, KeyValuePair<DateTime, Dictionary<string, string>>>(StringComparer.Ordinal);

        /// <summary>The server-relative path of the current request.</summary>
        public static string OriginalServerRelativeRequestUrl
        {
            get
            {
                HttpContext context = HttpContext.Current;
                if (context == null)
                    return string.Empty;
                string raw = context.Request.RawUrl ?? context.Request.Url.AbsolutePath;
                int query = raw.IndexOf('?');
                return query < 0 ? raw : raw.Substring(0, query);
            }
        }

        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dateTime)
        {
            return dateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Resolves "$Resources:Key" (in resourceFile) or "$Resources:File,Key" from File.resx
        /// (culture variants File.ll-CC.resx and File.ll.resx first), looked for in a Resources
        /// folder under WELTETIA_RESOURCES (folders separated by the path separator) and the
        /// application's base directory. "//" or "\\" in the file name are folders. Any other
        /// text, and a key that no file has, comes back unchanged.
        /// </summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            const string Prefix = "$Resources:";
            if (source == null || !source.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                return source;
            string reference = source.Substring(Prefix.Length).Trim();
            string file = defaultResourceFile;
            string key = reference;
            int comma = reference.IndexOf(',');
            if (comma >= 0)
            {
                file = reference.Substring(0, comma).Trim();
                key = reference.Substring(comma + 1).Trim();
            }
            key = key.TrimEnd(';');
            if (string.IsNullOrEmpty(file))
                return source;

            foreach (string path in ResxCandidates(file, language))
            {
                string value;
                if (ReadResx(path).TryGetValue(key, out value))
                    return value;
            }
            return source;
        }

        private static IEnumerable<string> ResxCandidates(string file, uint language)
        {
            string[] segments = file.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
                yield break;
            List<string> suffixes = new List<string>();
            try
            {
                CultureInfo culture = new CultureInfo((int)language);
                suffixes.Add("." + culture.Name);
                if (!culture.IsNeutralCulture && culture.Parent != null && culture.Parent.Name.Length > 0)
                    suffixes.Add("." + culture.Parent.Name);
            }
            catch (ArgumentException)
            {
            }
            suffixes.Add(string.Empty);

            foreach (string root in ResourceRoots())
            {
                string folder = root;
                for (int i = 0; i < segments.Length - 1 && folder != null; i++)
                    folder = FindEntry(folder, segments[i], true);
                if (folder == null)
                    continue;
                foreach (string suffix in suffixes)
                {
                    string path = FindEntry(folder, segments[segments.Length - 1] + suffix + ".resx", false);
                    if (path != null)
                        yield return path;
                }
            }
        }

        private static IEnumerable<string> ResourceRoots()
        {
            List<string> bases = new List<string>();
            string configured = Environment.GetEnvironmentVariable("WELTETIA_RESOURCES");
            if (!string.IsNullOrEmpty(configured))
                bases.AddRange(configured.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries));
            bases.Add(AppDomain.CurrentDomain.BaseDirectory);
            foreach (string directory in bases)
            {
                if (!Directory.Exists(directory))
                    continue;
                string resources = FindEntry(directory, "Resources", true);
                if (resources != null)
                    yield return resources;
                yield return directory;
            }
        }

        // The file or folder of this name in the folder, the name's case not minding.
        private static string FindEntry(string folder, string name, bool isFolder)
        {
            string exact = Path.Combine(folder, name);
            if (isFolder ? Directory.Exists(exact) : File.Exists(exact))
                return exact;
            if (!Directory.Exists(folder))
                return null;
            IEnumerable<string> entries = isFolder ? Directory.GetDirectories(folder) : Directory.GetFiles(folder);
            return entries.FirstOrDefault(e => string.Equals(Path.GetFileName(e), name, StringComparison.OrdinalIgnoreCase));
        }

        // The <data name="..."><value>...</value></data> entries of a .resx file.
        private static Dictionary<string, string> ReadResx(string path)
        {
            DateTime written = File.GetLastWriteTimeUtc(path);
            lock (ResxCache)
            {
                KeyValuePair<DateTime, Dictionary<string, string>> cached;
                if (ResxCache.TryGetValue(path, out cached) && cached.Key == written)
                    return cached.Value;
                Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(path);
                foreach (XmlElement data in doc.SelectNodes("/root/data"))
                {
                    XmlNode value = data.SelectSingleNode("value");
                    if (data.HasAttribute("name") && value != null && !data.HasAttribute("type"))
                        entries[data.GetAttribute("name")] = value.InnerText;
                }
                ResxCache[path] = new KeyValuePair<DateTime, Dictionary<string, string>>(written, entries);
                return entries;
            }
        }
    }

    public static class SPHttpUtility
    {
        /// <summary>Encodes a value for a query string key or value.</summary>
        public static string UrlKeyValueEncode(string keyOrValueToEncode)
        {
            return keyOrValueToEncode == null ? null : Uri.EscapeDataString(keyOrValueToEncode);
        }

        public static string UrlKeyValueDecode(string keyOrValueToDecode)
        {
            return keyOrValueToDecode == null ? null : Uri.UnescapeDataString(keyOrValueToDecode.Replace('+', ' '));
        }

        /// <summary>Encodes each segment of a path; '/' stays.</summary>
        public static string UrlPathEncode(string urlToEncode, bool allowHashParameter)
        {
            if (urlToEncode == null)
                return null;
            string hash = string.Empty;
            int hashAt = allowHashParameter ? urlToEncode.IndexOf('#') : -1;
            if (hashAt >= 0)
            {
                hash = urlToEncode.Substring(hashAt);
                urlToEncode = urlToEncode.Substring(0, hashAt);
            }
            int schemeEnd = urlToEncode.IndexOf("://", StringComparison.Ordinal);
            int pathStart = schemeEnd < 0 ? 0 : urlToEncode.IndexOf('/', schemeEnd + 3);
            if (pathStart < 0)
                return urlToEncode + hash;
            string prefix = urlToEncode.Substring(0, pathStart);
            string[] segments = urlToEncode.Substring(pathStart).Split('/');
            return prefix + string.Join("/", segments.Select(Uri.EscapeDataString).ToArray()) + hash;
        }

        public static string UrlPathDecode(string urlToDecode, bool allowHashParameter)
        {
            return urlToDecode == null ? null : Uri.UnescapeDataString(urlToDecode);
        }

        public static string HtmlEncode(string text)
        {
            return HttpUtility.HtmlEncode(text);
        }
    }

    public static class SPUrlUtility
    {
        /// <summary>The two parts joined by one slash.</summary>
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            return baseUrlPath.TrimEnd('/') + "/" + additionalNodes.TrimStart('/');
        }
    }
}
