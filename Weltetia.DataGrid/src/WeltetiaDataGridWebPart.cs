/*
 * Hosts a SharePoint web part that renders a client-side grid. On the server it resolves licence
 * and configuration state, adds the jQuery, Ext and Kendo scripts and styles to the page header
 * once per page, and emits a startup script that calls weltetia_renderGrid with settings built
 * from the stored configuration and data source. Without a stored column configuration it shows a
 * note that opens the setup wizard instead. Filter values from single-value parameter providers
 * and multi-value filter providers are gathered into _webPartConnectionFilters during prerender;
 * for parameter providers the grid script is registered only when the last provider's callback
 * arrives. The part also acts as a table provider, serving data source rows with columns renamed
 * to their captions. Licence status is fetched lazily through CurrentServerStatus, which also
 * fills the server type that the watermark logic reads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Data;
using Weltetia.DataGrid.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Weltetia.Common.Utils;
using Weltetia.Data.Sources.Components;
using Newtonsoft.Json;
using Weltetia.Licensing;
using Weltetia.Licensing.Base;
using Weltetia.Licensing.Globals;
using Weltetia.Common;

using System.Web.UI.WebControls.WebParts;
using Dev.SharePoint.Base.WebParts;
using Weltetia.Common.Security;
using Microsoft.SharePoint.Administration;
using Weltetia.Charts.Logs;

namespace Weltetia.DataGrid
{
    /// <summary>
    /// Runs through the WebPartBase hooks below and also implements IWebPartTable, returning itself
    /// from GetConnectionInterface as the table provider.
    /// </summary>
    public class WeltetiaDataGridWebPart : WebPartBase, IWebPartTable
    {
        /// <summary>
        /// The user control must contain controls with the IDs dataGridPanel, labelActivation and
        /// EditGridContainer, because CreateControls casts them without null checks and sets
        /// EditGridContainer's visibility at once.
        /// </summary>
        private string PathToControl = SharePointUtils.UpdatePath("~/_CONTROLTEMPLATES/Weltetia/DataParts/DataGrid/WeltetiaDataGridWebPart.ascx", "_CONTROLTEMPLATES");

        /// <summary>
        /// Stays Development until CurrentServerStatus is first read and fills it; SetWaterMark
        /// tests this field directly, so the status must be read before any activation text is set,
        /// as PreRenderWebPart does.
        /// </summary>
        private Weltetia.Licensing.Base.WeltetiaServerType _WeltetiaServerType = Weltetia.Licensing.Base.WeltetiaServerType.Development;
        private string _evaluationText = string.Empty;

        /// <summary>
        /// Appended as a query string to every script and stylesheet URL this class registers, so a
        /// changed build value gives URLs that browser caches have not stored yet.
        /// </summary>
        private const string ProductBuild = "?build=4.0.2.1";
        /// <summary>
        /// NotSet marks the status as not yet fetched; CurrentServerStatus replaces it on first
        /// read.
        /// </summary>
        private WeltetiaServerStatus _serverStatus = WeltetiaServerStatus.NotSet;

        // controls
        protected System.Web.UI.UserControl ctrl;
        /// <summary>
        /// Filled by CreateControls; the ID properties below call EnsureChildControls so they can
        /// be read before that has run.
        /// </summary>
        protected System.Web.UI.WebControls.Panel dataGridPanel;
        /// <summary>
        /// Created in code rather than found in the user control, and only placed in the control
        /// tree by OnCreateWebPartMenu.
        /// </summary>
        protected Label lblNote;
        protected Label labelActivation;
        protected Panel editGridContainer;

        private DataGridConfiguration _dataGridConfig;
        /// <summary>
        /// Single-value filter providers accepted by SetConnectionInterface; PreRenderWebPart asks
        /// each for its data, and AppendWebPartConnectionFilter counts the replies against this
        /// list's size.
        /// </summary>
        private List<IWebPartParameters> _parameterProviders =
                            new List<IWebPartParameters>();
        /// <summary>
        /// Consumed filter values for this request, filled from multi-value providers and parameter
        /// callbacks; they go into the startup script and into the data request made by
        /// GetConnectionInterface.
        /// </summary>
        private List<ConsumedConnectionInformation> _webPartConnectionFilters = new List<ConsumedConnectionInformation>();
        private List<IFilterValues> _multiConnectionFilterProviders = new List<IFilterValues>();

        /// <summary>
        /// Number of parameter callbacks received in this request; reset in PreRenderWebPart, and
        /// the startup script is registered when it equals the number of parameter providers.
        /// </summary>
        private int webPartConnectionCounter = 0;

        #region  ------>  WebPart Properties <------
        /// <summary>
        /// Stored in shared personalization and kept out of the tool pane editor.
        /// </summary>
        [
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(false)
        ]
        public string WP_DataSourceConfiguration { get; set; }

        [
        Personalizable(PersonalizationScope.Shared),
        WebBrowsable(false)
        ]
        public string WP_GridConfiguration { get; set; }
        #endregion

        #region Public Properties

        public Weltetia.DataGrid.DataGridConfiguration DataGridConfig
        {
            get
            {
                // Loads the configuration by web part ID on first read; a null result is not
                // cached, so each later read asks storage again until one is found.
                if (_dataGridConfig == null)
                {
                    _dataGridConfig = new DataGridConfigurationStorage().Get(ID);
                }
                return _dataGridConfig;
            }
        }

        /// <summary>
        /// Unit suffix of Height, e.g. "px" for "500px"; set in PreRenderWebPart or
        /// OnCreateWebPartMenu.
        /// </summary>
        public string ParseType { get; set; }
        /// <summary>
        /// Numeric part of Height, e.g. 500 for "500px"; zero means not yet parsed, which triggers
        /// the regex split in PreRenderWebPart.
        /// </summary>
        public int WebPartHeight { get; set; }
        /// <summary>
        /// Client IDs used by the generated scripts; each read forces the child controls to exist
        /// first.
        /// </summary>
        public string DataGridPanelID
        {
            get
            {
                EnsureChildControls();
                return dataGridPanel.ClientID;
            }
        }
        public string NoteLabelID
        {
            get
            {
                EnsureChildControls();
                return lblNote.ClientID;
            }
        }
        public string ActivationLabelID
        {
            get
            {
                EnsureChildControls();
                return labelActivation.ClientID;
            }
        }
        public string EditGridContainerID
        {
            get
            {
                EnsureChildControls();
                return editGridContainer.ClientID;
            }
        }

        public Weltetia.Licensing.Globals.WeltetiaServerStatus CurrentServerStatus
        {
            get
            {
                // Fetches both server type and status for the local server, keyed by its
                // SharePoint server Id, on the first read; if the check itself returns NotSet, the
                // lookup repeats on each read.
                if (_serverStatus == Weltetia.Licensing.Globals.WeltetiaServerStatus.NotSet)
                {
                    _WeltetiaServerType = LicensingHelper.CheckServerType(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaDataGrid);
                    _serverStatus = LicensingHelper.CheckServerStatus(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaDataGrid);
                }
                return _serverStatus;
            }
        }

        public string EvaluationText
        {
            get
            {
                // An empty result is not kept, so the title is fetched again on the next read.
                if (string.IsNullOrEmpty(_evaluationText))
                {
                    _evaluationText = LicensingHelper.GetWizardEvaluationTitle(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaDataGrid);
                }
                return _evaluationText;
            }
        }

        private List<IFilterValues> MultiConnectionFilterProviders
        {
            get
            {
                return _multiConnectionFilterProviders;
            }
        }

        #endregion

        #region  ------>  WebPart Code <------

        /// <summary>
        /// Registers scripts and styles before building the controls, then loads the user control
        /// and locates its panels and activation label by ID; the edit container starts hidden.
        /// </summary>
        protected override void CreateControls()
        {

            // The configured Kendo theme is used, or "metro" when there is no configuration or its
            // theme is blank.
            RegisterScriptsAndCss(DataGridConfig == null || string.IsNullOrEmpty(DataGridConfig.SelectedTheme) ? "metro" : DataGridConfig.SelectedTheme);
            this.CssClass = WeltetiaDataGridWebPartConstant.cssWebPartClass;
            ctrl = (UserControl)Page.LoadControl(PathToControl);
            Controls.Add(ctrl);

            dataGridPanel = (Panel)ctrl.FindControl("dataGridPanel");

            // lblNote is built here but added to Controls at index 0 by OnCreateWebPartMenu, so it
            // renders before the user control.
            lblNote = new Label();
            lblNote.ID = "lblNote";
            lblNote.CssClass = WeltetiaDataGridWebPartConstant.cssClasslblNote;
            labelActivation = (Label)ctrl.FindControl("labelActivation");
            editGridContainer = (Panel)ctrl.FindControl("EditGridContainer");
            editGridContainer.Visible = false;
        }

        /// <summary>
        /// Sets height defaults and licence text, pulls consumed table data, then either shows the
        /// setup note or queues the grid startup script, with the filter-collection flow deciding
        /// when that script is registered.
        /// </summary>
        protected override void PreRenderWebPart()
        {

            // A blank Height defaults to 500 pixels: Unit.Pixel(500) converts to "500px", and the
            // numeric and unit parts are set alongside, so the parse below is skipped.
            if (String.IsNullOrEmpty(Height))
            {
                Height = System.Convert.ToString(Unit.Pixel(500));
                WebPartHeight = 500;
                ParseType = "px";
            }

            // Splits a personalized Height with the two regexes: "300px" loses its non-digits to
            // give "300" and loses digits and hyphens to give "px". Convert.ToInt32 throws if no
            // digits remain.
            if (WebPartHeight == 0)
            {
                string WPHeight = System.Text.RegularExpressions.Regex.Replace(Height, WeltetiaDataGridWebPartConstant.regExGetHeight, "");
                WebPartHeight = System.Convert.ToInt32(WPHeight);
                ParseType = System.Text.RegularExpressions.Regex.Replace(Height, WeltetiaDataGridWebPartConstant.regExGetParse, string.Empty);

            }

            // Cleared so a note is only shown when the unconfigured branch below sets one.
            lblNote.Text = String.Empty;
            // Reading CurrentServerStatus here fills both licence fields before SetWaterMark reads
            // them. Both branches end in SetActivationText(bool): a non-trial status goes through
            // the Licensed case, a trial status directly.
            if (CurrentServerStatus != WeltetiaServerStatus.OnTrial)
            {
                SetActivationText(WeltetiaServerStatus.Licensed);
            }
            else
            {
                SetActivationText(false);
            }

            //Shared Connections
            if (_tableProvider != null)
            {
                // Pulls rows from the connected table provider; GetConsumedTableData stores them
                // under this part's ID. Without a provider the helper's TableData is set to null.
                _tableProvider.GetTableData(GetConsumedTableData);
            }
            else
            {
                TableConsumerHelper.TableData = null;
            }

            // first ok, need to set the data grid configurtion first and data storage
            if (DataGridConfig == null || DataGridConfig.ColumnConfigurations == null)
            {
                // No configuration or no column set yet: show the note, let the panel size itself,
                // and offer the wizard only to users who pass SecurityManager.HasPermissions.
                lblNote.Style.Add(HtmlTextWriterStyle.Display, "block");
                dataGridPanel.Height = Unit.Empty;
                dataGridPanel.Width = Unit.Empty;
                if (SecurityManager.HasPermissions())
                {
                    var status = CurrentServerStatus;
                    // Status is read once into a local and passed with the server type to compute
                    // the trial state handed to the wizard script.
                    var trialState = LicensingHelper.GetServerLicenseStatus(_WeltetiaServerType, status);

                    #region trial expired

                    // An expired licence makes the note's link open the expired-trial window
                    // instead of the wizard.
                    if (LicensingHelper.isLicenseExpired(status))
                    {
                        lblNote.Text = string.Format(DataGridLocalizationHelper.Settings.GetLocalizedString("WP_DataGrid_DefaultText"), DataGridScripts.GetShowTrialExpiredWindow("WP_Menu_DataGrid_Edit", 1));

                    }
                    else
                    {
                        // Double quotes in the checked-out text are replaced with \&quot; before
                        // the script goes into the note text; the menu item in OnCreateWebPartMenu
                        // passes the same text unchanged.
                        lblNote.Text = string.Format(DataGridLocalizationHelper.Settings.GetLocalizedString("WP_DataGrid_DefaultText"), DataGridScripts.GetShowWizardScript(ID, DataGridPanelID, SharePointUtils.GetCurrentWebSiteUrl(), NoteLabelID, EvaluationText, trialState, DataGridWPPropertyManager.IsPageCheckedOut().Replace("\"", "\\&quot;")));
                    }
                    #endregion
                }
                else
                {
                    // Appends to the existing class, giving "weltetiaGridWebPartMsgLock", so the
                    // no-permission message gets its own class.
                    lblNote.CssClass += "Lock";
                    lblNote.Text = DataGridLocalizationHelper.Settings.GetLocalizedString("WP_DataGrid_InsufficientPermissionText");
                }

                // Only the height script is registered in this branch; no grid startup script is
                // emitted without a configuration.
                Page.ClientScript.RegisterStartupScript(GetType(), string.Format("{0}_dataGridHeightScript", this.ID), DataGridScripts.GetHeightScript(Unit.Parse(Height), labelActivation.Visible, ActivationLabelID, DataGridPanelID, EditGridContainerID), true);
            }
            else // configuration has been set
            {
                lblNote.Style.Add(HtmlTextWriterStyle.Display, "none");
                dataGridPanel.Width = Unit.Parse(Width);
                // Stays true only when parameter providers exist and every one has an empty
                // schema; then the script is also registered at the end without filters. All
                // registrations share type and key {ID}_dataGridStartUpScript, and the page keeps
                // only the first one registered.
                bool blnOnLoadLoading = true;

                if ((_parameterProviders != null && _parameterProviders.Count > 0) || (MultiConnectionFilterProviders != null && MultiConnectionFilterProviders.Count > 0))
                {
                    // Reset so the callback count for this request starts at zero.
                    webPartConnectionCounter = 0;
                    if (MultiConnectionFilterProviders != null)
                    {
                        // Multi-value providers with null ParameterValues add nothing; the others
                        // add a MultiValued entry keyed by the parameter name, with no provider
                        // field and no single value.
                        foreach (IFilterValues filterVal in MultiConnectionFilterProviders)
                        {
                            if (filterVal.ParameterValues != null)
                                _webPartConnectionFilters.Add(new ConsumedConnectionInformation(null, filterVal.ParameterName, null, ConsumedConnectionInformation.ConnectionType.MultiValued, filterVal.ParameterValues));
                        }
                    }
                    if (_parameterProviders != null && _parameterProviders.Count > 0)
                    {
                        foreach (IWebPartParameters provider in _parameterProviders)
                        {
                            // Any provider with a schema cancels the fallback registration below,
                            // leaving it to the callback that completes the count.
                            if (provider.Schema.Count > 0)
                                blnOnLoadLoading = false;
                            // Each provider answers through AppendWebPartConnectionFilter; the
                            // answer that completes the count registers the startup script with
                            // the collected filters.
                            provider.GetParametersData(new ParametersCallback(AppendWebPartConnectionFilter));

                        }
                    }
                    else
                    {
                        // Only multi-value providers are connected: their values are already
                        // collected, so the script is registered now with them.
                        blnOnLoadLoading = false;
                        Page.ClientScript.RegisterStartupScript(GetType(), string.Format("{0}_dataGridStartUpScript", ID), GenerateDataGridStartUpScript(DataGridConfig, _webPartConnectionFilters), true);
                    }
                }
                else
                {
                    // No connections at all: the grid script is registered without filters.
                    blnOnLoadLoading = false;
                    Page.ClientScript.RegisterStartupScript(GetType(), string.Format("{0}_dataGridStartUpScript", ID), GenerateDataGridStartUpScript(DataGridConfig, null), true);
                }

                if (blnOnLoadLoading)
                {
                    Page.ClientScript.RegisterStartupScript(GetType(), string.Format("{0}_dataGridStartUpScript", ID), GenerateDataGridStartUpScript(DataGridConfig, null), true);
                }
            }
        }

        /// <summary>
        /// Places the note first among the controls, hidden by default, and for permitted users
        /// adds a menu entry that opens the wizard or the expired-trial window. Height gets the
        /// same 500px default as in PreRenderWebPart.
        /// </summary>
        protected override void OnCreateWebPartMenu()
        {
            Controls.AddAt(0, lblNote);
            lblNote.Style.Add(HtmlTextWriterStyle.Display, "none");

            if (SecurityManager.HasPermissions())
            {
                if (String.IsNullOrEmpty(Height))
                {
                    Height = System.Convert.ToString(Unit.Pixel(500));
                    WebPartHeight = 500;
                    ParseType = "px";
                }

                string showWizardScript;
                var status = CurrentServerStatus;

                if (LicensingHelper.isLicenseExpired(CurrentServerStatus))
                {
                    showWizardScript = DataGridScripts.GetShowTrialExpiredWindow("WP_Menu_DataGrid_Edit", 1);
                }
                else
                {
                    showWizardScript = DataGridScripts.GetShowWizardScript(ID, DataGridPanelID, SharePointUtils.GetCurrentWebSiteUrl(), NoteLabelID, EvaluationText, LicensingHelper.GetServerLicenseStatus(_WeltetiaServerType, status), DataGridWPPropertyManager.IsPageCheckedOut());
                }
                Microsoft.SharePoint.WebPartPages.MenuItem itemEdit = new Microsoft.SharePoint.WebPartPages.MenuItem(DataGridLocalizationHelper.Settings.GetLocalizedString("WP_Menu_DataGrid_Edit"), showWizardScript);
                itemEdit.MenuID = "WP_Menu_DataGrid_Edit";
                // The edit entry goes to the top of the menu.
                WebPartMenu.MenuItems.Insert(0, itemEdit);

                itemEdit = null;
                // Minimize, Restore, Delete and Close are each removed and appended in that order,
                // so when present they end up last, after any other items; a missing item is
                // skipped.
                itemEdit = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Minimize");
                if (itemEdit != null)
                {
                    WebPartMenu.MenuItems.Remove(itemEdit);
                    WebPartMenu.MenuItems.Add(itemEdit);
                }

                itemEdit = null;
                itemEdit = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Restore");
                if (itemEdit != null)
                {
                    WebPartMenu.MenuItems.Remove(itemEdit);
                    WebPartMenu.MenuItems.Add(itemEdit);
                }

                itemEdit = null;
                itemEdit = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Delete");
                if (itemEdit != null)
                {
                    WebPartMenu.MenuItems.Remove(itemEdit);
                    WebPartMenu.MenuItems.Add(itemEdit);
                }

                itemEdit = null;
                itemEdit = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Close");
                if (itemEdit != null)
                {
                    WebPartMenu.MenuItems.Remove(itemEdit);
                    WebPartMenu.MenuItems.Add(itemEdit);
                }
            }
        }

        /// <summary>
        /// Keeps the base handling and also logs the exception with its type name and this part's
        /// ID.
        /// </summary>
        protected override void HandleException(Exception ex)
        {
            base.HandleException(ex);
            LogManager.LogException(ex, ex.GetType().ToString(), ID, "HandleException");
        }

        #endregion

        #region private Methods


        /// <summary>
        /// Adds every script and stylesheet the grid needs to the page header. Each helper keys its
        /// header control on the file name, so several grid parts on one page add each file only
        /// once; existing Kendo theme links are removed first so the requested theme can be added.
        /// </summary>
        private void RegisterScriptsAndCss(string kendoThemeName)
        {
            // Added first, so the global variables it defines precede the scripts appended after
            // it.
            RegisterSPVersionScript();

            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/js/fc/jquery.min.js", "_layouts"));
            // The second path is only checked as an existing header control ID; when either
            // control is present nothing is added.
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/adapter/ext/ext-base.js", "_layouts"), SharePointUtils.UpdatePath("/_layouts/FusionCharts/ext/adapter/ext/ext-base.js", "_layouts"));
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/ext-all.js", "_layouts"), SharePointUtils.UpdatePath("/_layouts/FusionCharts/ext/ext-all.js", "_layouts"));
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/kendo/js/jszip.min.js", "_layouts"));
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/kendo/js/kendo.all.min.js", "_layouts"));
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/kendo/js/cultures/kendo.culture.en-EU.min.js", "_layouts"));
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/DataGrid/js/weltetiaDatagrid.js", "_layouts"));
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/DataGrid/js/gridRenderer.js", "_layouts"));

            // Language id of the current web, or 1033 when there is none; only the branch for
            // version 14 and below uses it.
            uint lcid = SPContext.Current.Web != null ? SPContext.Current.Web.Language : 1033U;

            // Major versions above 14 load core.js from the plain layouts path and register
            // AssetPickers.js for on-demand loading under key CC_SPAssetPickers; otherwise both
            // come from a language folder, e.g. lcid 1033 gives "/_layouts/1033/core.js".
            if (SharePointUtils.GetSharePointVersion().Major > 14)
            {
                RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/core.js", "_layouts"));
                RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/AssetPickers.js", "_layouts"), true, "CC_SPAssetPickers");
            }
            else
            {
                RegisterHeadScript(string.Format("/_layouts/{0}/core.js", lcid));
                RegisterHeadScript(string.Format("/_layouts/{0}/AssetPickers.js", lcid));
            }

            // Skipped when a header control with either ID already exists.
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/resources/css/ext-all.css", "_layouts"), SharePointUtils.UpdatePath("/_layouts/FusionCharts/ext/resources/css/ext-all.css", "_layouts"), string.Empty);
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Resources/css/ccSpinner.css", "_layouts"), string.Empty);
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Resources/css/ccStyle.css", "_layouts"), string.Empty);
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Resources/css/fileuploadfield.css", "_layouts"), string.Empty);
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/DataGrid/resources/datagrid-css.css", "_layouts"), string.Empty);
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/kendo/styles/kendo.common.min.css", "_layouts"), string.Empty);

            // Removal must come before the two theme registrations below, since those are skipped
            // when a link with the same file-name ID is already in the header.
            RemoveExistingKendoThemeFile();
            RegisterCssFile(SharePointUtils.UpdatePath(string.Format("/_layouts/Weltetia/kendo/styles/kendo.{0}.min.css", kendoThemeName), "_layouts"), string.Empty);
            RegisterCssFile(SharePointUtils.UpdatePath(string.Format("/_layouts/Weltetia/kendo/styles/kendo.{0}.mobile.min.css", kendoThemeName), "_layouts"), string.Empty);
        }

        /// <summary>
        /// Looks up header controls whose IDs are the theme and mobile theme file names that
        /// RegisterCssFile assigns, e.g. "kendo.metro.min.css", and removes them. Scanning stops
        /// after the first theme whose mobile stylesheet is found.
        /// </summary>
        private void RemoveExistingKendoThemeFile()
        {
            string[] kendoThemes = new string[] { "office365", "blueopal", "metro", "material", "moonlight", "silver", "nova" };

            for (int i = 0; i < kendoThemes.Length; i++)
            {
                string theme = string.Format("kendo.{0}.min.css", kendoThemes[i]);
                string mobileTheme = string.Format("kendo.{0}.mobile.min.css", kendoThemes[i]);

                var control = Page.Header.FindControl(theme);
                if (control != null)
                    Page.Header.Controls.Remove(control);

                var mobileControl = Page.Header.FindControl(mobileTheme);
                if (mobileControl != null)
                {
                    Page.Header.Controls.Remove(mobileControl);
                    break;
                }
            }
        }

        private void RegisterCssFile(string cssFileUrl, string media)
        {
            // The file name becomes the control ID, e.g. ".../css/ccStyle.css" gives
            // "ccStyle.css"; two files with the same name in different folders therefore share one
            // ID, and only the first is added.
            string controlId = cssFileUrl.Substring(cssFileUrl.LastIndexOf('/') + 1);
            cssFileUrl = cssFileUrl + ProductBuild;
            HtmlLink cssLink = new HtmlLink() { ID = controlId };
            cssLink.Attributes.Add("type", "text/css");
            cssLink.Attributes.Add("rel", "stylesheet");
            cssLink.Href = cssLink.ResolveUrl(cssFileUrl);
            // An empty media value becomes "all".
            if (String.IsNullOrEmpty(media))
            {
                media = "all";
            }
            cssLink.Attributes.Add("media", media);
            if (Page.Header.FindControl(controlId) == null)
            {
                Page.Header.Controls.Add(cssLink);
            }
        }

        /// <summary>
        /// Works like the two-argument overload, but also skips adding when a header control has an
        /// ID equal to previousCssFileUrl exactly as passed, not reduced to its file name.
        /// </summary>
        private void RegisterCssFile(string cssFileUrl, string previousCssFileUrl, string media)
        {
            string controlId = cssFileUrl.Substring(cssFileUrl.LastIndexOf('/') + 1);
            cssFileUrl = cssFileUrl + ProductBuild;
            HtmlLink cssLink = new HtmlLink() { ID = controlId };
            cssLink.Attributes.Add("type", "text/css");
            cssLink.Attributes.Add("rel", "stylesheet");
            cssLink.Href = cssLink.ResolveUrl(cssFileUrl);
            if (String.IsNullOrEmpty(media))
            {
                media = "all";
            }
            cssLink.Attributes.Add("media", media);
            var control = Page.Header.FindControl(controlId);
            var previousControl = Page.Header.FindControl(previousCssFileUrl);

            if (control == null && previousControl == null)
            {
                Page.Header.Controls.Add(cssLink);
            }
        }

        /// <summary>
        /// Emits a plain script tag as a LiteralControl whose ID is the file name, so repeated
        /// calls for the same file add it once.
        /// </summary>
        private void RegisterHeadScript(string scriptUrl)
        {
            string controlId = scriptUrl.Substring(scriptUrl.LastIndexOf('/') + 1);
            scriptUrl = scriptUrl + ProductBuild;
            LiteralControl script = new LiteralControl(String.Format("<script src='{0}' type='text/javascript'></script>", scriptUrl)) { ID = controlId };
            if (Page.Header.FindControl(controlId) == null)
            {
                Page.Header.Controls.Add(script);
            }
        }

        /// <summary>
        /// Adds the script only when neither its file-name ID nor a control with ID
        /// previousScriptUrl, taken verbatim, is already in the header.
        /// </summary>
        private void RegisterHeadScript(string scriptUrl, string previousScriptUrl)
        {
            string controlId = scriptUrl.Substring(scriptUrl.LastIndexOf('/') + 1);
            scriptUrl = scriptUrl + ProductBuild;
            LiteralControl script = new LiteralControl(String.Format("<script src='{0}' type='text/javascript'></script>", scriptUrl)) { ID = controlId };
            var control = Page.Header.FindControl(controlId);
            var oldControl = Page.Header.FindControl(previousScriptUrl);

            if (control == null && oldControl == null)
            {
                Page.Header.Controls.Add(script);
            }
        }

        /// <summary>
        /// With registerSOD true, writes a RegisterSod call that registers the URL under scriptKey
        /// with SharePoint's on-demand loader instead of loading it now; with false it falls back
        /// to a plain script tag. In both cases the control ID is the file name.
        /// </summary>
        private void RegisterHeadScript(string scriptUrl, bool registerSOD, string scriptKey)
        {
            string controlId = scriptUrl.Substring(scriptUrl.LastIndexOf('/') + 1);
            if (registerSOD)
            {
                scriptUrl = scriptUrl + ProductBuild;
                LiteralControl script = new LiteralControl(String.Format("<script type='text/javascript'>RegisterSod('{0}','{1}');</script>", scriptKey, scriptUrl)) { ID = controlId };
                if (Page.Header.FindControl(controlId) == null)
                {
                    Page.Header.Controls.Add(script);
                }
            }
            else
            {
                RegisterHeadScript(scriptUrl);
            }
        }

        /// <summary>
        /// Defines page-wide variables for the SharePoint major version, the result of UpdatePath
        /// on empty strings, and the escaped page URL. The fixed ID means only the first grid part
        /// on a page adds them.
        /// </summary>
        private void RegisterSPVersionScript()
        {
            // GetLeftPart(UriPartial.Path) drops query string and fragment before GetPageURL and
            // URI escaping.
            string pageUrl = Uri.EscapeDataString(SharePointUtils.GetPageURL(Page.Request.Url.GetLeftPart(UriPartial.Path)));
            LiteralControl script = new LiteralControl(String.Format("<script type='text/javascript'>var Weltetia_SPVersion = {0}; var Weltetia_PathLiteral = '{1}'; var Weltetia_PageURL = '{2}';</script>", SharePointUtils.GetSharePointVersion().Major, SharePointUtils.UpdatePath("", ""), pageUrl)) { ID = "WeltetiaVersionScript" };

            if (Page.Header.FindControl("WeltetiaVersionScript") == null)
            {
                Page.Header.Controls.Add(script);
            }
        }

        /// <summary>
        /// Set ActivationText Trial or 'lab rats welcome!'
        /// </summary>
        /// <param name="removeTrialMsg">remove trial message, if pro has been licensed or evaluating</param>
        private void SetActivationText(bool removeTrialMsg)
        {
            // Visibility comes from SetWaterMark: if it wrote a watermark the label is shown with
            // the activate class, otherwise it is hidden with the deactivate class.
            removeTrialMsg = !SetWaterMark();

            if (removeTrialMsg)
            {
                labelActivation.CssClass = WeltetiaDataGridWebPartConstant.cssClassLabelDeactivate;
                labelActivation.Visible = false;
            }
            else
            {
                labelActivation.Visible = true;
                labelActivation.CssClass = WeltetiaDataGridWebPartConstant.cssClassLabelActivate;
            }
        }

        /// <summary>
        /// Sets the activation label text
        /// </summary>
        /// <returns>
        /// True, if a corresponding license watermark string is set for the activation state.<br/>
        /// False, if there is no watermark rule for the current activation state.
        /// </returns>
        private bool SetWaterMark()
        {
            // Reads the cached fields, not CurrentServerStatus, so it depends on that property
            // having been read earlier in the request. An expired trial takes precedence over a
            // Development server type.
            if (_serverStatus == WeltetiaServerStatus.TrialExpired)
            {
                // The trial message is HTML-decoded before it is assigned to the label.
                labelActivation.Text = HttpUtility.HtmlDecode(LicensingHelper.GetTrialMessage(WeltetiaProductType.WeltetiaDataGrid, -1, false, true));
                labelActivation.ToolTip = "";
                return true;
            }

            if (_WeltetiaServerType == WeltetiaServerType.Development)
            {
                labelActivation.Text = DataGridLocalizationHelper.Settings.GetLocalizedCommonString("LicenseRunningProDev_UpgradeToProWFE");
                labelActivation.ToolTip = "";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps a status to label text and visibility. Surrendered and expired set their own text
        /// and tooltip first, but SetActivationText(bool) then runs SetWaterMark, which may
        /// overwrite the text; statuses not listed change nothing.
        /// </summary>
        private void SetActivationText(WeltetiaServerStatus status)
        {
            switch (status)
            {
                case WeltetiaServerStatus.OnTrial:
                case WeltetiaServerStatus.OnExtendedTrial:
                    SetActivationText(false);
                    break;

                case WeltetiaServerStatus.Surrendered:
                    labelActivation.Text = DataGridLocalizationHelper.Settings.GetLocalizedCommonString("LicenseNoLongerValid");
                    labelActivation.ToolTip = DataGridLocalizationHelper.Settings.GetLocalizedCommonString("LicenseNoLongerValidToolTip");
                    SetActivationText(false);
                    break;

                case WeltetiaServerStatus.TrialExpired:
                    labelActivation.Text = DataGridLocalizationHelper.Settings.GetLocalizedString("LicenseExpired");
                    labelActivation.ToolTip = DataGridLocalizationHelper.Settings.GetLocalizedString("LicenseExpiredToolTip");
                    SetActivationText(false);
                    break;

                case WeltetiaServerStatus.No_ServerID:
                case WeltetiaServerStatus.Licensed:
                case WeltetiaServerStatus.ServerCallFailed:
                case WeltetiaServerStatus.UnLicensed:
                    SetActivationText(true);
                    break;
            }
        }

        /// <summary>
        /// Builds the client startup script: the height script, a global {ID}_ConnectionConsumer
        /// string holding the consumed filters as JSON, a document-ready call that renders the grid
        /// with settings pointing at WebService.aspx, and a click handler that opens the wizard
        /// from the edit link.
        /// </summary>
        private string GenerateDataGridStartUpScript(DataGridConfiguration configuration, List<ConsumedConnectionInformation> consumedConnections)
        {
            string pageUrl = Uri.EscapeDataString(SharePointUtils.GetPageURL(Page.Request.Url.GetLeftPart(UriPartial.Path)));

            StringBuilder sb = new StringBuilder();

            sb.Append(DataGridScripts.GetHeightScript(Unit.Parse(Height), labelActivation.Visible, ActivationLabelID, DataGridPanelID, EditGridContainerID));

            string connectionConsumedParams = string.Empty;
            // Values are URI-escaped in place, so the caller's list entries are changed; e.g.
            // consumer field "Order Date" becomes "Order%20Date". Multi-valued entries get a new
            // read-only list of escaped values; single values that are null or empty become an
            // empty string.
            if (consumedConnections != null && consumedConnections.Count > 0)
            {
                foreach (ConsumedConnectionInformation connectionInfo in consumedConnections)
                {
                    connectionInfo.ConsumerField = Uri.EscapeDataString(connectionInfo.ConsumerField);
                    if (connectionInfo.ConsumerConnectionType == ConsumedConnectionInformation.ConnectionType.MultiValued)
                    {
                        List<string> tmpList = new List<string>();
                        foreach (string mVal in connectionInfo.ConsumedMultiValue)
                        {
                            tmpList.Add(Uri.EscapeDataString(mVal));
                        }
                        connectionInfo.ConsumedMultiValue = new ReadOnlyCollection<string>(tmpList);
                    }
                    else
                        connectionInfo.Value = (connectionInfo.Value != null && !String.IsNullOrEmpty(connectionInfo.Value.ToString())) ? Uri.EscapeDataString(connectionInfo.Value.ToString()) : String.Empty;
                }
                // Double quotes are backslash-escaped so the JSON fits inside the double-quoted
                // JavaScript string below; the same text also goes, unchanged, into the
                // ConsumedConnection query parameter.
                connectionConsumedParams = JsonConvert.SerializeObject(consumedConnections).Replace("\"", "\\\"");
            }
            // With no filters this writes an empty string.
            sb.AppendFormat("var {0}_ConnectionConsumer = \"{1}\";", this.ID, connectionConsumedParams);
            sb.AppendLine();

            // Data source and grid settings are built on the server now; the doubled braces in the
            // format string give literal braces around the render call.
            sb.AppendFormat("CCSP.jQuery(document).ready(function(){{weltetia_renderGrid({0});}});",
                    DataGridBuilder.GetGridSettingJSON(DataSourceManager.GetDataSource(ID),
                                                                         configuration,
                                                                         string.Format("{1}/_layouts/Weltetia/DataParts/DataGrid/WebService.aspx?WebPartId={0}&Method=GetDataGridJSON&HostURL={2}&ConsumedConnection={3}",
                                                                         this.ID, SharePointUtils.GetCurrentWebSiteUrl(), pageUrl, connectionConsumedParams),
                                                                         DataGridPanelID,
                                                                         NoteLabelID,
                                                                         false,
                                                                         Width));
            sb.AppendLine();

            sb.AppendLine();
            // The handler is found by walking from the panel to its #dataGridPanelContainer
            // ancestor; trial state 0 is passed here rather than the computed state used
            // elsewhere.
            sb.Append(
                "CCSP.jQuery('#" + DataGridPanelID + "').parents('#dataGridPanelContainer').find('a.CCSPEditGridLink').click(function(){" + DataGridScripts.GetShowWizardScript(ID, DataGridPanelID, SharePointUtils.GetCurrentWebSiteUrl(), NoteLabelID, EvaluationText, 0, DataGridWPPropertyManager.IsPageCheckedOut())
                + "});");

            return sb.ToString();
        }

        /// <summary>
        /// Table-provider callback; stores the rows with the provider's schema under this part's
        /// ID, and throws if the object is not an ICollection.
        /// </summary>
        private void GetConsumedTableData(object tableData)
        {
            TableConsumerHelper.ProcessAndStoreTableData((ICollection)tableData, _tableProvider.Schema, ID);
        }

        /// <summary>
        /// Callback for each parameter provider. It keeps the received dictionary in _filterFields,
        /// picks the first provider in _parameterProviders, in list order, whose first consumer
        /// field name is a key, and appends one single-valued filter built from that provider's
        /// first provider and consumer field names. Providers are matched by simple type name, so
        /// only the three transformer types below are handled.
        /// </summary>
        private void AppendWebPartConnectionFilter(object data)
        {
            bool blnLastProvider = false;
            IWebPartParameters lastProvider = null;
            _filterFields = (IDictionary)data;
            ConsumedConnectionInformation connectionInfo = null;
            if (_parameterProviders != null && _parameterProviders.Count > 0)
            {
                if (_filterFields != null && _filterFields.Keys.Count > 0)
                {
                    foreach (IWebPartParameters provider in _parameterProviders)
                    {
                        switch (provider.GetType().Name)
                        {
                            case "SPRowToParametersTransformer":
                                SPRowToParametersTransformer sprParamProvider = (SPRowToParametersTransformer)provider;
                                // Only index 0 of the field name arrays is read, so each
                                // transformer contributes a single mapping.
                                if (_filterFields.Contains(sprParamProvider.ConsumerFieldNames[0]))
                                {
                                    lastProvider = provider;
                                    blnLastProvider = true;
                                }
                                break;
                            case "RowToParametersTransformer":
                                RowToParametersTransformer rowParamProvider = (RowToParametersTransformer)provider;
                                if (_filterFields.Contains(rowParamProvider.ConsumerFieldNames[0]))
                                {
                                    lastProvider = provider;
                                    blnLastProvider = true;
                                }
                                break;
                            case "TransformableFilterValuesToParametersTransformer":
                                TransformableFilterValuesToParametersTransformer filterTransformerProvider = (TransformableFilterValuesToParametersTransformer)provider;

                                if (_filterFields.Contains(GetConsumerFieldName(filterTransformerProvider)))
                                {
                                    lastProvider = provider;
                                    blnLastProvider = true;
                                }
                                break;
                        }

                        if (blnLastProvider) break;
                    }
                    if (lastProvider != null)
                    {
                        switch (lastProvider.GetType().Name)
                        {
                            case "SPRowToParametersTransformer":
                                SPRowToParametersTransformer sprParamProvider = (SPRowToParametersTransformer)lastProvider;
                                // A key present with a null value still adds a filter, with a null
                                // value.
                                if (_filterFields[sprParamProvider.ConsumerFieldNames[0]] != null)
                                    connectionInfo = new ConsumedConnectionInformation(sprParamProvider.ProviderFieldNames[0], sprParamProvider.ConsumerFieldNames[0], _filterFields[sprParamProvider.ConsumerFieldNames[0]].ToString(), ConsumedConnectionInformation.ConnectionType.SingleValued, null);
                                else
                                    connectionInfo = new ConsumedConnectionInformation(sprParamProvider.ProviderFieldNames[0], sprParamProvider.ConsumerFieldNames[0], null, ConsumedConnectionInformation.ConnectionType.SingleValued, null);
                                _webPartConnectionFilters.Add(connectionInfo);
                                break;
                            case "RowToParametersTransformer":
                                RowToParametersTransformer rowParamProvider = (RowToParametersTransformer)lastProvider;
                                if (_filterFields[rowParamProvider.ConsumerFieldNames[0]] != null)
                                    connectionInfo = new ConsumedConnectionInformation(rowParamProvider.ProviderFieldNames[0], rowParamProvider.ConsumerFieldNames[0], _filterFields[rowParamProvider.ConsumerFieldNames[0]].ToString(), ConsumedConnectionInformation.ConnectionType.SingleValued, null);
                                else
                                    connectionInfo = new ConsumedConnectionInformation(rowParamProvider.ProviderFieldNames[0], rowParamProvider.ConsumerFieldNames[0], null, ConsumedConnectionInformation.ConnectionType.SingleValued, null);
                                _webPartConnectionFilters.Add(connectionInfo);
                                break;
                            case "TransformableFilterValuesToParametersTransformer":
                                TransformableFilterValuesToParametersTransformer filterTransformerProvider = (TransformableFilterValuesToParametersTransformer)lastProvider;
                                string providerField = GetProviderFieldName(filterTransformerProvider);
                                string consumerField = GetConsumerFieldName(filterTransformerProvider);

                                if (_filterFields[consumerField] != null)
                                    connectionInfo = new ConsumedConnectionInformation(providerField, consumerField, _filterFields[consumerField].ToString(), ConsumedConnectionInformation.ConnectionType.SingleValued, null);
                                else
                                    connectionInfo = new ConsumedConnectionInformation(providerField, consumerField, null, ConsumedConnectionInformation.ConnectionType.SingleValued, null);
                                _webPartConnectionFilters.Add(connectionInfo);
                                break;
                        }
                    }
                }

                // Counted for every callback, including empty dictionaries; when the count reaches
                // the number of parameter providers, e.g. the second reply of two, the
                // configuration is reloaded from storage and the script is registered with all
                // collected filters.
                if ((++webPartConnectionCounter) == _parameterProviders.Count)
                {

                    DataGridConfiguration configuration = new DataGridConfigurationStorage().Get(ID);
                    Page.ClientScript.RegisterStartupScript(GetType(), string.Format("{0}_dataGridStartUpScript", ID), GenerateDataGridStartUpScript(configuration, _webPartConnectionFilters), true);

                }
            }
        }

        /// <summary>
        /// Both helpers read the first mapping only and throw if the transformer has no field
        /// names.
        /// </summary>
        private string GetConsumerFieldName(TransformableFilterValuesToParametersTransformer filterTranformer)
        {
            return filterTranformer.ConsumerFieldNames[0];
        }

        private string GetProviderFieldName(TransformableFilterValuesToParametersTransformer filterTranformer)
        {
            return filterTranformer.ProviderFieldNames[0];
        }

        /// <summary>
        /// Only the two transformable-filter types can be blocked, and only when the status is not
        /// Licensed: a filter-values transformer with no mapped consumer parameter name, or a
        /// parameters transformer with zero consumer field names. Any other provider type is never
        /// blocked. Reading CurrentServerStatus here may trigger the licence lookup.
        /// </summary>
        private bool IsConsumerConnectionBlocked(object provider)
        {
            bool isBlocked = false;
            if (provider.GetType().Equals(typeof(TransformableFilterValuesToFilterValuesTransformer)))
            {
                TransformableFilterValuesToFilterValuesTransformer fTranformerConnection = provider as TransformableFilterValuesToFilterValuesTransformer;
                if (CurrentServerStatus != WeltetiaServerStatus.Licensed && string.IsNullOrEmpty(fTranformerConnection.MappedConsumerParameterName))
                {
                    isBlocked = true;
                }
            }
            else if (provider.GetType().Equals(typeof(TransformableFilterValuesToParametersTransformer)))
            {
                TransformableFilterValuesToParametersTransformer paramTranformerConnection = provider as TransformableFilterValuesToParametersTransformer;
                if (CurrentServerStatus != WeltetiaServerStatus.Licensed && paramTranformerConnection.ConsumerFieldNames.Count() == 0)
                {
                    isBlocked = true;
                }
            }
            return isBlocked;
        }
        #endregion

        #region IWebPartTable Members

        /// <summary>
        /// Hands the rows loaded by GetConnectionInterface to the consumer's callback.
        /// </summary>
        public void GetTableData(TableCallback callback)
        {
            EnsureChildControls();
            callback(this._providerTableData.Rows);
        }

        /// <summary>
        /// Filled by GetConnectionInterface; GetTableData and Schema read it.
        /// </summary>
        private DataTable _providerTableData;

        public System.ComponentModel.PropertyDescriptorCollection Schema
        {
            get
            {
                // Descriptors are taken from the first row view, so a table with columns but no
                // rows reports an empty schema.
                System.ComponentModel.PropertyDescriptorCollection pd = _providerTableData.DefaultView.Count > 0 ? System.ComponentModel.TypeDescriptor.GetProperties(_providerTableData.DefaultView[0]) : System.ComponentModel.PropertyDescriptorCollection.Empty;
                return pd;
            }
        }

        #endregion

        /// <summary>
        /// Controls the display of the connection point menu item of the Web Part.
        /// </summary>
        /// <remarks>
        /// The property that sets a value for the ConnectionPointEnabled property. Use the ConnectionPointEnabled property to control whether the connection point menu item is available in the menu verbs of the Web Part.
        /// </remarks>
        public bool ConnectionPointEnabled
        {
            get
            {
                // Stored in view state under a key that includes the part ID; a missing value
                // means enabled.
                object o = ViewState["ConnectionPointEnabled" + ID];
                if (o == null)
                {
                    return true;
                }
                else
                {
                    return (bool)o;
                }
            }

            set
            {
                ViewState["ConnectionPointEnabled" + ID] = value;
            }
        }

        /// <summary>
        /// Offers each data source column as a filter parameter named by its caption, or by column
        /// name when the caption is empty, supporting single and all values.
        /// </summary>
        [ConnectionConsumer("Multiple Value Filter", "CCSPMultiConnectionFilter", AllowsMultipleConnections = true)]
        public void SetMultiValuedConnectionInterface(IFilterValues provider)
        {
            // Blocked providers return before registration, so they never reach
            // MultiConnectionFilterProviders.
            if (IsConsumerConnectionBlocked(provider))
                return; //blocks connection on data change if SP Version is not activated, not supported to consume value from multiple values.           

            if (provider != null)
            {
                List<ConsumerParameter> cParams = new List<ConsumerParameter>();
                try
                {
                    //Added changes for providing column name & Column header as Custom Filter name
                    foreach (DataColumn dc in DataSourceManager.GetDataSource(ID).GetAllColumns())
                    {
                        if (string.IsNullOrEmpty(dc.Caption))
                            cParams.Add(new ConsumerParameter(dc.ColumnName, ConsumerParameterCapabilities.SupportsSingleValue | ConsumerParameterCapabilities.SupportsAllValue));
                        else
                            cParams.Add(new ConsumerParameter(dc.Caption, ConsumerParameterCapabilities.SupportsSingleValue | ConsumerParameterCapabilities.SupportsAllValue));
                    }

                }
                catch { }
                finally
                {
                    // Runs even if listing columns threw, so the provider always gets a parameter
                    // list, possibly partial or empty, and is kept for PreRenderWebPart.
                    provider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(cParams));
                    MultiConnectionFilterProviders.Add(provider);
                }
            }
        }

        /// <summary>
        /// Publishes the data source columns as the consumer schema, typed by column DataType and
        /// named by caption or column name, then keeps the provider for PreRenderWebPart to query.
        /// </summary>
        [ConnectionConsumer("Single Value Filter", "CCSPConnectionFilter", AllowsMultipleConnections = true)]
        public void SetConnectionInterface(IWebPartParameters provider)
        {
            if (IsConsumerConnectionBlocked(provider))
                return; //blocks connection on data change if SP Version is not activated, no value will be passed from resource filter.                       

            CustomProperties cProperties = new CustomProperties();
            try
            {
                //Added changes for providing column name & Column header as Custom Filter name
                foreach (DataColumn dc in DataSourceManager.GetDataSource(ID).GetAllColumns())
                {
                    if (string.IsNullOrEmpty(dc.Caption))
                        cProperties.Add(new CustomProperty(dc.ColumnName, dc.DataType));
                    else
                        cProperties.Add(new CustomProperty(dc.Caption, dc.DataType));
                }
            }
            catch { }
            finally
            {
                // Runs even if listing columns failed; a provider left with an empty schema does
                // not cancel the no-filter fallback in PreRenderWebPart.
                provider.SetConsumerSchema(cProperties.GetProperties(new Attribute[0]));
                _parameterProviders.Add(provider);
            }
        }

        /// <summary>
        /// Last dictionary received by AppendWebPartConnectionFilter.
        /// </summary>
        private IDictionary _filterFields;
        /// <summary>
        /// Set by the table consumer endpoint and read in PreRenderWebPart; null means no table
        /// connection.
        /// </summary>
        private IWebPartTable _tableProvider = null;

        [ConnectionConsumer("Table Data", "CCSPTableConsumer")]
        public void SetConnectionInterface(IWebPartTable provider)
        {
            _tableProvider = provider;
        }

        /// <summary>
        /// Represents a non-shareable connections provider point for the DataTable Connection Provider Web Part.
        /// </summary>
        public class TableProviderConnectionPoint : ProviderConnectionPoint
        {
            /// <summary>
            /// Passes every argument to the base connection point unchanged.
            /// </summary>
            public TableProviderConnectionPoint(
                System.Reflection.MethodInfo callbackMethod,
                Type interfaceType,
                Type controlType,
                string name,
                string id,
                bool allowsMultipleConnections)
                : base(callbackMethod, interfaceType, controlType, name, id, allowsMultipleConnections)
            { }

            /// <summary>
            /// Enables the provider endpoint per instance from ConnectionPointEnabled, which
            /// defaults to true.
            /// </summary>
            public override bool GetEnabled(System.Web.UI.Control control)
            {
                return ((WeltetiaDataGridWebPart)control).ConnectionPointEnabled;
            }
        }

        /// <summary>
        /// Loads data source rows with the filters collected so far in this request and renames
        /// each column to its caption, then returns this part as the table. A failure, such as two
        /// columns sharing a caption so the rename throws, is logged and leaves an empty table.
        /// </summary>
        [ConnectionProvider("Table", typeof(TableProviderConnectionPoint), AllowsMultipleConnections = true)]
        public IWebPartTable GetConnectionInterface()
        {
            EnsureChildControls();
            try
            {

                var gridDataSource = DataSourceManager.GetDataSource(ID);

                this._providerTableData = gridDataSource.GetData(_webPartConnectionFilters);

                for (int i = 0; i < this._providerTableData.Columns.Count; i++)
                {
                    // DataColumn.Caption returns the column name when no caption is set, so
                    // uncaptioned columns keep their names.
                    this._providerTableData.Columns[i].ColumnName = this._providerTableData.Columns[i].Caption;
                }
            }
            catch (Exception ex)
            {
                LogManager.LogException(ex, ex.GetType().ToString(), ID, "GetConnectionInterface");
                _providerTableData = new DataTable();
            }
            return this;
        }

        public static class WeltetiaDataGridWebPartConstant
        {
            /// <summary>
            /// Removes every non-digit from Height: "500px" gives "500".
            /// </summary>
            public const string regExGetHeight = "[^\\d]";
            /// <summary>
            /// Removes digits and hyphens from Height: "500px" gives "px".
            /// </summary>
            public const string regExGetParse = "[\\d-]";
            public const string cssWebPartClass = "weltetiaGridWebPart";
            public const string cssClasslblNote = "weltetiaGridWebPartMsg";
            public const string cssClassLabelActivate = "cc-activation-label";
            public const string cssClassLabelDeactivate = "cc-activation-label-hide";
        }
    }
}
