/*
 * The host example's request module: does what SharePoint does for the product's code. On each
 * request it gives the code the stand-in's current site, web and user; at the first request it
 * also activates the product's features and loads the seed site (HostSeed).
 */
using System;
using System.Web;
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
        }

        public void Dispose()
        {
        }
    }
}
