/*
 * Opens the root web of the current request's site collection and releases it on Dispose. With
 * elevation requested, it builds a new SPSite from the current site's ID under
 * RunWithElevatedPrivileges and opens that site's root web. Both objects then run with the
 * elevated identity. Without elevation, Web is the context's RootWeb and Site stays null.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System;

namespace Weltetia.Charts.DAL.Helpers
{
    
    internal class SPObjects : IDisposable
    {
        #region  SharePoint Objects

        private SPWeb _web;
        private SPSite _site;

        public SPWeb Web
        {
            get { return _web; }
        }
        public SPSite Site
        {
            get { return _site; }
        }

        #endregion

        #region  Contruction and initialitation

        public SPObjects(bool UseAdminCrendentials)
        {
            GetContextWeb(UseAdminCrendentials);
        }

        private void GetContextWeb(bool UseAdminCrendentials)
        {
            _web = null;
            _site = null;
            if (UseAdminCrendentials)
            {
                // The ID is read outside the delegate. The SPSite is created inside it, because
                // only objects constructed within the elevated block carry the elevated rights.
                Guid siteID = SPContext.Current.Site.ID;
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    _site = new SPSite(siteID);
                    _web = _site.OpenWeb(_site.RootWeb.ID);
                });
            }
            else
            {
                _web = SPContext.Current.Site.RootWeb;
            }
        }

        #endregion

        #region  IDisposable Members

        /// <summary>
        /// Disposes the web before the site, then clears both fields, so a second Dispose call does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (_web != null)
            {
                _web.Dispose();
            }
            if (_site != null)
            {
                _site.Dispose();
            }
            _web = null;
            _site = null;
        }

        #endregion
    }
}
