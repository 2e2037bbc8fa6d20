/*
 * Renders a SharePoint web part that shows dashboard filters, or a setup note when no filter
 * configuration is stored for it. CreateControls loads an .ascx template and adds the page scripts
 * and styles, taking the Kendo theme from the stored configuration. PreRenderWebPart sets the
 * activation label from the server licence status. It then either fills the note with a script
 * that opens the setup wizard, or registers a startup script that renders the filters in the
 * browser. OnCreateWebPartMenu adds a menu item that opens the same wizard, or a trial-expired
 * window. The classes at the end hold filter settings as plain properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.ComponentModel;
using System.Resources;
using System.Threading;

using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;

using Weltetia.Common;
using Weltetia.Common.Security;
using Weltetia.Common.Utils;
using Dev.SharePoint.Base.WebParts;
using Weltetia.Charts.Logs;
using Weltetia.Data.Sources.Operations;
using Weltetia.Licensing;
using Weltetia.Licensing.Base;
using Weltetia.Licensing.Globals;

namespace Weltetia.DashboardFilters
{
    /// <summary>
    /// Weltetia Dashboard Filters WebPart
    /// </summary>
    public class WeltetiaDashboardFiltersWebPart : WebPartBase
    {
        #region WebPart Properties
        /// <summary>
        /// WP_DashboardFilters DashboardFiltersConfiguraton string
        /// </summary>
        /// <value>The dashboard filters configuration.</value>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public string WP_DashboardFiltersConfiguration { get; set; }

        /// <summary>
        /// Cached configuration. It stays null until DashboardFiltersConfig is first read, and
        /// stays null again if storage has nothing for this web part.
        /// </summary>
        private DashboardFiltersConfiguration _dashboardFiltersConfig;
        /// <summary>
        /// Gets the dashboard filters configuraton.
        /// </summary>
        /// <value>The stored dashboard filters configuraton.</value>
        public DashboardFiltersConfiguration DashboardFiltersConfig
        {
            // Loads the configuration from storage by this web part's ID on first access. A null
            // result is not cached, so each later read queries storage again.
            get
            {
                if (_dashboardFiltersConfig == null)
                {
                    // CreateControls reads this first to pick the theme, so the storage lookup
                    // happens during control creation.
                    _dashboardFiltersConfig = new DashboardFiltersConfigurationStorage().Get(ID);
                }
                return _dashboardFiltersConfig;
            }
        }

        /// <summary>
        /// Plain auto-property. Nothing in this class reads or sets it.
        /// </summary>
        public string ParseType { get; set; }


        /// <summary>
        /// Plain auto-property. The height sent to the client script is taken from the inherited
        /// Height, not from this.
        /// </summary>
        public int WebPartHeight { get; set; }

        /// <summary>
        /// The ClientID getters call EnsureChildControls first, so the template controls exist
        /// before their ClientID is read. This lets them be used from the script builders at any
        /// point.
        /// </summary>
        public string DashboardFiltersPanelID
        {
            get
            {
                EnsureChildControls();
                // Passed to the wizard and render scripts so the client code can find the filters
                // panel in the rendered page.
                return dashboardFiltersPanel.ClientID;
            }
        }

        public string EditFilterContainerID
        {
            get
            {
                EnsureChildControls();
                // Used by the height script to size the edit-filter container.
                return editThisFilterContainer.ClientID;
            }
        }

        public string NoteLabelID
        {
            get
            {
                EnsureChildControls();
                // Passed to the wizard and render scripts as the note label's client-side ID.
                return lblNote.ClientID;
            }
        }
        public string ActivationLabelID
        {
            get
            {
                EnsureChildControls();
                // Passed to the height script, which receives the label's visibility alongside
                // this ID.
                return labelActivation.ClientID;
            }
        }

        /// <summary>
        /// Virtual path of the user control template that CreateControls loads, adjusted by
        /// SharePointUtils.UpdatePath for the control templates folder.
        /// </summary>
        private string PathToControl = SharePointUtils.UpdatePath("~/_CONTROLTEMPLATES/Weltetia/DataParts/DashboardFilters/WeltetiaDashboardFiltersWebPart.ascx", "_CONTROLTEMPLATES");
        /// <summary>
        /// Query suffix appended to every script and stylesheet URL. The element ID is taken from
        /// the file name before this suffix is added.
        /// </summary>
        private const string ProductBuild = "?build=4.0.2.1";

        /// <summary>
        /// The loaded template. The filters panel, activation label and edit container are looked
        /// up inside it by ID.
        /// </summary>
        protected UserControl ctrl;
        protected Panel dashboardFiltersPanel;
        /// <summary>
        /// Created in code rather than found in the template. OnCreateWebPartMenu inserts it as the
        /// first child control.
        /// </summary>
        protected Label lblNote;

        protected Label labelActivation;

        /// <summary>
        /// Hidden in CreateControls; its client ID is still passed to the height script.
        /// </summary>
        protected Panel editThisFilterContainer;
        #endregion

        #region WebPart Constants
        /// <summary>
        /// Shared string constants for pattern text and CSS class names.
        /// </summary>
        public static class WeltetiaDashboardFiltersWebPartConstant
        {
            /// <summary>
            /// Pattern matching any character that is not a digit.
            /// </summary>
            public const string regExGetHeight = @"[^\d]";
            /// <summary>
            /// Pattern matching a digit or a hyphen.
            /// </summary>
            public const string regExGetParse = @"[\d-]";
            public const string cssWebPartClass = "weltetiaDashboardFiltersWebPart";
            public const string cssClasslblNote = "weltetiaDashboardFiltersWebPartMsg";

            /// <summary>
            /// SetActivationText swaps between these two classes when it shows or hides the
            /// activation label.
            /// </summary>
            public const string cssClassLabelActivate = "cc-activation-label";
            public const string cssClassLabelDeactivate = "cc-activation-label-hide";
        }
        #endregion

        #region Server License Details
        /// <summary>
        /// NotSet marks the licence lookup as pending. The server type default stays in place
        /// until CurrentServerStatus is first read, so code that reads _WeltetiaServerType directly
        /// should read CurrentServerStatus first.
        /// </summary>
        private WeltetiaServerStatus _serverStatus = WeltetiaServerStatus.NotSet;
        /// <summary>
        /// Starts as Development. CurrentServerStatus replaces it with the looked-up type on its
        /// first read.
        /// </summary>
        private WeltetiaServerType _WeltetiaServerType = WeltetiaServerType.Development;
        /// <summary>
        /// Gets the WeltetiaServer Status like Trial/Active/Expired/NotFound
        /// </summary>
        /// <value>The current server status.</value>
        public WeltetiaServerStatus CurrentServerStatus
        {
            // Both the server type and the status are looked up against the local server's ID for
            // the filter product. The lookup runs while the cached status is NotSet, and the
            // cached value is then returned.
            get
            {
                if (_serverStatus == WeltetiaServerStatus.NotSet)
                {
                    // The type is set before the status, inside the same branch, so any read of
                    // CurrentServerStatus also leaves _WeltetiaServerType current.
                    _WeltetiaServerType = LicensingHelper.CheckServerType(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaFilter);
                    _serverStatus = LicensingHelper.CheckServerStatus(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaFilter);
                }
                return _serverStatus;
            }
        }
        /// <summary>
        /// Cached wizard evaluation title. An empty value means it has not been fetched yet.
        /// </summary>
        private string _evaluationText = string.Empty;
        public string EvaluationText
        {
            get
            {
                // An empty string from the licensing helper is not remembered, so each read then
                // queries it again.
                if (string.IsNullOrEmpty(_evaluationText))
                {
                    _evaluationText = LicensingHelper.GetWizardEvaluationTitle(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaFilter);
                }
                return _evaluationText;
            }
        }
        #endregion

        #region Events
        /// <summary>
        /// Runs the loading steps in order. It registers head scripts and styles first, then loads
        /// the template and picks out its controls. The template must contain controls with the IDs
        /// dashboardFiltersPanel, labelActivation and EditFilterContainer; EditFilterContainer is
        /// dereferenced at once.
        /// </summary>
        protected override void CreateControls()
        {
            // Falls back to the "metro" theme when there is no configuration or its theme is
            // empty. The name becomes part of the Kendo stylesheet file names, for example
            // kendo.metro.min.css.
            var kendoThemeName = (DashboardFiltersConfig == null || string.IsNullOrEmpty(DashboardFiltersConfig.SelectedTheme)) ? "metro" : DashboardFiltersConfig.SelectedTheme;
            RegisterScriptsAndCss(kendoThemeName);
            // Gives the web part its outer CSS class, which the dashboard filter styles can
            // target.
            this.CssClass = WeltetiaDashboardFiltersWebPartConstant.cssWebPartClass;
            // LoadControl needs the Page, so this only works once the web part is on a page.
            ctrl = (UserControl)this.Page.LoadControl(PathToControl);
            this.Controls.Add(ctrl);

            dashboardFiltersPanel = (Panel)ctrl.FindControl("dashboardFiltersPanel");
            // The note label gets its base CSS class here. PreRenderWebPart may append a suffix to
            // it.
            lblNote = new Label
                {
                    ID = "lblNote",
                    CssClass = WeltetiaDashboardFiltersWebPartConstant.cssClasslblNote
                };

            //Label for display the activation details
            labelActivation = (Label)ctrl.FindControl("labelActivation");

            // The FindControl results are cast directly. If the template has no control with this
            // ID, the next line fails.
            editThisFilterContainer = (Panel)ctrl.FindControl("EditFilterContainer");
            editThisFilterContainer.Visible = false;
        }

        /// <summary>
        /// Called before webpanel rendering to generate layout.
        /// </summary>
        protected override void PreRenderWebPart()
        {
            //Add div which have note info.
            lblNote.Text = string.Empty;

            // Every non-Licensed status, including trial states, is passed on as TrialExpired; the
            // label then shows only what SetWaterMark writes.
            if (CurrentServerStatus != WeltetiaServerStatus.Licensed)
            {
                // The TrialExpired branch of SetActivationText sets localized text and then calls
                // SetActivationText(false). SetWaterMark may then overwrite that text, or the
                // label is hidden.
                SetActivationText(WeltetiaServerStatus.TrialExpired);
            }
            else
            {
                // For a licensed server, only SetWaterMark decides the label. Example: a Licensed
                // server of Development type still shows the development notice.
                SetActivationText(false);
            }

            // Without a configuration the note is shown in place of the filters. With a
            // configuration the note is hidden and the filters are rendered by a startup script.
            if (DashboardFiltersConfig == null)
            {
                //If the configuration is null show note for editing config.
                lblNote.Style.Add(HtmlTextWriterStyle.Display, "block");
                // Clears the panel width so the empty panel does not take the web part width while
                // only the note shows.
                dashboardFiltersPanel.Width = Unit.Empty;
                // Only users who pass the permission check get the wizard link. Everyone else gets
                // a locked-style message.
                if (SecurityManager.HasPermissions())
                {
                    WeltetiaServerStatus status = CurrentServerStatus;
                    // Turns the server type and status into the numeric licence status that the
                    // wizard script expects.
                    int licenseStatus = LicensingHelper.GetServerLicenseStatus(_WeltetiaServerType, status);
                    // When the licence has expired, the note stays empty instead of offering the
                    // wizard.
                    if (LicensingHelper.isLicenseExpired(status))
                    {
                        lblNote.Text = "";
                    }
                    else
                    {
                        // The page URL without its query string is escaped for use inside the
                        // generated script.
                        var pageUrl = Uri.EscapeDataString(SharePointUtils.GetPageURL(Page.Request.Url.GetLeftPart(UriPartial.Path)));
                        // The localized default text is a format string whose {0} receives the
                        // wizard script. The checkout info has its double quotes replaced with
                        // \&quot; before it is placed into the text.
                        lblNote.Text = string.Format(
                                                        DashboardFiltersLocalizationHelper.Settings.GetLocalizedString("WP_DashboardFilters_DefaultText"),
                                                        DashboardFilterScripts.GetShowWizardScript(ID, DashboardFiltersPanelID, SharePointUtils.GetCurrentWebSiteUrl(), NoteLabelID, EvaluationText, licenseStatus, pageUrl, Width.ToString(CultureInfo.InvariantCulture), true, DashboardFiltersWPPropertyManager.IsPageCheckedOut().Replace("\"", "\\&quot;"))
                                                    );
                    }
                }
                else
                {
                    // Adds the suffix to the existing class name, giving
                    // weltetiaDashboardFiltersWebPartMsgLock.
                    lblNote.CssClass += "Lock";
                    // Shown to users without permission, using the Lock-suffixed CSS class set
                    // just above.
                    lblNote.Text = DashboardFiltersLocalizationHelper.Settings.GetLocalizedString("WP_DashboardFilters_InsufficientPermissionText");
                }
            }
            else
            {
                // The note is hidden because the filters render in its place.
                lblNote.Style.Add(HtmlTextWriterStyle.Display, "none");
                // Parses the inherited Width string into a Unit so the panel matches the web part
                // width. The startup script registered next uses a key built from the web part ID,
                // so each instance on a page registers its own script.
                dashboardFiltersPanel.Width = Unit.Parse(Width);
                //Render the filters html after setting note.
                Page.ClientScript.RegisterStartupScript(GetType(), string.Format("{0}_dashboardFiltersStartUpScript", ID), GenerateDashboardFiltersStartUpScript(DashboardFiltersConfig), true);
            }
        }

        /// <summary>
        /// Called before toolbar part rendering to add addtional things to webpart menu.
        /// </summary>
        protected override void OnCreateWebPartMenu()
        {
            //Append the lbl note in the html of webpart.
            Controls.AddAt(0, lblNote);
            // Hidden by default here. PreRenderWebPart later sets its display to block when there
            // is no configuration.
            lblNote.Style.Add(HtmlTextWriterStyle.Display, "none");
            // The edit menu item and the reordering below run only for users who pass the
            // permission check. Others see the default menu.
            if (SecurityManager.HasPermissions())
            {
                string wpMenuEditOnClick;
                // The first read of CurrentServerStatus also refreshes _WeltetiaServerType, which
                // GetServerLicenseStatus uses below.
                WeltetiaServerStatus status = CurrentServerStatus;
                if (LicensingHelper.isLicenseExpired(CurrentServerStatus))
                {
                    // With an expired licence the edit item opens the trial-expired window instead
                    // of the wizard.
                    wpMenuEditOnClick = DashboardFilterScripts.GetShowTrialExpiredWindow("WP_Menu_DashboardFilters_Edit", 1);
                }
                else
                {
                    var pageUrl = Uri.EscapeDataString(SharePointUtils.GetPageURL(Page.Request.Url.GetLeftPart(UriPartial.Path)));
                    // Builds the same wizard script as the note in PreRenderWebPart. Checkout
                    // details come from SharePointUtils.GetPageCheckoutInfo for the request path.
                    wpMenuEditOnClick = DashboardFilterScripts.GetShowWizardScript(ID, DashboardFiltersPanelID, SharePointUtils.GetCurrentWebSiteUrl(), NoteLabelID, EvaluationText, LicensingHelper.GetServerLicenseStatus(_WeltetiaServerType, status), pageUrl, Width.ToString(CultureInfo.InvariantCulture), true, SharePointUtils.GetPageCheckoutInfo(HttpContext.Current.Request.Url.AbsolutePath));
                }
                // The menu item carries its own MenuID, which is the localization key reused as an
                // identifier.
                var wpMenuEdit = new Microsoft.SharePoint.WebPartPages.MenuItem(DashboardFiltersLocalizationHelper.Settings.GetLocalizedString("WP_Menu_DashboardFilters_Edit"), wpMenuEditOnClick)
                    {
                        MenuID = "WP_Menu_DashboardFilters_Edit"
                    };
                // Inserted at index 0, so the edit item is the first menu entry.
                WebPartMenu.MenuItems.Insert(0, wpMenuEdit);

                wpMenuEdit = null;
                // Each of the next four blocks removes a standard menu item and adds it back at
                // the end. Items that are not present are skipped. The resulting tail order is
                // Minimize, Restore, Delete, Close.
                wpMenuEdit = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Minimize");
                if (wpMenuEdit != null)
                {
                    WebPartMenu.MenuItems.Remove(wpMenuEdit);
                    WebPartMenu.MenuItems.Add(wpMenuEdit);
                }

                wpMenuEdit = null;
                wpMenuEdit = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Restore");
                if (wpMenuEdit != null)
                {
                    WebPartMenu.MenuItems.Remove(wpMenuEdit);
                    WebPartMenu.MenuItems.Add(wpMenuEdit);
                }

                wpMenuEdit = null;
                wpMenuEdit = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Delete");
                if (wpMenuEdit != null)
                {
                    WebPartMenu.MenuItems.Remove(wpMenuEdit);
                    WebPartMenu.MenuItems.Add(wpMenuEdit);
                }

                wpMenuEdit = null;
                wpMenuEdit = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Close");
                if (wpMenuEdit != null)
                {
                    WebPartMenu.MenuItems.Remove(wpMenuEdit);
                    WebPartMenu.MenuItems.Add(wpMenuEdit);
                }
            }
        }

        /// <summary>
        /// Handles unexpected exception thrown during WebPart rendering.
        /// </summary>
        /// <param name="ex">Exception instance.</param>
        protected override void HandleException(Exception ex)
        {
            // The base handling runs first, then the exception is logged with its type name, this
            // web part's ID and the method label.
            base.HandleException(ex);
            LogManager.LogException(ex, ex.GetType().ToString(), ID, "HandleException");
        }
        #endregion

        #region Private and Protected methods

        /// <summary>
        /// Each Register helper derives an element ID from the file name after the last '/'. It
        /// adds to the page header only if no control with that ID exists there, so several
        /// instances of this web part on one page add each file once.
        /// </summary>
        private void RegisterScriptsAndCss(string kendoThemeName)
        {
            // The version globals are emitted before the script tags, so later scripts can read
            // them.
            RegisterSPVersionScript();

            #region Scripts
            //JQuery
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/js/fc/jquery.min.js", "_layouts"));

            //Ext
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/adapter/ext/ext-base.js", "_layouts"), SharePointUtils.UpdatePath("/_layouts/FusionCharts/ext/adapter/ext/ext-base.js", "_layouts"));
            // The second path is an alternative location. The script is skipped if a control whose
            // ID equals that path is already in the header.
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/ext-all.js", "_layouts"), SharePointUtils.UpdatePath("/_layouts/FusionCharts/ext/ext-all.js", "_layouts"));
            // Kendo JavaScript files
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/kendo/js/kendo.all.min.js", "_layouts"));
            // Only this fixed Kendo culture file is added, whatever the site language is.
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/kendo/js/cultures/kendo.culture.en-EU.min.js", "_layouts"));
            
            //Weltetia Dashboard Filters
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/DashboardFilters/js/weltetiaDashboardFilters.js", "_layouts"));
            // The renderer script defines the weltetia_renderDashboardFilters function that the
            // startup script calls.
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/DashboardFilters/js/dashboardFiltersRenderer.js", "_layouts"));

            // The web language ID, falling back to 1033 when there is no current web. It is used
            // only in the branch for version 14 and earlier.
            UInt32 siteLangCode = (SPContext.Current.Web != null)
                                      ? SPContext.Current.Web.Language
                                      : 1033;

            // A major version above 14 loads core.js and AssetPickers.js from the shared layouts
            // path. Older versions use the language folder, for example /_layouts/1033/core.js.
            if (SharePointUtils.GetSharePointVersion().Major > 14)
            {
                RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/core.js", "_layouts"));
                // AssetPickers.js is registered with RegisterSod under the key CC_SPAssetPickers,
                // so it is loaded on demand rather than by a script tag.
                RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/AssetPickers.js", "_layouts"), true, "CC_SPAssetPickers");
                // Starts loading the client-side SharePoint libraries that only newer versions
                // provide.
                RegisterSharePointJS();
            }
            else
            {
                // These paths are not passed through UpdatePath.
                RegisterHeadScript(String.Format("/_layouts/{0}/core.js", siteLangCode));
                RegisterHeadScript(String.Format("/_layouts/{0}/AssetPickers.js", siteLangCode));
            }
            #endregion

            #region Styles

            //Ext
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/resources/css/ext-all.css", "_layouts"), SharePointUtils.UpdatePath("/_layouts/FusionCharts/ext/resources/css/ext-all.css", "_layouts"), string.Empty);

            //Shared styles
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Resources/css/ccSpinner.css", "_layouts"), string.Empty);
            // Stylesheets use the same ID check as scripts. Each is requested with the media value
            // "all", because the empty argument is replaced inside RegisterCssFile.
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Resources/css/ccStyle.css", "_layouts"), string.Empty);

            //File Upload
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Resources/css/fileuploadfield.css", "_layouts"), string.Empty);

            //Dashboard Filters css
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/DashboardFilters/resources/dashboardFilters-css.css", "_layouts"), string.Empty);

            // kendo styles
            if (!IsKendoSourceExists("kendo.common.min.css"))
            {
                // If kendo.common.min.css is already in the header, the theme files are skipped
                // too. When instances on one page choose different themes, the theme registered
                // first is kept.
                RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/kendo/styles/kendo.common.min.css", "_layouts"), string.Empty);
                // Theme file names are built from kendoThemeName, for example kendo.metro.min.css
                // and kendo.metro.mobile.min.css.
                RegisterCssFile(SharePointUtils.UpdatePath(String.Format("/_layouts/Weltetia/kendo/styles/kendo.{0}.min.css", kendoThemeName), "_layouts"), string.Empty);
                RegisterCssFile(SharePointUtils.UpdatePath(String.Format("/_layouts/Weltetia/kendo/styles/kendo.{0}.mobile.min.css", kendoThemeName), "_layouts"), string.Empty);
            }

            #endregion
        }

        /// <summary>
        /// Checks the page header for a control whose ID is the given file name, the ID form used
        /// by RegisterCssFile.
        /// </summary>
        private bool IsKendoSourceExists(string cssFileUrlID)
        {
            if (Page.Header.FindControl(cssFileUrlID) != null)
                return true;
            return false;
        }

        private void RegisterCssFile(string cssFileUrl, string media)
        {
            // Example: ".../resources/css/ccStyle.css" gives the ID "ccStyle.css". Files with the
            // same name in different folders share an ID, so only the first one is added.
            var cssFileUrlID = cssFileUrl.Substring(cssFileUrl.LastIndexOf('/') + 1);
            // The build suffix is added after the ID is taken, so the ID never contains the query
            // string.
            cssFileUrl += ProductBuild;
            HtmlLink cssLink = new HtmlLink
                                   {
                                       ID = cssFileUrlID
                                   };
            cssLink.Attributes.Add("type", "text/css");
            cssLink.Attributes.Add("rel", "stylesheet");
            // ResolveUrl turns the adjusted path into a URL the browser can request.
            cssLink.Href = cssLink.ResolveUrl(cssFileUrl);

            // An empty or null media value becomes "all".
            if (string.IsNullOrEmpty(media)) media = "all";
            cssLink.Attributes.Add("media", media);
            // The link object is always built, but it is added only when no control with its ID is
            // already in the header.
            if (Page.Header.FindControl(cssFileUrlID) == null)
            {
                Page.Header.Controls.Add(cssLink);
            }
        }

        /// <summary>
        /// Same as the two-argument overload. It also skips adding when the header already holds a
        /// control whose ID equals previousCssFileUrl.
        /// </summary>
        private void RegisterCssFile(string cssFileUrl, string previousCssFileUrl, string media)
        {
            var cssFileUrlID = cssFileUrl.Substring(cssFileUrl.LastIndexOf('/') + 1);
            cssFileUrl += ProductBuild;
            HtmlLink cssLink = new HtmlLink
                                   {
                                       ID = cssFileUrlID
                                   };
            cssLink.Attributes.Add("type", "text/css");
            cssLink.Attributes.Add("rel", "stylesheet");
            cssLink.Href = cssLink.ResolveUrl(cssFileUrl);

            if (string.IsNullOrEmpty(media)) media = "all";
            cssLink.Attributes.Add("media", media);

            Control previousCss = Page.Header.FindControl(cssFileUrlID);
            Control previousCssold = Page.Header.FindControl(previousCssFileUrl);
            // Both lookups must come back empty before the link is added.
            if (previousCss == null && previousCssold == null)
            {
                Page.Header.Controls.Add(cssLink);
            }
        }

        /// <summary>
        /// Writes a literal script tag whose src is the URL with the build suffix. The control ID
        /// is the file name, which is what the duplicate check uses.
        /// </summary>
        private void RegisterHeadScript(string scriptUrl)
        {
            var scriptUrlID = scriptUrl.Substring(scriptUrl.LastIndexOf('/') + 1);
            scriptUrl += ProductBuild;
            LiteralControl script = new LiteralControl(String.Format("<script src='{0}' type='text/javascript'></script>", scriptUrl)) { ID = scriptUrlID };
            if (Page.Header.FindControl(scriptUrlID) == null)
            {
                Page.Header.Controls.Add(script);
            }
        }

        /// <summary>
        /// Same as the single-URL overload. It also skips the tag when a control whose ID equals
        /// previousScriptUrl is in the header.
        /// </summary>
        private void RegisterHeadScript(string scriptUrl, string previousScriptUrl)
        {
            var scriptUrlID = scriptUrl.Substring(scriptUrl.LastIndexOf('/') + 1);
            scriptUrl += ProductBuild;
            LiteralControl script = new LiteralControl(String.Format("<script src='{0}' type='text/javascript'></script>", scriptUrl)) { ID = scriptUrlID };
            Control previousScript = Page.Header.FindControl(scriptUrlID);
            Control previousScriptold = Page.Header.FindControl(previousScriptUrl);
            if (previousScript == null && previousScriptold == null)
            {
                Page.Header.Controls.Add(script);
            }
        }

        /// <summary>
        /// When registerSOD is true, it emits a RegisterSod call under scriptKey instead of a
        /// script tag. When false, it falls back to a plain script tag.
        /// </summary>
        private void RegisterHeadScript(string scriptUrl, bool registerSOD, string scriptKey)
        {
            var scriptUrlID = scriptUrl.Substring(scriptUrl.LastIndexOf('/') + 1);
            if (registerSOD)
            {
                // The suffix is added only in this branch. The fallback call adds its own.
                scriptUrl += ProductBuild;
                LiteralControl script = new LiteralControl(String.Format("<script type='text/javascript'>RegisterSod('{0}','{1}');</script>", scriptKey, scriptUrl))
                                            {
                                                ID = scriptUrlID
                                            };
                if (Page.Header.FindControl(scriptUrlID) == null)
                {
                    Page.Header.Controls.Add(script);
                }
            }
            else
            {
                // The single-URL overload appends the build suffix itself, so it is not added
                // twice.
                RegisterHeadScript(scriptUrl);
            }
        }

        /// <summary>
        /// Emits global JavaScript variables for the SharePoint major version, the path literal
        /// from UpdatePath with empty arguments, and the escaped page URL.
        /// </summary>
        private void RegisterSPVersionScript()
        {
            // GetLeftPart(UriPartial.Path) drops the query string and fragment before the URL is
            // escaped.
            var pageUrl = Uri.EscapeDataString(SharePointUtils.GetPageURL(Page.Request.Url.GetLeftPart(UriPartial.Path)));
            LiteralControl spVersionScript = new LiteralControl(
                                                                    String.Format("<script type='text/javascript'>" +
                                                                                    "var Weltetia_SPVersion = {0}; " +
                                                                                    "var Weltetia_PathLiteral = '{1}'; " +
                                                                                    "var Weltetia_PageURL = '{2}';</script>",
                                                                                        SharePointUtils.GetSharePointVersion().Major,
                                                                                        SharePointUtils.UpdatePath("", ""),
                                                                                        pageUrl
                                                                                    )
                                                                )
                                                            {
                                                                // A fixed ID, so the globals are written once per
                                                                // page, taking the values of the first instance that
                                                                // registers them.
                                                                ID = "WeltetiaVersionScript"
                                                            };
            if (Page.Header.FindControl("WeltetiaVersionScript") == null)
            {
                Page.Header.Controls.Add(spVersionScript);
            }
        }

        /// <summary>
        /// Each SP.SOD.executeFunc call with an empty callback makes SharePoint load that library
        /// and the named type ahead of later use.
        /// </summary>
        private void RegisterSharePointJS()
        {
            StringBuilder spJSScriptText = new StringBuilder();
            spJSScriptText.AppendLine();
            spJSScriptText.AppendLine("SP.SOD.executeFunc('clienttemplates.js', 'SPClientRenderer.RenderReplace', function(){});");
            spJSScriptText.AppendLine("SP.SOD.executeFunc('clientforms.js', 'SPClientForms.ClientForm', function(){});");
            spJSScriptText.AppendLine("SP.SOD.executeFunc('clientpeoplepicker.js', 'SPClientPeoplePicker.TestLocalMatch', function(){});");
            spJSScriptText.AppendLine("SP.SOD.executeFunc('autofill.js', 'SPClientAutoFill.GetAutoFillMenuItemFromOption', function(){});");
            spJSScriptText.AppendLine("SP.SOD.executeFunc('sp.js', 'SP.ClientContext', function(){});");
            spJSScriptText.AppendLine("SP.SOD.executeFunc('sp.runtime.js', 'SP.ScriptUtility', function(){});");
            spJSScriptText.AppendLine("SP.SOD.executeFunc('sp.core.js', 'SP.EnumerableArray', function(){});");
            LiteralControl spJSScript = new LiteralControl(String.Format("<script type='text/javascript'>{0}</script>", spJSScriptText.ToString()))
                                            {
                                                ID = "WeltetiaSPJS"
                                            };
            // A fixed ID keeps this block to one copy per page.
            if (Page.Header.FindControl("WeltetiaSPJS") == null)
            {
                Page.Header.Controls.Add(spJSScript);
            }
        }

        /// <summary>
        /// Sets the label text for an expired licence or an expired trial, then hands visibility to
        /// SetActivationText(bool). Statuses not listed in the switch leave the label untouched.
        /// </summary>
        private void SetActivationText(WeltetiaServerStatus status)
        {
            switch (status)
            {
                case WeltetiaServerStatus.Licensed:
                case WeltetiaServerStatus.OnTrial:
                    SetActivationText(false);
                    break;
                case WeltetiaServerStatus.LicenseExpired:
                    // Expired-licence strings come from the common resource set. The trial-expired
                    // strings below come from this web part's own set.
                    labelActivation.Text = DashboardFiltersLocalizationHelper.Settings.GetLocalizedCommonString("LicenseNoLongerValid");
                    labelActivation.ToolTip = DashboardFiltersLocalizationHelper.Settings.GetLocalizedCommonString("LicenseNoLongerValidToolTip");
                    SetActivationText(false);
                    break;
                case WeltetiaServerStatus.TrialExpired:
                    labelActivation.Text = DashboardFiltersLocalizationHelper.Settings.GetLocalizedString("LicenseExpired");
                    labelActivation.ToolTip = DashboardFiltersLocalizationHelper.Settings.GetLocalizedString("LicenseExpiredToolTip");
                    SetActivationText(false);
                    break;
                case WeltetiaServerStatus.No_ServerID:
                case WeltetiaServerStatus.Surrendered:
                    // These two statuses also go through SetWaterMark, so the argument passed does
                    // not change the outcome.
                    SetActivationText(true);
                    break;
            }
        }

        /// <summary>
        /// The label's visibility follows SetWaterMark alone. If it wrote a notice, the label is
        /// shown with the activate class. Otherwise it is hidden with the deactivate class.
        /// </summary>
        private void SetActivationText(bool removeTrialMsg)
        {
            removeTrialMsg = !SetWaterMark();
            if (removeTrialMsg)
            {
                labelActivation.CssClass = WeltetiaDashboardFiltersWebPartConstant.cssClassLabelDeactivate;
                // Visible false keeps the label out of the rendered output. The height script
                // later receives this visibility.
                labelActivation.Visible = false;
            }
            else
            {
                labelActivation.Visible = true;
                labelActivation.CssClass = WeltetiaDashboardFiltersWebPartConstant.cssClassLabelActivate;
            }
        }
        /// <summary>
        /// Returns true when it wrote a notice into labelActivation, which keeps the label visible.
        /// A TrialExpired status takes priority over the Development server type, and when neither
        /// applies the label text is left as set earlier.
        /// </summary>
        private bool SetWaterMark()
        {
            // This reads the backing field rather than CurrentServerStatus, so it sees NotSet
            // unless CurrentServerStatus has already been read during this request.
            if (_serverStatus == WeltetiaServerStatus.TrialExpired)
            {
                // The trial message is HTML-decoded before it is put in the label, and its tooltip
                // is cleared.
                labelActivation.Text = HttpUtility.HtmlDecode(LicensingHelper.GetTrialMessage(WeltetiaProductType.WeltetiaFilter, -1, false, true));
                labelActivation.ToolTip = "";
                return true;
            }
            else if (_WeltetiaServerType == WeltetiaServerType.Development)
            {
                // A development server gets the upgrade notice from the common resources.
                labelActivation.Text = DashboardFiltersLocalizationHelper.Settings.GetLocalizedCommonString("LicenseRunningProDev_UpgradeToProWFE");
                labelActivation.ToolTip = "";
                return true;
            }
            // No notice was written, so the caller hides the label.
            return false;
        }

        /// <summary>
        /// Returns the client startup script in three parts. First, a document-ready call to
        /// weltetia_renderDashboardFilters with the settings built from the configuration. Second,
        /// a click handler on the edit-filter links that opens the wizard. Third, a height
        /// adjustment script.
        /// </summary>
        private string GenerateDashboardFiltersStartUpScript(DashboardFiltersConfiguration configuration)
        {
            // The same escaped page URL is passed to both the settings builder and the wizard
            // script.
            var pageUrl = Uri.EscapeDataString(SharePointUtils.GetPageURL(Page.Request.Url.GetLeftPart(UriPartial.Path)));

            StringBuilder dashboardFiltersScript = new StringBuilder();

            // The doubled braces in the format string produce literal braces in the JavaScript
            // function body. Only {0} is replaced, by the settings text.
            dashboardFiltersScript.AppendFormat("CCSP.jQuery(document).ready(function(){{weltetia_renderDashboardFilters({0});}});",
                                        DashboardFiltersBuilder.GetDashboardFiltersSettings(configuration, DashboardFiltersPanelID, NoteLabelID, false, Width.ToString(CultureInfo.InvariantCulture), pageUrl));
            dashboardFiltersScript.AppendLine();
            dashboardFiltersScript.AppendLine();
            // The handler targets a.CCSPEditFilterLink links under the
            // #dashboardFiltersPanelContainer ancestor of this instance's panel, so each instance
            // binds only its own links. The licence status passed to the wizard here is 0.
            dashboardFiltersScript.Append("CCSP.jQuery('#" + DashboardFiltersPanelID + "').parents('#dashboardFiltersPanelContainer').find('a.CCSPEditFilterLink').click(function(){" +
                                            DashboardFilterScripts.GetShowWizardScript(ID, DashboardFiltersPanelID, SharePointUtils.GetCurrentWebSiteUrl(), NoteLabelID, EvaluationText, 0, pageUrl, Width.ToString(CultureInfo.InvariantCulture), true, DashboardFiltersWPPropertyManager.IsPageCheckedOut()) + "});");
            // Reads labelActivation.Visible, so it depends on PreRenderWebPart having called
            // SetActivationText before this method. The inherited Height string is parsed into a
            // Unit.
            dashboardFiltersScript.Append(DashboardFilterScripts.GetHeightScript(Unit.Parse(Height), labelActivation.Visible, ActivationLabelID, DashboardFiltersPanelID, EditFilterContainerID));
            return dashboardFiltersScript.ToString();
        }
        #endregion
    }

    /// <summary>
    /// A filter operation with two extra settings: whether to filter already rendered data, and
    /// which connection field links the components.
    /// </summary>
    public class DashboardCrossComponentFilter : FilterOperation
    {
        public DashboardCrossComponentFilter()
        {
            // Sets the flag to false explicitly when the object is created.
            ApplyFilterOnRenderedData = false;
        }

        public bool ApplyFilterOnRenderedData { get; set; }

        public string ConnectionField { get; set; }
    }

    /// <summary>
    /// Groups the cross-component filters that apply to one web part, identified by WebPartID.
    /// </summary>
    public class WeltetiaFilterOnSource
    {
        public string WebPartID { get; set; }

        public List<DashboardCrossComponentFilter> Filters { get; set; }

        public WeltetiaFilterOnSource()
        {
            // The list starts empty, not null, so callers can add filters right away.
            Filters = new List<DashboardCrossComponentFilter>();
        }
    }

    /// <summary>
    /// Holds the connection field and rendered-data flag on their own, without the filter operation
    /// members.
    /// </summary>
    public class FilterProperties
    {
        public string ConnectionField { get; set; }

        public bool ApplyFilterOnRenderedData { get; set; }

        /// <summary>
        /// The parameterless constructor leaves both properties at their defaults, a null field
        /// name and false.
        /// </summary>
        public FilterProperties()
        {
        }

        public FilterProperties(string connectionField, bool applyFilterOnRenderedData)
        {
            // Copies both arguments as given, without checks.
            ConnectionField = connectionField;
            ApplyFilterOnRenderedData = applyFilterOnRenderedData;
        }
    }
}
