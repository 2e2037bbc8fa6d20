// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Base of the application pages served under /_layouts.
using System;
using System.Web.UI;

namespace Microsoft.SharePoint.WebControls
{
    public class UnsecuredLayoutsPageBase : Page
    {
        /// <summary>The web of the request, from SPContext.</summary>
        protected SPWeb Web
        {
            get
            {
                SPContext context = SPContext.Current;
                if (context == null)
                    throw new InvalidOperationException("There is no SharePoint context for this request.");
                return context.Web;
            }
        }

        protected new SPSite Site
        {
            get { return Web.Site; }
        }
    }

    /// <summary>An application page that needs a signed-in user with the rights it names.</summary>
    public class LayoutsPageBase : UnsecuredLayoutsPageBase
    {
        protected virtual SPBasePermissions RightsRequired
        {
            get { return SPBasePermissions.Open | SPBasePermissions.ViewPages; }
        }

        protected override void OnLoad(EventArgs e)
        {
            Web.CheckPermissions(RightsRequired);
            base.OnLoad(e);
        }
    }
}
