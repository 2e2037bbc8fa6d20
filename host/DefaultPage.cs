/*
 * The host example's web part page: takes its web parts and their connections from the stand-in's
 * SPLimitedWebPartManager for its own URL, puts each part in its zone and connects the parts, as
 * SharePoint's web part page does.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using SPWebPart = Microsoft.SharePoint.WebPartPages.WebPart;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace Weltetia.Host
{
    public class DefaultPage : Page
    {
        protected HtmlForm form;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            WebPartManager webPartManager = new WebPartManager { ID = "WebPartManager" };
            form.Controls.Add(webPartManager);
            string pageUrl = Request.AppRelativeCurrentExecutionFilePath.TrimStart('~', '/');
            using (SPLimitedWebPartManager manager = SPContext.Current.Web.GetLimitedWebPartManager(pageUrl, PersonalizationScope.Shared))
            {
                foreach (WebPart webPart in manager.WebParts)
                {
                    SPWebPart spWebPart = webPart as SPWebPart;
                    Zone(spWebPart == null ? "Main" : spWebPart.ZoneID).Controls.Add(webPart);
                    webPartManager.AddWebPart(webPart);
                }
                foreach (SPWebPartConnection connection in manager.SPWebPartConnections)
                {
                    webPartManager.ConnectWebParts(webPartManager.WebParts[connection.ProviderID], connection.ProviderConnectionPointID,
                        webPartManager.WebParts[connection.ConsumerID], connection.ConsumerConnectionPointID, null);
                }
                // The tool pane of the part whose "Edit Web Part" was chosen.
                SPWebPart edited = manager.WebParts[Request["WebPartID"]] as SPWebPart;
                if (Request["ToolPaneView"] == "2" && edited != null)
                    form.Controls.Add(new ToolPane(edited, pageUrl));
            }
        }

        /// <summary>
        /// Puts each part's menu before it, as the web part's chrome does, ending with "Edit Web Part".
        /// </summary>
        protected override void OnPreRenderComplete(EventArgs e)
        {
            base.OnPreRenderComplete(e);
            foreach (WebPart webPart in WebPartManager.GetCurrentWebPartManager(this).WebParts)
            {
                SPWebPart spWebPart = webPart as SPWebPart;
                if (spWebPart != null)
                {
                    StringBuilder menu = new StringBuilder("<ul class=\"ms-wpmenu\">");
                    foreach (MenuItem item in spWebPart.WebPartMenu.MenuItems)
                    {
                        menu.AppendFormat("<li><a href=\"#\" onclick=\"{0}\">{1}</a></li>", HttpUtility.HtmlAttributeEncode(item.ClientEvent), HttpUtility.HtmlEncode(item.Text));
                    }
                    menu.AppendFormat("<li><a href=\"?ToolPaneView=2&amp;WebPartID={0}\">Edit Web Part</a></li>", HttpUtility.UrlEncode(webPart.ID));
                    webPart.Parent.Controls.AddAt(webPart.Parent.Controls.IndexOf(webPart), new LiteralControl(menu.Append("</ul>").ToString()));
                }
            }
        }

        private Control Zone(string zoneId)
        {
            Control zone = form.FindControl(zoneId);
            if (zone == null)
            {
                zone = new HtmlGenericControl("div") { ID = zoneId };
                form.Controls.Add(zone);
            }
            return zone;
        }
    }
}
