/*
 * The host example's request module: does what SharePoint does for the product's code. At the
 * first request it loads the seed site (HostSeed) and activates the product's features; on each
 * request it gives the code the stand-in's current site, web and user.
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
                lock (StartLock)
                {
                    if (!started)
                    {
                        HostSeed.Load(context.Server.MapPath("~/seed.json"), new SPSite(context.Request.Url.ToString()).RootWeb);
                        HostFeatures.Activate();
                        started = true;
                    }
                }
                SPContext.Current = new SPContext(new SPSite(context.Request.Url.ToString()).OpenWeb());
            };
        }

        public void Dispose()
        {
        }
    }
}
