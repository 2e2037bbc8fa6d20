/*
 * Adds a button that opens the chart export wizard for the current site, and loads the scripts and
 * stylesheets that wizard needs into the page header. CreateControls registers the header
 * resources first and then builds the button. Each resource gets a control ID taken from its file
 * name, and it is added only when the header has no control with that ID yet. This keeps the
 * header to one copy of each resource when several of these web parts share a page.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;
using Weltetia.Charts.Utils;
using Dev.SharePoint.Base.WebParts;
using Weltetia.Common.Utils;

namespace Weltetia.Charts
{
    public class WeltetiaChartExporterWebPart : WebPartBase
    {
        /// <summary>
        /// Query string appended to every script and stylesheet URL; it is never part of the
        /// control ID used for duplicate checks.
        /// </summary>
        private const string ProductBuild = "?build=4.0.2.1";

        private HtmlInputButton btnRunExporter;

        protected override void CreateControls()
        {
            // Runs before the button is built, so the header holds the wizard scripts whose code
            // the button's onclick script may call.
            RegisterScriptsAndCss();

            btnRunExporter = new HtmlInputButton("button")
            {
                Value = "Export Charts"
            };

            // Only the web part ID and the current site URL are passed; the remaining arguments
            // are null.
            var showImporterChartScript = ScriptUtils.GetShowImporterChartScript(ID, null, SharePointUtils.GetCurrentWebSiteUrl(), null, null, null, null);

            btnRunExporter.Attributes.Add("onclick", showImporterChartScript);

            Controls.Add(btnRunExporter);
        }

        protected override void PreRenderWebPart()
        {
        }

        #region Script and CSS Methods

        private void RegisterScriptsAndCss()
        {
            // The inline version script goes in first, so CC_SPVersion and CC_PathLiteral are
            // defined before the wizard scripts added after it load.
            RegisterSPVersionScript();

            // Header order follows call order: jQuery, the Ext base adapter, Ext itself, then the
            // wizard bundle.
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/js/fc/jquery.min.js", "_layouts"),
                               SharePointUtils.UpdatePath("/_layouts/FusionCharts/js/fc/jquery.min.js", "_layouts"));

            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/adapter/ext/ext-base.js", "_layouts"),
                               SharePointUtils.UpdatePath("/_layouts/FusionCharts/ext/adapter/ext/ext-base.js", "_layouts"));

            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/ext-all.js", "_layouts"),
                               SharePointUtils.UpdatePath("/_layouts/FusionCharts/ext/ext-all.js", "_layouts"));

            // Has no older path to check, so only its own ID decides whether it is added.
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/js/ccwizard-all.js", "_layouts"));

            // An empty media value becomes "all" inside RegisterCssFile.
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/resources/css/ext-all.css", "_layouts"), string.Empty);
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Resources/css/ccStyle.css", "_layouts"), string.Empty);
        }

        private void RegisterHeadScript(string scriptUrl)
        {
            // The ID is the text after the last slash, for example
            // "/_layouts/Weltetia/ext/ext-all.js" gives "ext-all.js"; two URLs ending in the same
            // file name therefore count as one script.
            var scriptId = scriptUrl.Substring(scriptUrl.LastIndexOf('/') + 1);

            // The build suffix is added after the ID is taken, so it never appears in the ID.
            scriptUrl += ProductBuild;

            var scriptControl = new LiteralControl(string.Format("<script src='{0}' type='text/javascript'></script>", scriptUrl))
                                    {
                                        ID = scriptId
                                    };

            // The control is built either way, but it is only added when no header control has
            // this ID.
            if (Page.Header.FindControl(scriptId) == null)
            {
                Page.Header.Controls.Add(scriptControl);
            }
        }

        private void RegisterHeadScript(string scriptUrl, string previousScriptUrl)
        {
            var scriptId = scriptUrl.Substring(scriptUrl.LastIndexOf('/') + 1);

            scriptUrl += ProductBuild;

            var scriptControl = new LiteralControl(string.Format("<script src='{0}' type='text/javascript'></script>", scriptUrl))
                                    {
                                        ID = scriptId
                                    };

            // The second lookup passes previousScriptUrl to FindControl exactly as given.
            var control = Page.Header.FindControl(scriptId);
            var previousControl = Page.Header.FindControl(previousScriptUrl);

            // Both lookups must come back empty before anything is added.
            if (control == null && previousControl == null)
            {
                Page.Header.Controls.Add(scriptControl);
            }
        }

        private void RegisterCssFile(string cssFileUrl, string media)
        {
            var cssId = cssFileUrl.Substring(cssFileUrl.LastIndexOf('/') + 1);

            cssFileUrl += ProductBuild;

            HtmlLink cssControl = new HtmlLink
                                      {
                                          ID = cssId
                                      };

            cssControl.Attributes.Add("type", "text/css");
            cssControl.Attributes.Add("rel", "stylesheet");
            // ResolveUrl runs on the link control, with the build suffix already on the URL.
            cssControl.Href = cssControl.ResolveUrl(cssFileUrl);

            // Null and empty media are both treated as "all".
            if (string.IsNullOrEmpty(media))
            {
                media = "all";
            }

            cssControl.Attributes.Add("media", media);

            // As with scripts, the first stylesheet registered under a file name wins and later
            // ones are dropped.
            if (Page.Header.FindControl(cssId) == null)
            {
                Page.Header.Controls.Add(cssControl);
            }
        }

        private void RegisterCssFile(string cssFileUrl, string previousCssFileUrl, string media)
        {
            var cssId = cssFileUrl.Substring(cssFileUrl.LastIndexOf('/') + 1);

            cssFileUrl += ProductBuild;

            HtmlLink cssControl = new HtmlLink
                                      {
                                          ID = cssId
                                      };

            cssControl.Attributes.Add("type", "text/css");
            cssControl.Attributes.Add("rel", "stylesheet");
            cssControl.Href = cssControl.ResolveUrl(cssFileUrl);

            if (string.IsNullOrEmpty(media))
            {
                media = "all";
            }

            cssControl.Attributes.Add("media", media);

            // Same two-lookup rule as the script overload: the link is added only if neither
            // lookup finds a control.
            var control = Page.Header.FindControl(cssId);
            var previousControl = Page.Header.FindControl(previousCssFileUrl);

            if (control == null && previousControl == null)
            {
                Page.Header.Controls.Add(cssControl);
            }
        }

        private void RegisterSPVersionScript()
        {
            // Only the major part of the SharePoint version is written, as a bare number. The path
            // literal comes from UpdatePath called with two empty strings.
            var cScript = new LiteralControl(string.Format("<script type='text/javascript'>var CC_SPVersion = {0}; var CC_PathLiteral = '{1}';</script>", SharePointUtils.GetSharePointVersion().Major, SharePointUtils.UpdatePath("", ""))) 
                              { 
                                  ID = "CCSPVersionScript" 
                              };

            // Uses a fixed ID, so the variables are declared once per page, however many web parts
            // register them.
            if (Page.Header.FindControl("CCSPVersionScript") == null)
            {
                Page.Header.Controls.Add(cScript);
            }
        }

        #endregion
    }
}
