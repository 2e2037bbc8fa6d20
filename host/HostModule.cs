/*
 * The host example's request module: does what SharePoint does for the product's code. On each
 * request it gives the code the stand-in's current site, web and user; at the first request it
 * also activates the product's features and loads the seed site (HostSeed). Every web part page of
 * the site is served with the one page class (default.aspx).
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;

namespace Weltetia.Host
{
    public class HostModule : IHttpModule
    {
        private static readonly object StartLock = new object();
        private static bool started;

        public void Init(HttpApplication application)
        {
            application.BeginRequest += (sender, e) =>
            {
                HttpContext context = ((HttpApplication)sender).Context;
                SPSite site = new SPSite(context.Request.Url.ToString());
                SPContext.Current = new SPContext(site.OpenWeb());
                lock (StartLock)
                {
                    if (!started)
                    {
                        HostFeatures.Activate(site);
                        HostSeed.Load(context.Server.MapPath("~/seed.json"), site.RootWeb);
                        started = true;
                    }
                }
            };
            // A web part page of the site that has no file of its own is served with the page
            // template, as SharePoint serves its pages.
            application.PostResolveRequestCache += (sender, e) =>
            {
                HttpContext context = ((HttpApplication)sender).Context;
                if (!File.Exists(context.Request.PhysicalPath) && SPContext.Current.Web.GetFile(context.Request.FilePath).Exists)
                {
                    context.RemapHandler(PageParser.GetCompiledPageInstance("~/default.aspx", context.Server.MapPath("~/default.aspx"), context));
                }
            };
        }

        public void Dispose()
        {
        }
    }
}
