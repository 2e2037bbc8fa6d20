/*
 * Builds a throwaway copy of the host web site in a temporary folder and runs it under ASP.NET in
 * a new application domain, answering test requests without any network listener. Start copies the
 * test binaries into bin and puts the pages, seed data, layouts, control templates and resources
 * beside them. It then creates the host, which hands back a remoting proxy to a HostedSite living
 * in the new domain. Get, Post and ExpireTrial run through that proxy, so requests are processed
 * and licensing state is changed inside the hosted domain. Each Start uses a new folder and a new
 * domain.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Microsoft.SharePoint.Administration;
using Weltetia.Common;
using Weltetia.Licensing;

namespace Weltetia.Tests.Charts
{
    /// <summary>
    /// The host example's site laid out as start.sh lays it out, served by ASP.NET in an
    /// application domain of its own; each instance has its own farm.
    /// </summary>
    public class HostedSite : MarshalByRefObject
    {
        public static HostedSite Start()
        {
            // The repository root is taken as four folders above the test output folder.
            string repository = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            string site = Path.Combine(Path.GetTempPath(), "weltetia-site-" + Guid.NewGuid().ToString("N"));
            // Test assemblies go to bin, where the new application domain must find the assembly
            // of HostedSite itself.
            Copy(AppDomain.CurrentDomain.BaseDirectory, Path.Combine(site, "bin"), "*.dll");
            Copy(Path.Combine(repository, "host"), site, "*.aspx", "web.config", "seed.json");
            Copy(Path.Combine(repository, "host/seed"), Path.Combine(site, "seed"), "*");
            // Every top-level repository folder with a Layouts or ControlTemplates folder adds its
            // files to one merged _layouts or _CONTROLTEMPLATES tree; a file copied later with the
            // same relative path overwrites an earlier one.
            foreach (string part in Directory.GetDirectories(repository))
            {
                if (Directory.Exists(Path.Combine(part, "Layouts"))) Copy(Path.Combine(part, "Layouts"), Path.Combine(site, "_layouts"), "*");
                if (Directory.Exists(Path.Combine(part, "ControlTemplates"))) Copy(Path.Combine(part, "ControlTemplates"), Path.Combine(site, "_CONTROLTEMPLATES"), "*");
            }
            Copy(Path.Combine(repository, "Weltetia.Localization/Resources"), Path.Combine(site, "Resources"), "*");
            // Creates the domain rooted at the site folder and returns a proxy; calls on it cross
            // into that domain.
            return (HostedSite)ApplicationHost.CreateApplicationHost(typeof(HostedSite), "/", site);
        }

        public string Get(string page, string query, string cookie = null)
        {
            StringWriter output = new StringWriter();
            // The response text goes to the StringWriter; a cookie, when given, is sent as the
            // request's Cookie header.
            HttpRuntime.ProcessRequest(new PageRequest("/" + page, query, output) { Cookie = cookie });
            return output.ToString();
        }

        /// <summary>
        /// Posts the url-encoded form to the page and returns the response's bytes.
        /// </summary>
        public byte[] Post(string page, string form)
        {
            // ASCII is enough because the form is expected to be url-encoded already.
            PostRequest request = new PostRequest("/" + page, Encoding.ASCII.GetBytes(form));
            HttpRuntime.ProcessRequest(request);
            // Output holds the raw response bytes, so binary answers such as images and workbooks
            // arrive unchanged.
            return request.Output.ToArray();
        }

        public void ExpireTrial()
        {
            // Moves the recorded installation time 31 days back in the hosted domain, which the
            // trial tests expect to end the trial.
            LicensingHelper.SetInstallationTime(WeltetiaProductType.WeltetiaCharts, DateTime.Now.AddDays(-31), SPAdministrationWebApplication.Local);
        }

        /// <summary>
        /// A null lease keeps the remoting proxy alive for the whole test, however long it stays
        /// idle between calls.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// A request for a page in a folder of the site (the simple request takes its first
        /// folder for the page), at the farm's site URL, http://localhost:8080.
        /// </summary>
        private class PageRequest : SimpleWorkerRequest
        {
            private readonly string path;
            private readonly string query;
            public string Cookie;

            /// <summary>
            /// The base gets an empty page and the query; the path overrides below replace the
            /// page, so requests can reach files in subfolders.
            /// </summary>
            public PageRequest(string path, string query, TextWriter output)
                : base(string.Empty, query, output)
            {
                this.path = path;
                this.query = query;
            }

            public override string GetUriPath() { return path; }
            public override string GetFilePath() { return path; }
            public override string GetPathInfo() { return string.Empty; }
            /// <summary>
            /// An empty query still leaves a trailing "?".
            /// </summary>
            public override string GetRawUrl() { return path + "?" + query; }
            public override string GetServerName() { return "localhost"; }
            public override int GetLocalPort() { return 8080; }
            /// <summary>
            /// Drops the leading slash and maps the rest under the application's physical folder.
            /// </summary>
            public override string GetFilePathTranslated() { return Path.Combine(HttpRuntime.AppDomainAppPath, path.Substring(1)); }
            /// <summary>
            /// Only the Cookie header is replaced, and only when a cookie was set.
            /// </summary>
            public override string GetKnownRequestHeader(int index) { return index == HeaderCookie && Cookie != null ? Cookie : base.GetKnownRequestHeader(index); }
        }

        private class PostRequest : PageRequest
        {
            private readonly byte[] form;
            public readonly MemoryStream Output = new MemoryStream();

            /// <summary>
            /// The base writer is TextWriter.Null because SendResponseFromMemory below captures the
            /// bytes into Output instead.
            /// </summary>
            public PostRequest(string path, byte[] form)
                : base(path, string.Empty, TextWriter.Null)
            {
                this.form = form;
            }

            public override string GetHttpVerbName() { return "POST"; }
            public override byte[] GetPreloadedEntityBody() { return form; }
            /// <summary>
            /// With the whole body preloaded, the runtime reads the form from
            /// GetPreloadedEntityBody.
            /// </summary>
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }
            public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

            public override string GetKnownRequestHeader(int index)
            {
                // These two headers let ASP.NET parse the body as form fields.
                if (index == HeaderContentType) return "application/x-www-form-urlencoded";
                if (index == HeaderContentLength) return form.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }
        }

        /// <summary>
        /// Copies every file matching each pattern, searching subfolders, and keeps its path below
        /// the source: from "a/host" and file "a/host/x/p.aspx" the target is "x/p.aspx" under the
        /// destination. Folders are created as needed and existing files are overwritten.
        /// </summary>
        private static void Copy(string from, string to, params string[] patterns)
        {
            foreach (string pattern in patterns)
            {
                foreach (string file in Directory.GetFiles(from, pattern, SearchOption.AllDirectories))
                {
                    string target = Path.Combine(to, file.Substring(from.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(file, target, true);
                }
            }
        }
    }
}
