/*
 * Hosts a chart inside a SharePoint web part. CreateControls loads a user control and caches its
 * panels, images and labels, and PreRenderWebPart reads the stored chart configuration for this
 * web part's ID. With no configuration it shows a note carrying wizard and import links; otherwise
 * it emits startup JavaScript that builds a FusionCharts object whose data URL points at
 * WebService.aspx, carrying the web part ID, the dynamic filter ID and any consumed connection
 * values. The connection consumer methods store filter providers in fields; PreRenderWebPart
 * merges multi-value filters directly and leaves parameter providers to a callback,
 * AppendWebPartConnectionFilter, which counts its calls before registering the same startup
 * script. Scripts and style sheets go into the page header keyed by file name, so a tag already
 * present is not added again, and license status drives the activation label and the menu scripts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Weltetia.Charts.Business;
using CacheManager = Weltetia.Charts.Business.CacheManager;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.Business.Providers;
using Weltetia.Charts.Business.Providers.Base;
using Weltetia.Charts.DAL;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Managers;
using Weltetia.Charts.DAL.Operations;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Charts.Logs;
using Weltetia.Charts.Utils;
using Weltetia.Data.Sources.Components;
using Dev.SharePoint.Base.WebParts;
using Weltetia.Common.Security;
using Weltetia.Common.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Weltetia.Licensing;
using Weltetia.Common;
using Weltetia.Licensing.Base;
using Weltetia.Licensing.Globals;
using Weltetia.Localization;
using MenuItem = Microsoft.SharePoint.WebPartPages.MenuItem;

namespace Weltetia.Charts
{
    /// <summary>
    /// Chart web part built on WebPartBase, whose hooks it overrides: CreateControls builds the
    /// control tree, PreRenderWebPart decides what the chart shows, OnCreateWebPartMenu adds menu
    /// items and AddEditor supplies the editor part. Most fields hold state for the current request
    /// only; the two personalizable properties are the only members persisted with the web part.
    /// </summary>
    public class WeltetiaChartWebPart : WebPartBase
    {
        /// <summary>
        /// Appended as a query string to every script and style sheet URL registered below. A
        /// change to this value changes each URL, so browsers fetch the files again instead of
        /// reusing cached copies.
        /// </summary>
        private const string ProductBuild = "?build=4.0.2.1";
        /// <summary>
        /// The .ascx loaded in CreateControls. It must contain every control that CreateControls
        /// looks up by ID, because each FindControl result is cast and then used without a null
        /// check. A missing imgDrillChartType, for example, throws as soon as its ImageUrl is set.
        /// </summary>
        private string PathToControl = SharePointUtils.UpdatePath("~/_CONTROLTEMPLATES/Weltetia/DataParts/Charts/WeltetiaChartsWebPart.ascx", "_CONTROLTEMPLATES");
        /// <summary>
        /// NotSet marks "not loaded yet"; the CurrentServerStatus getter fills it on first read.
        /// setWaterMark reads this field directly, so it depends on CurrentServerStatus having been
        /// read first. PreRenderWebPart meets that order by testing CurrentServerStatus before
        /// calling SetActivationText.
        /// </summary>
        private WeltetiaServerStatus _serverStatus = WeltetiaServerStatus.NotSet;
        /// <summary>
        /// Holds Development until the CurrentServerStatus getter loads the real server type.
        /// setWaterMark writes a watermark for Development, so a read made before that getter runs
        /// sees the default value.
        /// </summary>
        private WeltetiaServerType _WeltetiaServerType = WeltetiaServerType.Development;
        /// <summary>
        /// Cache for EvaluationText. An empty string means the value has not been loaded, so an
        /// empty result from the licensing helper causes a fresh lookup on every read.
        /// </summary>
        private string _evaluationText = string.Empty;
        /// <summary>
        /// Filled by SetConnectionInterface(IWebPartParameters). Its Count is the number of
        /// callbacks AppendWebPartConnectionFilter waits for before it registers the startup
        /// script.
        /// </summary>
        private List<IWebPartParameters> _parameterProviders = new List<IWebPartParameters>();
        /// <summary>
        /// Collects the connection values passed to GenerateChartStartUpScript. Multi-value entries
        /// are added in PreRenderWebPart and single-value entries in AppendWebPartConnectionFilter.
        /// GenerateChartStartUpScript escapes the entries in place, so the objects in this list are
        /// changed once the script has been built.
        /// </summary>
        private List<ConnectionInformation> _webPartConnectionFilters = new List<ConnectionInformation>();
        /// <summary>
        /// Multi-value filter providers added by SetMultiValuedConnectionInterface.
        /// PreRenderWebPart reads their ParameterValues to build multi-valued connection entries.
        /// </summary>
        private List<IFilterValues> _multiConnectionFilterProviders = new List<IFilterValues>();
        /// <summary>
        /// Created with LCID 1033 (English, United States). RegisterScriptsAndCss uses its
        /// CurrentSiteLanguage to choose the localized chart script file.
        /// </summary>
        private LanguageSettings langSettings = new LanguageSettings(1033);

        /// <summary>
        /// Shared string constants: cookie and attribute names, CSS class names, and the two
        /// patterns used to split a Height value such as "500px" into a number and a unit.
        /// </summary>
        public static class WeltetiaChartWebPartConstant
        {
            /// <summary>
            /// Name of the cookie that carries the dynamic filter ID. Its value is used only when
            /// IsFilterId accepts it as a GUID; otherwise SetDynamicFilterClick replaces it with a
            /// new GUID.
            /// </summary>
            public const string cookieConst = "filterValue";
            public const string onClick = "onclick";
            /// <summary>
            /// SetActivationText applies this class when a watermark message is shown and the
            /// deactivate class below when the label is hidden.
            /// </summary>
            public const string cssClassLabelActivate = "cc-activation-label";
            public const string cssClassLabelDeactivate = "cc-activation-label-hide";
            /// <summary>
            /// Matches every non-digit, so replacing its matches with nothing leaves only digits:
            /// "500px" becomes "500".
            /// </summary>
            public const string regExGetHeight = "[^\\d]";
            /// <summary>
            /// Matches digits and the minus sign, so replacing its matches leaves only the unit:
            /// "500px" becomes "px".
            /// </summary>
            public const string regExGetParse = "[\\d-]";
            public const string cssWebPartClass = "cc-chartWebPart";
            public const string cssClasslblNote = "cc-chartWebPartMsg";
        }

        #region WebPart Properties

        /// <summary>
        /// Shared personalized setting, stored with the web part and hidden from the tool pane
        /// because WebBrowsable is false.
        /// </summary>
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string WP_ProviderConfiguration { get; set; }

        /// <summary>
        /// Shared personalized setting, stored with the web part and hidden from the tool pane. The
        /// chart itself is read through ChartConfigurationManager by web part ID, not from this
        /// property.
        /// </summary>
        [WebBrowsable(false)]
        [Personalizable(PersonalizationScope.Shared)]
        public string WP_ChartConfiguration { get; set; }

        /// <summary>
        /// The dynamic filter GUID for this request. OnCreateWebPartMenu and SetDynamicFilterClick
        /// set it from the filter cookie, or from a freshly created cookie, and it is embedded in
        /// the menu, filter and data URL scripts.
        /// </summary>
        public string FilterID { get; set; }

        /// <summary>
        /// Every read returns a new GUID, so a caller that needs a stable value must read it once
        /// and keep it. SetDynamicFilterClick does this by writing the value into the filter
        /// cookie.
        /// </summary>
        public Guid UniqueFilterID
        {
            get
            {
                return Guid.NewGuid();
            }
        }

        /// <summary>
        /// The current request URL cut at the path by GetLeftPart(UriPartial.Path), which drops the
        /// query string and fragment, then passed through SharePointUtils.GetPageURL. It is sent as
        /// HostURL in every chart data URL and published as CC_PageURL.
        /// </summary>
        private string PageURL
        {
            get
            {
                return SharePointUtils.GetPageURL(Page.Request.Url.GetLeftPart(UriPartial.Path));
            }
        }

        #endregion

        protected UserControl ctrl;
        /// <summary>
        /// Host element for the chart. FusionCharts renders into its ClientID, the chart's DOM id
        /// is that ClientID plus "Chart", and GetHeightScript sets its height in the browser.
        /// </summary>
        protected Panel chartPanel;
        protected Panel pnlFilter;
        protected Panel pnlDrillChartType;
        protected Panel chartExportPanel;
        protected Panel pnltoolFilter;
        protected Panel CCSPBreadCrumbContainer;
        protected Label lblNote;
        /// <summary>
        /// An empty literal added after the user control in CreateControls.
        /// </summary>
        protected LiteralControl litMenu;
        protected Image imgRemoveFilter;
        protected Image imgApplyFilter;
        protected Image imgDrillChartType;
        protected Label labelActivation;
        protected Panel EditChartContainer;
        /// <summary>
        /// Counts AppendWebPartConnectionFilter callbacks. PreRenderWebPart resets it to 0 before
        /// asking the parameter providers for data, and the startup script is registered when it
        /// reaches the number of parameter providers.
        /// </summary>
        private int webPartConnectionCounter;
        private HttpCookie cookie;
        /// <summary>
        /// Table provider handed over by the "Table Data" connection. When it is set,
        /// PreRenderWebPart asks it for rows through GetTableData.
        /// </summary>
        private IWebPartTable _tableProvider;
        /// <summary>
        /// The dictionary from the most recent parameter-provider callback, replaced on each call
        /// to AppendWebPartConnectionFilter.
        /// </summary>
        private IDictionary _filterFields;

        /// <summary>
        /// These client ID properties call EnsureChildControls first, so the referenced control
        /// exists before ClientID is read, even when a property is used early in the lifecycle
        /// while scripts are being built.
        /// </summary>
        public string EditChartContainerID
        {
            get
            {
                EnsureChildControls();
                return this.EditChartContainer.ClientID;
            }
        }

        public string ChartPanelID
        {
            get
            {
                EnsureChildControls();
                return this.chartPanel.ClientID;
            }
        }

        public string lblNoteID
        {
            get
            {
                EnsureChildControls();
                return lblNote.ClientID;
            }
        }

        public string labelActivationID
        {
            get
            {
                EnsureChildControls();
                return labelActivation.ClientID;
            }
        }

        /// <summary>
        /// Unit suffix of the web part height, such as "px". It is set next to webPartHeight in
        /// PreRenderWebPart and OnCreateWebPartMenu.
        /// </summary>
        public string ParseType { get; set; }

        public string ChartExportPanelID
        {
            get
            {
                EnsureChildControls();
                return chartExportPanel.ClientID;
            }
        }

        public string PanelFilterID
        {
            get
            {
                EnsureChildControls();
                return pnlFilter.ClientID;
            }
        }

        public string PanelDrillChartTypeID
        {
            get
            {
                EnsureChildControls();
                return pnlDrillChartType.ClientID;
            }
        }

        /// <summary>
        /// Returns the ClientID of the drill chart-type image, which GenerateChartStartUpScript
        /// uses to show or hide that image.
        /// </summary>
        public string imgApplyDrillChartType
        {
            get
            {
                EnsureChildControls();
                return imgDrillChartType.ClientID;
            }
        }

        public string imgRFilter
        {
            get
            {
                EnsureChildControls();
                return imgRemoveFilter.ClientID;
            }
        }
        public string imgAFilter
        {
            get
            {
                EnsureChildControls();
                return imgApplyFilter.ClientID;
            }
        }

        /// <summary>
        /// Numeric web part height. PreRenderWebPart sets it from Height, and for a configured
        /// chart replaces it with 485 or 500.
        /// </summary>
        public int webPartHeight { get; set; }

        public string CCSPBreadCrumbContainerID
        {
            get
            {
                EnsureChildControls();
                return CCSPBreadCrumbContainer.ClientID;
            }
        }

        /// <summary>
        /// Lazily loads the license state of the local SharePoint server for the charts product,
        /// keyed on SPServer.Local.Id. The first read also loads the server type field as a side
        /// effect, which setWaterMark and GetServerLicenseStatus rely on. If the lookup itself
        /// returns NotSet, both lookups run again on the next read.
        /// </summary>
        public WeltetiaServerStatus CurrentServerStatus
        {
            get
            {
                if (_serverStatus == WeltetiaServerStatus.NotSet)
                {
                    _WeltetiaServerType = LicensingHelper.CheckServerType(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaCharts);
                    _serverStatus = LicensingHelper.CheckServerStatus(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaCharts);
                }

                return _serverStatus;
            }
        }

        /// <summary>
        /// Loads the evaluation title for the local server on first use. It is passed to the wizard
        /// and edit-chart scripts.
        /// </summary>
        public string EvaluationText
        {
            get
            {
                if (string.IsNullOrEmpty(_evaluationText))
                {
                    _evaluationText = LicensingHelper.GetWizardEvaluationTitle(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaCharts);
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

        #region "Web Part Overrides"

        /// <summary>
        /// Runs before the lifecycle steps that use these controls. It registers header scripts and
        /// styles, loads the user control and keeps references to its child controls so the ID
        /// properties and PreRenderWebPart can use them. The image URLs go through
        /// SharePointUtils.UpdatePath, which maps the "~/_layouts" path for the current farm.
        /// </summary>
        protected override void CreateControls()
        {
            // The handler subscribed here has an empty body, so deleting a web part runs nothing
            // in this class.
            WebPartManager.WebPartDeleted += new WebPartEventHandler(WebPartManager_WebPartDeleted);
            RegisterScriptsAndCss();
            CssClass = WeltetiaChartWebPartConstant.cssWebPartClass;

            ctrl = (UserControl)Page.LoadControl(PathToControl);
            Controls.Add(ctrl);

            this.chartPanel = (Panel)ctrl.FindControl("chartPanel");
            this.chartExportPanel = (Panel)ctrl.FindControl("chartPanelChartExport");
            pnlFilter = (Panel)ctrl.FindControl("pnlFilter");
            pnlDrillChartType = (Panel)ctrl.FindControl("pnlDrillChartType");
            imgDrillChartType = (Image)ctrl.FindControl("imgDrillChartType");
            imgDrillChartType.ImageUrl = SharePointUtils.UpdatePath("~/_layouts/Weltetia/DataParts/resources/images/drill-chart-type.png", "_LAYOUTS");
            CCSPBreadCrumbContainer = (Panel)ctrl.FindControl("CCSPBreadCrumbContainer");
            imgRemoveFilter = (Image)ctrl.FindControl("imgRemoveFilter");
            imgApplyFilter = (Image)ctrl.FindControl("imgApplyFilter");
            imgRemoveFilter.ImageUrl = SharePointUtils.UpdatePath("~/_layouts/Weltetia/DataParts/resources/images/filter_edit.png", "_LAYOUTS");
            imgApplyFilter.ImageUrl = SharePointUtils.UpdatePath("~/_layouts/Weltetia/DataParts/resources/images/filter_apply.png", "_LAYOUTS");

            // lblNote is created here rather than found in the user control. OnCreateWebPartMenu
            // inserts it at index 0 of Controls so it renders ahead of the chart, and
            // PreRenderWebPart fills its text.
            lblNote = new Label();
            lblNote.CssClass = WeltetiaChartWebPartConstant.cssClasslblNote;
            labelActivation = (Label)ctrl.FindControl("labelActivation");
            // This is only the initial text and tooltip; SetActivationText may later replace them
            // with a watermark message or hide the label.
            labelActivation.Text = string.Format(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("LicenseActivationMsg"));
            labelActivation.ToolTip = ChartsLocalizationHelper.Settings.GetLocalizedCommonString("LicenseActivationMsgTip");
            EditChartContainer = (Panel)ctrl.FindControl("EditChartContainer");
            // Hidden on the server from the start. GetHeightScript still reads this container's
            // height by its ClientID when it computes the chart height.
            EditChartContainer.Visible = false;
            litMenu = new LiteralControl();
            Controls.Add(litMenu);
        }

        private void WebPartManager_WebPartDeleted(object sender, WebPartEventArgs e)
        {

        }

        /// <summary>
        /// Runs the per-request rendering decisions in order. It fixes the height, sets the
        /// activation label from license status, loads the chart configuration, pulls table data,
        /// prepares the filter cookie and drill handlers, and then either shows the placeholder
        /// note or registers the chart startup script. SetDynamicFilterClick must run before the
        /// script is built, because it sets FilterID, which the data URLs embed.
        /// </summary>
        protected override void PreRenderWebPart()
        {
            // With no Height set, the web part uses a fixed 500 pixels and records the number and
            // unit directly. That leaves webPartHeight non-zero, so the parsing block below is
            // skipped.
            if (string.IsNullOrEmpty(Height))
            {
                Height = Convert.ToString(Unit.Pixel(500));
                webPartHeight = 500;
                ParseType = "px";
            }

            // Splits a stored Height into number and unit with the two patterns. For example,
            // "350px" gives webPartHeight 350 and ParseType "px".
            if (webPartHeight == 0)
            {
                string strippedValue = System.Text.RegularExpressions.Regex.Replace(Height, WeltetiaChartWebPartConstant.regExGetHeight, "");
                webPartHeight = Convert.ToInt32(strippedValue);
                ParseType = System.Text.RegularExpressions.Regex.Replace(Height, WeltetiaChartWebPartConstant.regExGetParse, string.Empty);
            }

            lblNote.Text = string.Empty;

            // Any status other than Licensed goes through the OnTrial path. A Licensed server is
            // checked for activation, and the result is passed to the bool overload.
            if (this.CurrentServerStatus != WeltetiaServerStatus.Licensed)
            {
                SetActivationText(WeltetiaServerStatus.OnTrial);
            }
            else
            {
                if (WeltetiaChartsLicensing.CheckActivation(true))
                {
                    SetActivationText(true);
                }
                else
                {
                    SetActivationText(false);
                }
            }

            // The chart configuration stored for this web part ID. A null result sends rendering
            // to the placeholder branch below.
            ChartConfiguration configuration = new ChartConfigurationManager(true).Get(this.ID);

            // The table provider fills the table data through the GetTableData callback. If there
            // is no provider, or the call throws, TableConsumerHelper.TableData is set to null
            // instead.
            if (_tableProvider != null)
            {
                try
                {
                    _tableProvider.GetTableData(GetTableData);
                }
                catch (Exception)
                {
                    TableConsumerHelper.TableData = null;
                }
            }
            else
            {
                TableConsumerHelper.TableData = null;
            }

            SetDynamicFilterClick();

            SetDynamicDrillDownChart();

            // Unconfigured chart: the note is made visible and the panel size is cleared. Users
            // with permissions get links; others get locked text. The height script is then
            // registered with a null configuration, which counts the filter panel as 0 pixels
            // high.
            if (configuration == null)
            {
                lblNote.Style.Add(HtmlTextWriterStyle.Visibility, "visible");
                this.chartPanel.Height = Unit.Empty;
                this.chartPanel.Width = Unit.Empty;

                if (SecurityManager.HasPermissions())
                {
                    // The localized default text takes two placeholders, {0} for the create/edit
                    // link and {1} for the import link. With an expired license both become
                    // trial-expired window scripts; otherwise they open the wizard and the
                    // importer.
                    if (LicensingHelper.isLicenseExpired(this.CurrentServerStatus))
                    {
                        lblNote.Text = string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("WP_Charts_DefaultText"),
                                                                   ScriptUtils.GetShowTrialExpiredWindow("WPMenuEdit", 1), ScriptUtils.GetShowTrialExpiredWindow("WPMenuImport", 1));
                    }
                    else
                    {
                        int getServerLicStatus = LicensingHelper.GetServerLicenseStatus(this._WeltetiaServerType, CurrentServerStatus);

                        // Each double quote in the checked-out flag becomes a backslash followed
                        // by &quot;, so the value can be placed inside the quoted wizard script
                        // argument.
                        lblNote.Text = string.Format(ChartsLocalizationHelper.Settings.GetLocalizedString("WP_Charts_DefaultText"),
                                                                       ScriptUtils.GetShowWizardScript(this.ID, this.ChartPanelID, SharePointUtils.GetCurrentWebSiteUrl(), imgRFilter, imgAFilter, FilterID, PanelFilterID, lblNoteID, this.EvaluationText, getServerLicStatus, WebPartPropertyManager.IsPageCheckedOut().Replace("\"", "\\&quot;")),
                                                                       ScriptUtils.GetShowImporterScript(this.ID, this.ChartPanelID, SharePointUtils.GetCurrentWebSiteUrl(), imgRFilter, FilterID, imgAFilter, lblNoteID)
                                                             );

                    }
                }
                else
                {
                    // Appends "Lock" to the note class, producing "cc-chartWebPartMsgLock" for the
                    // insufficient-permission message.
                    lblNote.CssClass = WeltetiaChartWebPartConstant.cssClasslblNote + "Lock";
                    lblNote.Text = ChartsLocalizationHelper.Settings.GetLocalizedString("WP_Charts_InsufficientPermissionText");
                }

                // The key contains the web part ID, so several chart web parts on one page each
                // register their own height script. The final true makes ASP.NET wrap the code in
                // script tags.
                this.Page.ClientScript.RegisterStartupScript(GetType(),
                                                              string.Format("{0}_chartHeightScript", this.ID),
                                                              GetHeightScript(configuration),
                                                              true);
            }
            else
            {

                // Configured chart: the note stays hidden, and the two toolbar panels get an
                // explicit display value from the configuration.
                lblNote.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");

                if (!configuration.IsDynamicFilterEnabled)
                {
                    // The existing display entry is removed before the new one is added, so the
                    // style attribute carries a single display value.
                    pnlFilter.Style.Remove(HtmlTextWriterStyle.Display);
                    pnlFilter.Style.Add(HtmlTextWriterStyle.Display, "none");
                }
                else
                {
                    pnlFilter.Style.Remove(HtmlTextWriterStyle.Display);
                    pnlFilter.Style.Add(HtmlTextWriterStyle.Display, "block");
                }

                if (!configuration.DrillDownChangeChartAtRuntime)
                {
                    pnlDrillChartType.Style.Remove(HtmlTextWriterStyle.Display);
                    pnlDrillChartType.Style.Add(HtmlTextWriterStyle.Display, "none");
                }
                else
                {
                    pnlDrillChartType.Style.Remove(HtmlTextWriterStyle.Display);
                    pnlDrillChartType.Style.Add(HtmlTextWriterStyle.Display, "block");
                }
                // When either toolbar is shown the height is fixed at 485, otherwise at 500. These
                // values replace any height parsed from Height above.
                if (configuration.IsDynamicFilterEnabled || configuration.DrillDownChangeChartAtRuntime)
                {
                    webPartHeight = 485;
                }
                else
                {
                    webPartHeight = 500;
                };
                ParseType = "px";
                // The chart panel width is taken from the web part's Width property.
                this.chartPanel.Width = Unit.Parse(this.Width);
                // The image URLs are set again to the layouts images and passed through
                // UpdatePath, the same mapping CreateControls uses.
                imgApplyFilter.ImageUrl = "~/_layouts/Weltetia/DataParts/resources/images/filter_apply.png";
                imgApplyFilter.ImageUrl = SharePointUtils.UpdatePath(imgApplyFilter.ImageUrl, "_LAYOUTS");
                imgRemoveFilter.ImageUrl = "~/_layouts/Weltetia/DataParts/resources/images/filter_edit.png";
                imgRemoveFilter.ImageUrl = SharePointUtils.UpdatePath(imgRemoveFilter.ImageUrl, "_LAYOUTS");
                imgDrillChartType.ImageUrl = "~/_layouts/Weltetia/DataParts/resources/images/drill-chart-type.png";
                imgDrillChartType.ImageUrl = SharePointUtils.UpdatePath(imgDrillChartType.ImageUrl, "_LAYOUTS");
                // Decides who registers the "{ID}_chartStartUpScript" script. With no providers,
                // or with only multi-value providers, it is registered right here. With parameter
                // providers that expose a schema, AppendWebPartConnectionFilter registers it. If
                // no parameter provider exposes a schema, the flag stays true and the block at the
                // end registers it without connections. ClientScriptManager ignores a later
                // registration with the same type and key, so the first registration is the one
                // rendered.
                bool registerChartStartUp = true;
                if ((_parameterProviders != null) && (_parameterProviders.Count > 0) || ((MultiConnectionFilterProviders != null) && (MultiConnectionFilterProviders.Count > 0)))
                {
                    // Reset before any provider is asked for data, so the callback count starts
                    // fresh for this request.
                    webPartConnectionCounter = 0;
                    if (MultiConnectionFilterProviders != null)
                    {
                        foreach (IFilterValues filterProvider in MultiConnectionFilterProviders)
                        {
                            if (filterProvider.ParameterValues != null)
                            {
                                // Multi-value entries have no provider field and no single value.
                                // They carry the filter's parameter name and its list of values,
                                // and providers whose ParameterValues is null are skipped.
                                _webPartConnectionFilters.Add(new ConnectionInformation(null, filterProvider.ParameterName, null, ConnectionInformation.ConnectionType.MultiValued, filterProvider.ParameterValues));
                            }
                        }
                    }
                    if (_parameterProviders != null && _parameterProviders.Count > 0)
                    {
                        foreach (IWebPartParameters parameterProvider in _parameterProviders)
                        {
                            // Only providers that expose schema fields suppress the direct
                            // registration; those registrations are left to the callback.
                            if (parameterProvider.Schema.Count > 0)
                            {
                                registerChartStartUp = false;
                            }
                            // Each provider reports its values through
                            // AppendWebPartConnectionFilter. That callback registers the script
                            // once it has run as many times as there are parameter providers.
                            parameterProvider.GetParametersData(AppendWebPartConnectionFilter);
                        }
                    }
                    else
                    {
                        registerChartStartUp = false;
                        // Only multi-value providers are connected, so their collected entries are
                        // passed to the script straight away.
                        this.Page.ClientScript.RegisterStartupScript(GetType(),
                                                                     string.Format("{0}_chartStartUpScript",
                                                                                   this.ID),
                                                                     GenerateChartStartUpScript(configuration, _webPartConnectionFilters),
                                                                     true);
                    }
                }
                else
                {
                    registerChartStartUp = false;
                    this.Page.ClientScript.RegisterStartupScript(GetType(),
                                                                 string.Format("{0}_chartStartUpScript",
                                                                               this.ID),
                                                                 GenerateChartStartUpScript(configuration, null),
                                                                 true);
                }

                if (registerChartStartUp)
                {
                    this.Page.ClientScript.RegisterStartupScript(GetType(),
                                                                 string.Format("{0}_chartStartUpScript",
                                                                               this.ID),
                                                                 GenerateChartStartUpScript(configuration, null),
                                                                 true);
                }

            }

        }
        /// <summary>
        /// Supplies the editor part, built with this web part's ID.
        /// </summary>
        protected override EditorPart AddEditor()
        {
            return new WeltetiaChartEditorPart(this.ID);
        }
        /// <summary>
        /// Adds the note label and, for users with permissions, inserts the chart menu items. The
        /// label is inserted at index 0 and hidden here; PreRenderWebPart makes it visible when no
        /// configuration exists.
        /// </summary>
        protected override void OnCreateWebPartMenu()
        {
            this.Controls.AddAt(0, lblNote);
            lblNote.Style.Add(HtmlTextWriterStyle.Visibility, "hidden");

            if (SecurityManager.HasPermissions())
            {
                // The same 500-pixel default as in PreRenderWebPart, applied here because this
                // method can run first.
                if (string.IsNullOrEmpty(Height))
                {
                    Height = Convert.ToString(Unit.Pixel(500));
                    webPartHeight = 500;
                    ParseType = "px";
                }

                // FilterID is taken from the filter cookie only when IsFilterId accepts the value
                // as a GUID; otherwise it stays unset until SetDynamicFilterClick runs.
                if (Page.Request.Cookies[WeltetiaChartWebPartConstant.cookieConst] != null && IsFilterId(Page.Request.Cookies[WeltetiaChartWebPartConstant.cookieConst].Value))
                    FilterID = Convert.ToString(Page.Request.Cookies[WeltetiaChartWebPartConstant.cookieConst].Value);

                string script = ScriptUtils.GetShowDebugInfoScript(ID, SharePointUtils.GetCurrentWebSiteUrl());

                // The import item opens the trial-expired window when the license has expired, and
                // the importer otherwise.
                if (LicensingHelper.isLicenseExpired(this.CurrentServerStatus))
                {
                    script = ScriptUtils.GetShowTrialExpiredWindow("WPMenuImport", 1);
                }
                else
                {
                    script = ScriptUtils.GetShowImporterChartScript(this.ID, this.ChartPanelID, SharePointUtils.GetCurrentWebSiteUrl(), imgRFilter, FilterID, imgAFilter, lblNoteID);
                }
                // Inserted at position 0. The edit item inserted later also goes to position 0, so
                // the menu begins with "Edit This Chart" followed by "Import/Export Chart".
                MenuItem importMenuItem = new MenuItem("Import/Export Chart", script);
                importMenuItem.MenuID = "CCSP_ImportChart";
                WebPartMenu.MenuItems.Insert(0, importMenuItem);

                if (LicensingHelper.isLicenseExpired(this.CurrentServerStatus))
                {
                    script = ScriptUtils.GetShowTrialExpiredWindow("WPMenuExport", 1);
                }
                else
                {
                    script = ScriptUtils.GetShowExporterChartScript(SharePointUtils.GetCurrentWebSiteUrl(), FilterID, this.ID);
                }

                // The edit item opens the trial-expired window when the license has expired, and
                // otherwise the chart editor with the evaluation text and the numeric license
                // status.
                if (LicensingHelper.isLicenseExpired(this.CurrentServerStatus))
                {
                    script = ScriptUtils.GetShowTrialExpiredWindow("WPMenuEdit", 1);
                }
                else
                {
                    script = ScriptUtils.GetShowChartScript(this.ID, this.ChartPanelID, SharePointUtils.GetCurrentWebSiteUrl(), imgRFilter, imgAFilter, FilterID, PanelFilterID, lblNoteID, this.EvaluationText, LicensingHelper.GetServerLicenseStatus(this._WeltetiaServerType, this.CurrentServerStatus));
                }
                MenuItem editMenuItem = new MenuItem("Edit This Chart", script);
                editMenuItem.MenuID = "CCSP_EditChart";
                WebPartMenu.MenuItems.Insert(0, editMenuItem);

                // Removing each standard item and adding it back appends it to the end. The final
                // order is the chart items, the remaining items, then Minimize, Restore, Delete
                // and Close, and any item not found is skipped.
                MenuItem menu = null;
                menu = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Minimize");
                if (menu != null)
                {
                    WebPartMenu.MenuItems.Remove(menu);
                    WebPartMenu.MenuItems.Add(menu);
                }
                menu = null;
                menu = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Restore");
                if (menu != null)
                {
                    WebPartMenu.MenuItems.Remove(menu);
                    WebPartMenu.MenuItems.Add(menu);
                }
                menu = null;
                menu = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Delete");
                if (menu != null)
                {
                    WebPartMenu.MenuItems.Remove(menu);
                    WebPartMenu.MenuItems.Add(menu);
                }
                menu = null;
                menu = WebPartMenu.MenuItems.ItemFromID("MSOMenu_Close");
                if (menu != null)
                {
                    WebPartMenu.MenuItems.Remove(menu);
                    WebPartMenu.MenuItems.Add(menu);
                }

            }
        }
        /// <summary>
        /// Lets the base class handle the exception first, then logs it with its type name, this
        /// web part's ID and the method name.
        /// </summary>
        protected override void HandleException(Exception ex)
        {
            base.HandleException(ex);

            LogManager.LogException(ex, ex.GetType().ToString(), this.ID, "HandleException");
        }

        #endregion

        #region "HELPERS"
        /// <summary>
        /// Adds the page-wide header tags in the order they must load. First come the variables
        /// script, then jQuery, FusionCharts and the Ext JS files, then SharePoint core scripts,
        /// the localized strings and the wizard bundle, then the style sheets and the invalid-data
        /// handler. Each helper skips a tag whose ID already exists in the header, so several chart
        /// web parts on one page share one set.
        /// </summary>
        private void RegisterScriptsAndCss()
        {
            RegisterSPVersionScript();
            //Register required external scripts
            RegisterHeadScript(
                SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/js/fc/jquery.min.js", "_layouts"),
                SharePointUtils.UpdatePath("/_layouts/FusionCharts/js/fc/jquery.min.js", "_layouts")
            );
            RegisterHeadScript(
                SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/js/fc/fusioncharts.js", "_layouts"),
                SharePointUtils.UpdatePath("/_layouts/FusionCharts/js/fc/fusioncharts.js", "_layouts")
            );
            RegisterHeadScript(
                SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/adapter/ext/ext-base.js", "_layouts"),
                SharePointUtils.UpdatePath("/_layouts/FusionCharts/ext/adapter/ext/ext-base.js", "_layouts")
            );
            RegisterHeadScript(
                SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/ext-all.js", "_layouts"),
                SharePointUtils.UpdatePath("/_layouts/FusionCharts/ext/ext-all.js", "_layouts")
            );

            // The LCID of the current web, or 1033 when there is no SPContext web. It picks the
            // language folder for core.js and AssetPickers.js on older versions.
            uint LCID = SPContext.Current.Web != null ? (uint)SPContext.Current.Web.Language : (uint)1033;

            // With a major version above 14, core.js comes from the path-mapped layouts folder and
            // AssetPickers.js is registered for on-demand loading through RegisterSod. Otherwise
            // both load from the language folder, for example "/_layouts/1033/core.js".
            if (SharePointUtils.GetSharePointVersion().Major > 14)
            {
                RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/core.js", "_layouts"));
                RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/AssetPickers.js", "_layouts"), true, "CC_SPAssetPickers");
            }
            else
            {
                RegisterHeadScript(string.Format("/_layouts/{0}/core.js", LCID));
                RegisterHeadScript(string.Format("/_layouts/{0}/AssetPickers.js", LCID));
            }

            // Loads the chart strings for the site language: the file name is built from
            // CurrentSiteLanguage.
            RegisterHeadScript(SharePointUtils.UpdatePath(string.Format("/_layouts/Weltetia/DataParts/Charts/js/lang/Weltetia.Charts.{0}.js", langSettings.CurrentSiteLanguage), "_layouts"));
            RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/js/ccwizard-all.js", "_layouts"));
            RegisterCssFile(
                SharePointUtils.UpdatePath("/_layouts/Weltetia/ext/resources/css/ext-all.css", "_layouts"),
                SharePointUtils.UpdatePath("/_layouts/FusionCharts/ext/resources/css/ext-all.css", "_layouts"),
                string.Empty
            );
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Resources/css/ccSpinner.css", "_layouts"), string.Empty);
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Resources/css/ccStyle.css", "_layouts"), string.Empty);
            RegisterCssFile(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Resources/css/fileuploadfield.css", "_layouts"), string.Empty);

            // Added last so the cc_DataXMLInvalid function exists in the page before any chart
            // renders and reports invalid data.
            Register_CC_DataXMLInvalidEntry();
        }
        /// <summary>
        /// Writes a watermark message and returns true for an expired trial or a Development
        /// server, or returns false and leaves the label text as it was. The expired-trial text is
        /// HTML-decoded because the licensing helper returns it encoded. It reads the cached status
        /// and type fields, not the lazy property.
        /// </summary>
        private bool setWaterMark()
        {
            if (this._serverStatus == WeltetiaServerStatus.TrialExpired)
            {
                labelActivation.Text = HttpUtility.HtmlDecode(
                    LicensingHelper.GetTrialMessage(WeltetiaProductType.WeltetiaCharts, -1, false, true));
                labelActivation.ToolTip = string.Empty;
                return true;
            }
            else if (this._WeltetiaServerType == WeltetiaServerType.Development)
            {
                labelActivation.Text = string.Format(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("LicenseRunningProDev_UpgradeToProWFE"));
                labelActivation.ToolTip = string.Empty;
                return true;
            }
            else
            {
                return false;

            }
        }
        /// <summary>
        /// Shows the label with the visible class when setWaterMark wrote a message, and hides it
        /// with the hidden class otherwise.
        /// </summary>
        private void SetActivationText(bool removeTrialMsg)
        {
            removeTrialMsg = !setWaterMark();
            if (removeTrialMsg)
            {
                labelActivation.CssClass = WeltetiaChartWebPartConstant.cssClassLabelDeactivate;
                labelActivation.Visible = false;
            }
            else
            {
                labelActivation.Visible = true;
                labelActivation.CssClass = WeltetiaChartWebPartConstant.cssClassLabelActivate;
            }
        }
        /// <summary>
        /// Maps a license status to label text. Surrendered and TrialExpired set their own text and
        /// tooltip before calling the bool overload, which overwrites them if setWaterMark writes a
        /// watermark. Other statuses not listed, such as NotSet, leave the label unchanged.
        /// </summary>
        private void SetActivationText(WeltetiaServerStatus status)
        {
            switch (status)
            {
                case WeltetiaServerStatus.No_ServerID:
                case WeltetiaServerStatus.Licensed:
                    SetActivationText(false);
                    break;
                case WeltetiaServerStatus.Surrendered:
                    labelActivation.Text = string.Format(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("LicenseNoLongerValid"));
                    labelActivation.ToolTip = ChartsLocalizationHelper.Settings.GetLocalizedCommonString("LicenseNoLongerValidToolTip");
                    SetActivationText(false);
                    break;
                case WeltetiaServerStatus.TrialExpired:
                    labelActivation.Text = string.Format(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("LicenseExpired"));
                    labelActivation.ToolTip = ChartsLocalizationHelper.Settings.GetLocalizedCommonString("LicenseExpiredToolTip");
                    SetActivationText(false);
                    break;
                case WeltetiaServerStatus.OnTrial:
                    SetActivationText(true);
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Sets the dynamic filter identity for this browser and wires the apply and remove filter
        /// icons. A UniqueChartSessionId cookie with a new GUID is added to the response when the
        /// request lacks one. The filter cookie is reused when it holds a valid GUID, otherwise
        /// replaced, and both icons then get the same click script built from FilterID.
        /// </summary>
        private void SetDynamicFilterClick()
        {
            var currentRequest = HttpContext.Current.Request;

            var uniqueChartSessionIdCookie = currentRequest.Cookies["UniqueChartSessionId"];

            if (uniqueChartSessionIdCookie == null)
            {
                string appLoginName = Guid.NewGuid().ToString();
                uniqueChartSessionIdCookie = new HttpCookie("UniqueChartSessionId");
                uniqueChartSessionIdCookie.Value = appLoginName;
                HttpContext.Current.Response.Cookies.Add(uniqueChartSessionIdCookie);
            }

            if (Page.Request.Cookies[WeltetiaChartWebPartConstant.cookieConst] == null || !IsFilterId(Page.Request.Cookies[WeltetiaChartWebPartConstant.cookieConst].Value))
            {
                // New filter ID: a fresh GUID is written to the response cookie, and FilterID is
                // read back from that response cookie so the scripts use the value the browser
                // will store.
                cookie = new HttpCookie(WeltetiaChartWebPartConstant.cookieConst);
                cookie.Value = UniqueFilterID.ToString();
                Page.Response.Cookies.Add(cookie);
                FilterID = Page.Response.Cookies[WeltetiaChartWebPartConstant.cookieConst].Value.ToString();
                imgApplyFilter.Attributes.Add(WeltetiaChartWebPartConstant.onClick,
                                              ScriptUtils.GetDynamicFilterScript(ID, FilterID, ChartPanelID, imgAFilter,
                                                                                 imgRFilter,
                                                                                 SharePointUtils.GetCurrentWebSiteUrl
                                                                                     ()));
                imgRemoveFilter.Attributes.Add(WeltetiaChartWebPartConstant.onClick,
                                               ScriptUtils.GetDynamicFilterScript(ID, FilterID, ChartPanelID, imgAFilter,
                                                                                  imgRFilter,
                                                                                  SharePointUtils.GetCurrentWebSiteUrl
                                                                                      ()));
            }
            else
            {
                // Existing valid filter cookie: its GUID is reused so the server-side filter
                // operations saved under it still apply.
                FilterID = Convert.ToString(Page.Request.Cookies[WeltetiaChartWebPartConstant.cookieConst].Value);
                imgApplyFilter.Attributes.Add(WeltetiaChartWebPartConstant.onClick,
                                              ScriptUtils.GetDynamicFilterScript(ID, FilterID, ChartPanelID, imgAFilter,
                                                                                 imgRFilter,
                                                                                 SharePointUtils.GetCurrentWebSiteUrl
                                                                                     ()));
                imgRemoveFilter.Attributes.Add(WeltetiaChartWebPartConstant.onClick,
                                               ScriptUtils.GetDynamicFilterScript(ID, FilterID, ChartPanelID, imgAFilter,
                                                                                  imgRFilter,
                                                                                  SharePointUtils.GetCurrentWebSiteUrl
                                                                                      ()));
            }

        }
        /// <summary>
        /// Attaches the runtime chart-type switch script to the drill image; PreRenderWebPart shows
        /// or hides its panel from the configuration.
        /// </summary>
        private void SetDynamicDrillDownChart()
        {
            imgDrillChartType.Attributes.Add(WeltetiaChartWebPartConstant.onClick, ScriptUtils.GetDynamicDrillChartScript(ID, ChartPanelID, this.chartPanel.ClientID, imgApplyDrillChartType, SharePointUtils.GetCurrentWebSiteUrl()));
        }
        /// <summary>
        /// Builds the client script that creates and renders the chart. In order it emits the
        /// height block, the consumed connections, the FusionCharts constructor, message settings,
        /// breadcrumb, the data URL chosen by the dynamic-filter and connection cases, render,
        /// optional auto-refresh, and the toolbar and edit-link wiring. Every data URL targets
        /// WebService.aspx with GetChartXml set to this web part's ID and includes RootChartId and
        /// HostURL.
        /// </summary>
        private string GenerateChartStartUpScript(ChartConfiguration configuration, List<ConnectionInformation> consumedConnections)
        {
            // FusionCharts gets the DOM id panel ClientID plus "Chart" in the constructor below,
            // and the same string is sent as RootChartId so the service can tie its data to this
            // chart.
            string chartPanelRealID = ChartPanelID + "Chart";
            StringBuilder script = new StringBuilder();
            // A random JavaScript variable name for the chart object. The "N" format gives 32 hex
            // digits without hyphens, so the name is a valid identifier and does not clash with
            // other charts on the page.
            string ChartId = "chart_" + Guid.NewGuid().ToString("N");
            string WebURL = SharePointUtils.GetCurrentWebSiteUrl();

            script.Append(GetHeightScript(configuration));

            string consumedConnectionJson = string.Empty;
            if (consumedConnections != null && consumedConnections.Count > 0)
            {
                foreach (ConnectionInformation connectionInfo in consumedConnections)
                {
                    // Field names and values are escaped in place with Uri.EscapeDataString; for
                    // example "Sales Region" becomes "Sales%20Region". Multi-valued entries get a
                    // new read-only list of escaped values.
                    connectionInfo.ConsumerField = Uri.EscapeDataString(connectionInfo.ConsumerField);
                    if (connectionInfo.ConsumerConnectionType == ConnectionInformation.ConnectionType.MultiValued)
                    {
                        List<string> consumedMulti = new List<string>();
                        foreach (string consumedValue in connectionInfo.ConsumedMultiValue)
                        {
                            consumedMulti.Add(Uri.EscapeDataString(consumedValue));
                        }

                        connectionInfo.ConsumedMultiValue = new ReadOnlyCollection<string>(consumedMulti);
                    }
                    else
                    {
                        // A null or empty single value becomes an empty string rather than being
                        // escaped.
                        connectionInfo.Value = (connectionInfo.Value != null && !string.IsNullOrEmpty(connectionInfo.Value.ToString())) ? Uri.EscapeDataString(connectionInfo.Value.ToString()) : string.Empty;
                    }
                }

                // Each double quote in the JSON is prefixed with a backslash so the text can sit
                // inside a double-quoted JavaScript string. For example, {"A":1} becomes
                // {\"A\":1}.
                consumedConnectionJson = JsonConvert.SerializeObject(consumedConnections).Replace("\"", "\\\"");
            }

            // Publishes the escaped connection JSON as a global named after the web part ID, for
            // example MyChart_ConnectionConsumer. The value is empty when there are no
            // connections.
            script.AppendFormat("var {0}_ConnectionConsumer = \"{1}\";", ID, consumedConnectionJson);
            script.AppendLine();

            // The SWF URL is the layouts SWF folder, the chart type's file name and the Messages
            // string appended as is. Width and height are 100% of the panel, '0' and '1' are the
            // constructor's trailing flag arguments, and the JavaScript renderer option is added
            // only when Flash rendering is off.
            script.AppendFormat("var {6} = new FusionCharts('{0}/{1}{2}', '{3}Chart', '{4}', '{5}', '0', '1'{7});",
                               SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/SWF", "_layouts"),
                               GetChartName(configuration.Type),
                               configuration.Messages,
                               chartPanel.ClientID,
                               "100%",
                               "100%",
                               ChartId,
                               (configuration.IsFlashRender ? "" : ", {renderer:'JavaScript'}")
           );
            script.AppendLine();
            script.AppendLine();
            // Adds one configure call per message setting, built by GetChartMessages.
            script.AppendFormat(GetChartMessages(ChartId, configuration.Messages));
            script.AppendLine();
            // Doubled braces in the format string produce literal braces. The breadcrumb object
            // points at the breadcrumb container's client ID and starts with a null breadcrumb.
            script.AppendFormat("\n\r{0}.breadCrumb={{containerId:\"{1}\", breadCrumbObj: null}};\n\r", ChartId, CCSPBreadCrumbContainerID);
            script.AppendLine();

            script.AppendFormat("\n\r{0}.consumedConnection=\"{1}\";\n\r", ChartId, consumedConnectionJson);
            script.AppendLine();
            // An array that rendererhelper fills, when that object exists on the page; the array
            // is then JSON-stringified and appended to every data URL as ConsumedQuery when the
            // script runs.
            script.AppendFormat("\n\r var {0}_collabQueryParamVal = [];", ChartId);
            script.AppendFormat("\n\r if(typeof(rendererhelper) !== 'undefined') {{ rendererhelper.weltetia_getQueryStringParameterValue({0}_collabQueryParamVal) }};", ChartId);

            script.AppendFormat("\n\r var {0}_collabQueryStringifyVal = JSON.stringify({0}_collabQueryParamVal);", ChartId);
            // Dynamic filter: in the browser, a cookie named after the web part ID is compared
            // with FilterID. On a match the URL carries IsDynamicFilter, and the icons show
            // "remove" if saved filter operations exist for this filter and "apply" otherwise.
            // Without a match the unfiltered URL is used and "apply" is shown. The filter panel is
            // shown in both cases.
            if (configuration.IsDynamicFilterEnabled)
            {
                bool FilterIdExists = DoesFilterIdExist(this.ID, this.FilterID);
                script.AppendFormat("var {0} = Ext.util.Cookies.get('{1}');", this.ID, this.ID);
                script.AppendLine();
                script.AppendFormat("if({0}=='{1}')", this.ID, this.FilterID);
                script.AppendLine();
                script.Append("{");
                script.AppendLine();
                if (string.IsNullOrEmpty(consumedConnectionJson))
                {
                    script.AppendFormat("{1}.setDataURL('{2}/_layouts/Weltetia/DataParts/Charts/WebService.aspx?GetChartXml={0}&IsDynamicFilter={3}&RootChartId={4}&HostURL={5}&ConsumedQuery='+{1}_collabQueryStringifyVal);", this.ID, ChartId, WebURL, this.FilterID, chartPanelRealID, PageURL);
                }
                else
                {
                    // Connected charts also send the connection JSON as ConsumedConnection,
                    // encoded for a query string by URLHelper.
                    script.AppendFormat("{1}.setDataURL('{2}/_layouts/Weltetia/DataParts/Charts/WebService.aspx?GetChartXml={0}&IsDynamicFilter={3}&ConsumedConnection={4}&RootChartId={5}&HostURL={6}&ConsumedQuery='+{1}_collabQueryStringifyVal);", this.ID, ChartId, WebURL, this.FilterID, URLHelper.QueryStringEncode(consumedConnectionJson), chartPanelRealID, PageURL);
                }
                script.AppendLine();
                script.AppendFormat("{0}.setTransparent(true);", ChartId);
                script.AppendLine();
                script.AppendFormat("{1}.render('{0}');", chartPanel.ClientID, ChartId);
                script.AppendLine();
                script.AppendFormat("CCSP.jQuery('#{0}').css('display','{1}');", this.imgAFilter, FilterIdExists ? "none" : "block");
                script.AppendLine();
                script.AppendFormat("CCSP.jQuery('#{0}').css('display','{1}');", this.imgRFilter, FilterIdExists ? "block" : "none");
                script.AppendLine();
                script.AppendLine();
                script.Append("}");
                script.AppendLine();
                script.Append("else {");
                script.AppendLine();
                if (string.IsNullOrEmpty(consumedConnectionJson))
                {
                    script.AppendFormat("{1}.setDataURL('{2}/_layouts/Weltetia/DataParts/Charts/WebService.aspx?GetChartXml={0}&RootChartId={3}&HostURL={4}&ConsumedQuery='+{1}_collabQueryStringifyVal);", this.ID, ChartId, WebURL, chartPanelRealID, PageURL);
                }
                else
                {
                    script.AppendFormat("{1}.setDataURL('{2}/_layouts/Weltetia/DataParts/Charts/WebService.aspx?GetChartXml={0}&ConsumedConnection={3}&RootChartId={4}&HostURL={5}&ConsumedQuery='+{1}_collabQueryStringifyVal);", this.ID, ChartId, WebURL, URLHelper.QueryStringEncode(consumedConnectionJson), chartPanelRealID,PageURL);
                }
                script.AppendLine();
                script.AppendFormat("{0}.setTransparent(true);", ChartId);
                script.AppendLine();
                script.AppendFormat("{1}.render('{0}');", chartPanel.ClientID, ChartId);
                script.AppendLine();
                script.AppendFormat("CCSP.jQuery('#{0}').css('display','{1}');", this.imgAFilter, "block");
                script.AppendLine();
                script.AppendFormat("CCSP.jQuery('#{0}').css('display','{1}');", this.imgRFilter, "none");
                script.AppendLine();
                script.Append("}");
                script.AppendFormat("CCSP.jQuery('#{0}').show();", this.PanelFilterID);
                script.AppendLine();
            }
            else
            {
                // No dynamic filter: one data URL, with ConsumedConnection only when connections
                // exist, and the filter panel is hidden.
                if (string.IsNullOrEmpty(consumedConnectionJson))
                {
                    script.AppendFormat("{1}.setDataURL('{2}/_layouts/Weltetia/DataParts/Charts/WebService.aspx?GetChartXml={0}&RootChartId={3}&HostURL={4}&ConsumedQuery='+{1}_collabQueryStringifyVal);", this.ID, ChartId, WebURL, chartPanelRealID,PageURL);
                }
                else
                {
                    script.AppendFormat("{1}.setDataURL('{2}/_layouts/Weltetia/DataParts/Charts/WebService.aspx?GetChartXml={0}&ConsumedConnection={3}&RootChartId={4}&HostURL={5}&ConsumedQuery='+{1}_collabQueryStringifyVal);", this.ID, ChartId, WebURL, URLHelper.QueryStringEncode(consumedConnectionJson), chartPanelRealID, PageURL);
                }
                script.AppendLine();
                script.AppendFormat("{0}.setTransparent(true);", ChartId);
                script.AppendLine();
                script.AppendFormat("{1}.render('{0}');", chartPanel.ClientID, ChartId);
                script.AppendLine();
                script.AppendLine();
                script.AppendLine();
                script.AppendFormat("CCSP.jQuery('#{0}').hide();", this.PanelFilterID);
                script.AppendLine();
            }

            // Auto-refresh, when enabled for this web part ID. It records the web part in
            // CC.Var.AutoRefreshParameters, tracks drill-down through the linkeditemopened and
            // linkeditemclosed events, and starts a timer that reloads the chart XML with
            // setXMLUrl. Each tick is skipped while the wizard is active or a drill-down is open,
            // and the dynamic-filter URL is used only when the filter cookie still matches
            // FilterID.
            if (SettingsHelper.GetSettingBoolean(CacheManager.GenerateAutoRefreshEnabledKey(this.ID)))
            {
                script.Append("CC.Var.AutoRefreshParameters.push({ WebPartID: ");
                script.AppendLine();
                script.AppendFormat("'{0}', IsDynamicFilterEnabled: {1}, ChartID: '{2}', IsDrillDownActive: 'false'", ID, configuration.IsDynamicFilterEnabled.ToString().ToLower(), ChartId);
                script.AppendLine();
                script.Append("});");
                script.AppendLine();
                // add drill down tracking
                script.AppendFormat("addEvent('linkeditemopened', {0}, EnterDrillDown.createDelegate({0}, ['{0}']));addEvent('linkeditemclosed', {0}, ExitDrillDown.createDelegate({0}, ['{0}']));",ChartId);
                script.AppendLine();
                script.AppendFormat("var {0}_intervalObject=", ChartId);
                script.AppendLine();
                script.Append("setInterval(function(){ if(!CC.Var.IsWizardActive) {");
                script.AppendLine();
                // Inside the timer the chart object is looked up again by its DOM id; the name is
                // released to null after use, and the closing braces end the nested blocks and the
                // function.
                script.AppendFormat("var {0} = FusionCharts('{1}Chart');", ChartId, ChartPanelID);
                script.AppendLine();
                script.AppendFormat("if ({0}) ", ChartId).Append("{");
                script.AppendLine();
                script.AppendFormat("var index = wspt.ArrayFix.indexOf(Ext.pluck(CC.Var.AutoRefreshParameters, 'WebPartID'), '{0}'); if (index >= 0 && CC.Var.AutoRefreshParameters[index].IsDrillDownActive == 'false')", ID);
                script.AppendLine();
                script.Append("{ if(CC.Var.AutoRefreshParameters[index].IsDynamicFilterEnabled == 'true')");
                script.AppendLine();
                script.Append("{");
                script.AppendLine();
                script.AppendFormat("var {0} = Ext.util.Cookies.get('{0}');", this.ID);
                script.AppendLine();
                script.AppendFormat("if({0}=='{1}')", this.ID, this.FilterID);
                script.AppendLine();
                script.Append("{");
                script.AppendLine();
                script.AppendFormat("{1}.setXMLUrl('{2}/_layouts/Weltetia/DataParts/Charts/WebService.aspx?GetChartXml={0}&IsDynamicFilter={3}&RootChartId={4}&HostURL={5}&ConsumedQuery='+{1}_collabQueryStringifyVal);", this.ID, ChartId, WebURL, this.FilterID, chartPanelRealID, PageURL);
                script.AppendLine();
                script.Append("}");
                script.AppendLine();
                script.Append("else {");
                script.AppendLine();
                script.AppendFormat("{1}.setXMLUrl('{2}/_layouts/Weltetia/DataParts/Charts/WebService.aspx?GetChartXml={0}&RootChartId={3}&HostURL={4}&ConsumedQuery='+{1}_collabQueryStringifyVal);", this.ID, ChartId, WebURL, chartPanelRealID, PageURL);
                script.AppendLine();
                script.Append("}} else {");
                script.AppendLine();
                script.AppendFormat("{1}.setXMLUrl('{2}/_layouts/Weltetia/DataParts/Charts/WebService.aspx?GetChartXml={0}&RootChartId={3}&HostURL={4}&ConsumedQuery='+{1}_collabQueryStringifyVal);", this.ID, ChartId, WebURL, chartPanelRealID, PageURL);
                script.AppendLine();
                script.Append("}");
                script.AppendLine();
                script.AppendFormat("{0} = null;", ChartId);
                script.AppendLine();
                script.Append("}}}},");
                script.AppendLine();
                // The stored interval is in seconds and setInterval takes milliseconds, so a
                // setting of 30 becomes 30000.
                script.AppendFormat(" {0});", SettingsHelper.GetSettingInt32(CacheManager.GenerateIntervalKey(this.ID)) * 1000);
                script.AppendLine();
            }

            // Shows the drill chart-type image only when the configuration allows changing the
            // chart type at runtime.
            script.AppendFormat("CCSP.jQuery('#{0}').css('display','{1}');", this.imgApplyDrillChartType, configuration.DrillDownChangeChartAtRuntime ? "block" : "none");
            script.AppendLine();
            script.AppendLine();
            // Any CCSPEditChartLink inside the #chartPanelContainer ancestor of this chart panel
            // opens the chart editor when clicked.
            script.Append(@"CCSP.jQuery('#" + ChartPanelID + "').parents('#chartPanelContainer').find('a.CCSPEditChartLink').click(function(){" + ScriptUtils.GetShowChartScript(ID, ChartPanelID, SharePointUtils.GetCurrentWebSiteUrl(), imgRFilter, imgAFilter, FilterID, PanelFilterID, lblNoteID, this.EvaluationText, LicensingHelper.GetServerLicenseStatus(this._WeltetiaServerType, CurrentServerStatus)) + "});");
            // Registers the chart with CC_AddFilterScript, passing the web part ID, this control's
            // ClientID, the chart object and a base data URL without filter or connection
            // parameters.
            script.AppendFormat("CC_AddFilterScript('{0}', '{1}', {2}, '{3}/_layouts/Weltetia/DataParts/Charts/WebService.aspx?GetChartXml={0}&RootChartId={4}&HostURL={5}');", ID, ClientID, ChartId, WebURL, chartPanelRealID, PageURL);
            script.AppendLine();

            return script.ToString();

        }

        /// <summary>
        /// Accepts any value that Guid.TryParse can read, including null, which gives false, so
        /// only GUID-shaped cookie values are used as filter IDs.
        /// </summary>
        private static bool IsFilterId(string value)
        {
            Guid parsed;
            return Guid.TryParse(value, out parsed);
        }

        /// <summary>
        /// True only when the provider configuration saved for this web part and filter has at
        /// least one filter operation whose IsDynamicFilter equals filterId. A missing
        /// configuration, no operations or any exception gives false. The result chooses whether
        /// the remove or the apply filter icon is shown first.
        /// </summary>
        private bool DoesFilterIdExist(string webPartId, string filterId)
        {
            ProviderConfiguration providerConfig = null;
            try
            {
                providerConfig = new ProviderConfigurationManager(true).Get(webPartId, webPartId, filterId);
                if (providerConfig != null && providerConfig.FilterOperations != null && providerConfig.FilterOperations.Count > 0)
                {
                    List<Operation> additions = providerConfig.FilterOperations.ToList().ToList().Where(Item => Item.IsDynamicFilter == filterId).ToList();
                    if (providerConfig.FilterOperations.Count > 0)
                    {
                        return additions.Count > 0;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Turns the query-string style Messages value into chart configure calls. The first
        /// character is dropped as the leading separator, then the rest is split on '&amp;' and
        /// each part on '='. For example, "?a=1&amp;b=2" gives configure('a','1') and
        /// configure('b','2'). Every part must contain '=', since element 1 of the split is read
        /// directly, and null or empty input gives an empty string.
        /// </summary>
        private string GetChartMessages(string ChartId, string Messages)
        {
            StringBuilder messagesSB = new StringBuilder();
            if (string.IsNullOrEmpty(Messages))
            {
                return messagesSB.ToString();
            }

            string[] properties = Messages.Substring(1).Split('&');

            foreach (string propValue in properties)
            {
                string[] propValueArr = propValue.Split('=');
                messagesSB.AppendLine();
                messagesSB.AppendFormat("{0}.configure('{1}','{2}');", ChartId, propValueArr[0], propValueArr[1]);
            }
            messagesSB.AppendLine();

            return messagesSB.ToString();
        }
        /// <summary>
        /// The SWF file name is the enum member's name plus ".swf"; a member named X gives "X.swf".
        /// </summary>
        private string GetChartName(ChartType chartType)
        {
            return String.Format("{0}.swf", chartType);
        }
        /// <summary>
        /// Adds a global cc_DataXMLInvalid handler to the page header once per page, keyed by
        /// control ID. It cancels the chart's invalid-data event, then on the next tick disposes
        /// the chart and puts a red, centred message into the chart's parent element.
        /// </summary>
        private void Register_CC_DataXMLInvalidEntry()
        {
            string msgNoDataSource = "This chart could be not rendered. The chart is partially configured / The data source was deleted / You do not have permissions to access such data source.";
            StringBuilder cc_DataXMLInvalidEntry_Script = new StringBuilder();
            cc_DataXMLInvalidEntry_Script.AppendLine();
            cc_DataXMLInvalidEntry_Script.AppendLine("<script type='text/javascript'>");
            cc_DataXMLInvalidEntry_Script.AppendLine("// Handle 'invalid Data' message by disposing existing chart and adding a message");
            cc_DataXMLInvalidEntry_Script.AppendLine("var cc_DataXMLInvalid = function (eo, ao) {");
            cc_DataXMLInvalidEntry_Script.AppendLine("\tvar c = jQuery('#'+eo.sender.id)[0].parentElement.id;");
            cc_DataXMLInvalidEntry_Script.AppendLine("\teo.cancel = true;");
            cc_DataXMLInvalidEntry_Script.AppendLine("\tsetTimeout(function () {");
            cc_DataXMLInvalidEntry_Script.AppendLine("\t\teo.sender.dispose();");
            cc_DataXMLInvalidEntry_Script.Append("\t\tCCSP.jQuery('#' + c).html(\" <div style = 'display: table; #position: relative; overflow: hidden;height: inherit; width: 100%' ><div style = ' #position: absolute; #top: 50%;display: table-cell; vertical-align: middle;' ><div style = ' #position: relative; #top: -50%; text-align: center; color: red; font-size: 8pt; font-family: verdana,arial,helvetica,sans-serif;' >");
            cc_DataXMLInvalidEntry_Script.Append(msgNoDataSource);
            cc_DataXMLInvalidEntry_Script.AppendLine("</div></div></div>\");");
            cc_DataXMLInvalidEntry_Script.AppendLine("\t}, 0);");
            cc_DataXMLInvalidEntry_Script.AppendLine("}");
            cc_DataXMLInvalidEntry_Script.AppendLine("</script>");
            LiteralControl ctrl = new LiteralControl(cc_DataXMLInvalidEntry_Script.ToString()) { ID = "cc_DataXMLInvalidEntry" };
            if (Page.Header.FindControl("cc_DataXMLInvalidEntry") == null)
            {
                Page.Header.Controls.Add(ctrl);
            }

        }
        /// <summary>
        /// The control ID is the file name after the last '/': ".../js/fc/jquery.min.js" gives
        /// "jquery.min.js". It is taken before the build query is appended, so the ID has no query
        /// string. A second path ending in the same file name is therefore treated as already
        /// registered.
        /// </summary>
        private void RegisterHeadScript(string scriptUrl)
        {
            string controlId = scriptUrl.Substring(scriptUrl.LastIndexOf('/') + 1);
            scriptUrl = scriptUrl + ProductBuild;
            LiteralControl ctrl = new LiteralControl(string.Format("<script src='{0}' type='text/javascript'></script>", scriptUrl)) { ID = controlId };
            if (Page.Header.FindControl(controlId) == null)
            {
                Page.Header.Controls.Add(ctrl);
            }
        }
        /// <summary>
        /// Same as the single-path overload, except that finding a header control under the second
        /// path also suppresses the tag.
        /// </summary>
        private void RegisterHeadScript(string scriptUrl, string previousScriptUrl)
        {
            string controlId = scriptUrl.Substring(scriptUrl.LastIndexOf('/') + 1);
            scriptUrl = scriptUrl + ProductBuild;
            LiteralControl ctrl = new LiteralControl(string.Format("<script src='{0}' type='text/javascript'></script>", scriptUrl)) { ID = controlId };
            Control currCtrl = Page.Header.FindControl(controlId);
            Control prevCtrl = Page.Header.FindControl(previousScriptUrl);
            if (currCtrl == null && prevCtrl == null)
            {
                Page.Header.Controls.Add(ctrl);
            }
        }
        /// <summary>
        /// With registerSOD true, the tag does not load the file. It calls SharePoint's RegisterSod
        /// with scriptKey and the versioned URL, so the file loads on demand. With false it falls
        /// back to the plain overload.
        /// </summary>
        private void RegisterHeadScript(string scriptUrl, bool registerSOD, string scriptKey)
        {
            string controlId = scriptUrl.Substring(scriptUrl.LastIndexOf('/') + 1);
            if (registerSOD)
            {
                scriptUrl = scriptUrl + ProductBuild;
                LiteralControl ctrl = new LiteralControl(string.Format("<script type='text/javascript'>RegisterSod('{0}','{1}');</script>", scriptKey, scriptUrl)) { ID = controlId };
                if (Page.Header.FindControl(controlId) == null)
                {
                    Page.Header.Controls.Add(ctrl);
                }
            }
            else
            {
                RegisterHeadScript(scriptUrl);
            }
        }
        /// <summary>
        /// Defines CC_SPVersion, CC_PathLiteral and CC_PageURL as global JavaScript variables, once
        /// per page. RegisterScriptsAndCss calls it first so the scripts that follow can use them.
        /// </summary>
        private void RegisterSPVersionScript()
        {
            StringBuilder scriptText = new StringBuilder();
            scriptText.Append("<script type='text/javascript'>");
            scriptText.AppendLine();
            scriptText.Append(string.Format("var CC_SPVersion = {0};", SharePointUtils.GetSharePointVersion().Major));
            scriptText.AppendLine();
            scriptText.Append(string.Format("var CC_PathLiteral = '{0}';", SharePointUtils.UpdatePath("", "")));
            scriptText.AppendLine();
            scriptText.Append(string.Format("var CC_PageURL = '{0}';", PageURL));
            scriptText.AppendLine();
            scriptText.Append("</script>");
            LiteralControl ctrl = new LiteralControl(scriptText.ToString()) { ID = "CCSPVersionScript" };
            if (Page.Header.FindControl("CCSPVersionScript") == null)
            {
                Page.Header.Controls.Add(ctrl);
            }
        }
        /// <summary>
        /// Adds a stylesheet link keyed by file name, like the script helpers. The versioned URL is
        /// resolved through ResolveUrl, and an empty media value becomes "all".
        /// </summary>
        private void RegisterCssFile(string cssFileUrl, string media)
        {
            string controlId = cssFileUrl.Substring(cssFileUrl.LastIndexOf('/') + 1);
            cssFileUrl = cssFileUrl + ProductBuild;
            HtmlLink link = new HtmlLink() { ID = controlId };
            link.Attributes.Add("type", "text/css");
            link.Attributes.Add("rel", "stylesheet");
            link.Href = link.ResolveUrl(cssFileUrl);
            if (string.IsNullOrEmpty(media))
            {
                media = "all";
            }
            link.Attributes.Add("media", media);
            if (Page.Header.FindControl(controlId) == null)
            {
                Page.Header.Controls.Add(link);
            }
        }
        /// <summary>
        /// Same as the two-argument overload, except that finding a header control under the second
        /// path also suppresses the link.
        /// </summary>
        private void RegisterCssFile(string cssFileUrl, string previousCssFileUrl, string media)
        {
            string controlId = cssFileUrl.Substring(cssFileUrl.LastIndexOf('/') + 1);
            cssFileUrl = cssFileUrl + ProductBuild;
            HtmlLink link = new HtmlLink() { ID = controlId };
            link.Attributes.Add("type", "text/css");
            link.Attributes.Add("rel", "stylesheet");
            link.Href = link.ResolveUrl(cssFileUrl);
            if (string.IsNullOrEmpty(media))
            {
                media = "all";
            }
            link.Attributes.Add("media", media);
            Control currCtrl = Page.Header.FindControl(controlId);
            Control prevCtrl = Page.Header.FindControl(previousCssFileUrl);
            if (currCtrl == null && prevCtrl == null)
            {
                Page.Header.Controls.Add(link);
            }
        }
        /// <summary>
        /// Builds browser code that fits the chart panel into the web part height. The chart height
        /// is that height minus the filter panel height, the activation label height when visible,
        /// and the edit container height plus 6. For example, a height of "500px", a 20-pixel
        /// filter bar, a hidden label and an empty edit container give 500 - (20 + 0 + 6) = 474.
        /// The label is then moved to sit below those parts. Variables are named after client IDs,
        /// so each web part's names stay apart.
        /// </summary>
        private string GetHeightScript(ChartConfiguration configuration)
        {
            StringBuilder heightScript = new StringBuilder();
            heightScript.Append(Environment.NewLine);
            heightScript.Append("{" + Environment.NewLine);
            if (configuration != null)
            {
                if (configuration.IsDynamicFilterEnabled || configuration.DrillDownChangeChartAtRuntime)
                {
                    // With either toolbar enabled, the filter panel height measured in the browser
                    // is raised to at least 16 pixels; a measured 10 becomes 16.
                    heightScript.AppendFormat(" var {0}_height = CCSP.jQuery('#{0}').height();", this.PanelFilterID);
                    heightScript.Append(Environment.NewLine);
                    heightScript.AppendFormat("{0}_height = {0}_height < 16 ? 16 :{0}_height;", this.PanelFilterID);
                }
                else
                {
                    heightScript.AppendFormat("var {0}_height = 0;", this.PanelFilterID);
                }
            }
            else
            {
                heightScript.AppendFormat("var {0}_height = 0;", this.PanelFilterID);
            }
            heightScript.Append(Environment.NewLine);
            if (labelActivation.Visible)
            {
                heightScript.AppendFormat("var {0}_height = CCSP.jQuery('#{0}').height();", this.labelActivationID);
            }
            else
            {
                heightScript.AppendFormat("var {0}_height = 0;", this.labelActivationID);
            }

            heightScript.AppendFormat("var {0}_height = CCSP.jQuery('#{0}').height() + 6;", this.EditChartContainerID);
            heightScript.Append(Environment.NewLine);
            // Unit.Parse reads the numeric part of Height, so "500px" contributes 500 to the
            // subtraction.
            heightScript.AppendFormat("var {0}_height = {3}-({1}_height + {2}_height + {4}_height);", this.ChartPanelID, this.PanelFilterID, this.labelActivationID, Unit.Parse(this.Height).Value.ToString(), this.EditChartContainerID);
            heightScript.Append(Environment.NewLine);
            heightScript.AppendFormat("CCSP.jQuery('#{0}').height({0}_height);", this.ChartPanelID);
            heightScript.Append(Environment.NewLine);
            heightScript.AppendFormat("CCSP.jQuery('#{0}').css('top',{1}_height + {2}_height + {3}_height);", this.labelActivationID, this.ChartPanelID, this.PanelFilterID, this.EditChartContainerID);
            heightScript.Append(Environment.NewLine);
            heightScript.AppendLine();
            heightScript.Append(" }");
            heightScript.Append(Environment.NewLine);
            return heightScript.ToString();
        }
        /// <summary>
        /// Callback for each parameter provider. It takes the first provider whose first consumer
        /// field name is a key in the received dictionary, using one of the three known transformer
        /// types. It adds a single-valued entry holding the provider field, the consumer field and
        /// the value as a string, or null when the value is null. An empty dictionary or an unknown
        /// provider type adds nothing, but the call still counts.
        /// </summary>
        private void AppendWebPartConnectionFilter(object data)
        {
            bool filterFound = false;
            IWebPartParameters currentParameterProvider = null;
            _filterFields = (IDictionary)data;
            ConnectionInformation connectionInfo = null;
            if (_parameterProviders != null && _parameterProviders.Count > 0)
            {
                if (_filterFields != null && _filterFields.Keys.Count > 0)
                {
                    foreach (IWebPartParameters parameterProvider in _parameterProviders)
                    {
                        switch (parameterProvider.GetType().Name)
                        {
                            case "SPRowToParametersTransformer":
                                SPRowToParametersTransformer rowParamTran = (SPRowToParametersTransformer)parameterProvider;
                                if (_filterFields.Contains(rowParamTran.ConsumerFieldNames[0]))
                                {
                                    currentParameterProvider = parameterProvider;
                                    filterFound = true;
                                }

                                break;
                            case "RowToParametersTransformer":
                                RowToParametersTransformer rowParamTran1 = (RowToParametersTransformer)parameterProvider;
                                if (_filterFields.Contains(rowParamTran1.ConsumerFieldNames[0]))
                                {
                                    currentParameterProvider = parameterProvider;
                                    filterFound = true;
                                }
                                break;
                            case "TransformableFilterValuesToParametersTransformer":
                                TransformableFilterValuesToParametersTransformer filterTransformer = (TransformableFilterValuesToParametersTransformer)parameterProvider;
                                if (_filterFields.Contains(GetConsumerFieldName(filterTransformer)))
                                {
                                    currentParameterProvider = parameterProvider;
                                    filterFound = true;
                                }
                                break;
                            default:
                                break;
                        }
                        if (filterFound)
                        {
                            break;
                        }
                    }

                    // currentParameterProvider is set only in the three matching cases, and each
                    // of those cases builds connectionInfo below, so the Add after the switch
                    // receives an object.
                    if (currentParameterProvider != null)
                    {
                        switch (currentParameterProvider.GetType().Name)
                        {
                            case "SPRowToParametersTransformer":
                                SPRowToParametersTransformer rowParamTran = (SPRowToParametersTransformer)currentParameterProvider;
                                if (_filterFields[rowParamTran.ConsumerFieldNames[0]] != null)
                                {
                                    connectionInfo = new ConnectionInformation(rowParamTran.ProviderFieldNames[0],
                                                                    rowParamTran.ConsumerFieldNames[0],_filterFields[rowParamTran.ConsumerFieldNames[0]].ToString(),
                                                                    ConnectionInformation.ConnectionType.SingleValued, null);
                                }
                                else
                                {
                                    connectionInfo = new ConnectionInformation(rowParamTran.ProviderFieldNames[0], rowParamTran.ConsumerFieldNames[0], null,
                                                                    ConnectionInformation.ConnectionType.SingleValued, null);
                                }
                                break;
                            case "RowToParametersTransformer":
                                RowToParametersTransformer rowParamTran1 = (RowToParametersTransformer)currentParameterProvider;
                                if (_filterFields[rowParamTran1.ConsumerFieldNames[0]] != null)
                                {
                                    connectionInfo = new ConnectionInformation(rowParamTran1.ProviderFieldNames[0],
                                                        rowParamTran1.ConsumerFieldNames[0], _filterFields[rowParamTran1.ConsumerFieldNames[0]].ToString(),
                                                        ConnectionInformation.ConnectionType.SingleValued, null);
                                }
                                else
                                {
                                    connectionInfo = new ConnectionInformation(rowParamTran1.ProviderFieldNames[0], rowParamTran1.ConsumerFieldNames[0], null,
                                                                    ConnectionInformation.ConnectionType.SingleValued, null);
                                }
                                break;
                            case "TransformableFilterValuesToParametersTransformer":
                                TransformableFilterValuesToParametersTransformer filterTransformer = (TransformableFilterValuesToParametersTransformer)currentParameterProvider;
                                string providerName = GetProviderFieldName(filterTransformer);
                                string consumerName = GetConsumerFieldName(filterTransformer);
                                if (_filterFields[consumerName] != null)
                                {
                                    connectionInfo = new ConnectionInformation(providerName,
                                                        consumerName,
                                                        _filterFields[consumerName].ToString(), ConnectionInformation.ConnectionType.SingleValued, null);
                                }
                                else
                                {
                                    connectionInfo = new ConnectionInformation(providerName, consumerName, null, ConnectionInformation.ConnectionType.SingleValued, null);
                                }
                                break;
                            default:
                                break;
                        }

                        _webPartConnectionFilters.Add(connectionInfo);
                    }
                }

                // With three parameter providers, the third callback reloads the configuration and
                // registers the startup script with every collected filter, including the
                // multi-value entries added in PreRenderWebPart.
                webPartConnectionCounter = webPartConnectionCounter + 1;
                if (webPartConnectionCounter == this._parameterProviders.Count)
                {
                    ChartConfiguration chartConfiguration = new ChartConfigurationManager(true).Get(this.ID);

                    this.Page.ClientScript.RegisterStartupScript(GetType(), string.Format("{0}_chartStartUpScript", this.ID), GenerateChartStartUpScript(chartConfiguration, _webPartConnectionFilters), true);
                }
            }
        }
        /// <summary>
        /// Only the first mapped field name of a transformer is used, both here and in
        /// GetConsumerFieldName.
        /// </summary>
        private string GetProviderFieldName(TransformableFilterValuesToParametersTransformer filterTranformer)
        {
            return filterTranformer.ProviderFieldNames[0];
        }
        private string GetConsumerFieldName(TransformableFilterValuesToParametersTransformer filterTranformer)
        {
            return filterTranformer.ConsumerFieldNames[0];
        }
        /// <summary>
        /// Called by the table provider with its rows; the rows, the provider schema and this web
        /// part ID are handed to TableConsumerHelper, which stores the processed data.
        /// </summary>
        private void GetTableData(object tableData)
        {
            TableConsumerHelper.ProcessAndStoreTableData((ICollection)tableData, _tableProvider.Schema, this.ID);
        }

        #region Connection Consumer

        /// <summary>
        /// Multivalue connection interface
        /// </summary>
        /// <param name="provider"></param>
        [ConnectionConsumer("Multiple Value Filter", "CCSPMultiConnectionFilter", AllowsMultipleConnections = true)]
        public void SetMultiValuedConnectionInterface(IFilterValues provider)
        {
            // Blocked connections are ignored before anything is stored. Otherwise every chart
            // column, or only the viewed columns when AllowAllFieldsForConnection is "false" in
            // any letter case, is offered as a multi-value parameter named by its title, or by its
            // column name when the title is empty. Any exception, such as a null configuration, is
            // swallowed; the finally block still gives the provider the list, possibly empty, and
            // keeps the provider.
            if (IsConsumerConnectionBlocked(provider))
            {
                return;
            }
            if (provider != null)
            {
                List<ConsumerParameter> consumerParamList = new List<ConsumerParameter>();
                try
                {
                    IList<DataColumnDefinition> dataColumnDefinitions;
                    IDataProvider dataProvider = ProviderManager.GetProvider(this.ID, this.ID, string.Empty);
                    ChartConfiguration chartConfiguration = new ChartConfigurationManager(true).Get(this.ID);
                    if (!string.IsNullOrEmpty(chartConfiguration.AllowAllFieldsForConnection) && chartConfiguration.AllowAllFieldsForConnection.Equals("false", StringComparison.OrdinalIgnoreCase))
                    {
                        dataColumnDefinitions = dataProvider.GetColumnsToView(chartConfiguration, false);
                    }
                    else
                    {
                        dataColumnDefinitions = dataProvider.GetColumns();
                    }
                    foreach (DataColumnDefinition column in dataColumnDefinitions)
                    {
                        if (string.IsNullOrEmpty(column.Title))
                        {
                            consumerParamList.Add(new ConsumerParameter(column.ColumnName,ConsumerParameterCapabilities.SupportsMultipleValues));
                        }
                        else
                        {
                            consumerParamList.Add(new ConsumerParameter(column.Title, ConsumerParameterCapabilities.SupportsMultipleValues));
                        }

                    }
                }
                catch { }
                finally
                {
                    provider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(consumerParamList));
                    MultiConnectionFilterProviders.Add(provider);
                }
            }
        }
        /// <summary>
        /// Single Value connection intercaace
        /// </summary>
        /// <param name="provider"></param>
        [ConnectionConsumer("Single Value Filter", "CCSPConnectionFilter", AllowsMultipleConnections = true)]
        public void SetConnectionInterface(IWebPartParameters provider)
        {
            // Same blocking and column selection as the multi-value consumer, but each column
            // becomes a schema property typed from its DataType string. The finally block sets the
            // consumer schema even when building it failed, and adds the provider so
            // AppendWebPartConnectionFilter will wait for its callback.
            if (IsConsumerConnectionBlocked(provider))
            {
                return;
            }
            CustomProperties properties = new CustomProperties();
            try
            {
                IList<DataColumnDefinition> dataColumnDefinitions;
                IDataProvider dataProvider = ProviderManager.GetProvider(this.ID, this.ID, string.Empty);
                ChartConfiguration chartConfiguration = new ChartConfigurationManager(true).Get(this.ID);
                if (!string.IsNullOrEmpty(chartConfiguration.AllowAllFieldsForConnection) && chartConfiguration.AllowAllFieldsForConnection.Equals("false", StringComparison.OrdinalIgnoreCase))
                {
                    dataColumnDefinitions = dataProvider.GetColumnsToView(chartConfiguration, false);
                }
                else
                {
                    dataColumnDefinitions = dataProvider.GetColumns();
                }
                foreach (DataColumnDefinition colDef in dataColumnDefinitions)
                {
                    if (string.IsNullOrEmpty(colDef.Title))
                    {
                        properties.Add(new CustomProperty(colDef.ColumnName, Type.GetType(colDef.DataType)));
                    }
                    else
                    {
                        properties.Add(new CustomProperty(colDef.Title, Type.GetType(colDef.DataType)));
                    }
                }
            }
            catch
            {
            }
            finally
            {
                provider.SetConsumerSchema(properties.GetProperties(new Attribute[0]));
                this._parameterProviders.Add(provider);
            }
        }
        /// <summary>
        /// Table RowProvider connection interface
        /// </summary>
        /// <param name="provider"></param>
        [ConnectionConsumer("Table Data", "CCSPTableConsumer")]
        public void SetConnectionInterface(IWebPartTable provider)
        {
            // Kept until PreRenderWebPart, which asks this provider for rows.
            this._tableProvider = provider;
        }
        /// <summary>
        /// Only the two filter transformer types are checked, by exact type. When the server status
        /// is not OnTrial, a filter-values transformer with no mapped consumer parameter and a
        /// parameters transformer with no consumer field names are rejected. Every other provider
        /// type is accepted.
        /// </summary>
        private bool IsConsumerConnectionBlocked(object provider)
        {
            bool returnVal = false;
            if (provider.GetType().Equals(typeof(TransformableFilterValuesToFilterValuesTransformer)))
            {
                TransformableFilterValuesToFilterValuesTransformer filterTransformer = provider as TransformableFilterValuesToFilterValuesTransformer;
                if (this.CurrentServerStatus != WeltetiaServerStatus.OnTrial && string.IsNullOrEmpty(filterTransformer.MappedConsumerParameterName))
                {
                    returnVal = true;
                }
            }
            else if (provider.GetType().Equals(typeof(TransformableFilterValuesToParametersTransformer)))
            {
                TransformableFilterValuesToParametersTransformer multiTransofmer = provider as TransformableFilterValuesToParametersTransformer;
                if (this.CurrentServerStatus != WeltetiaServerStatus.OnTrial && multiTransofmer.ConsumerFieldNames.Count() == 0)
                {
                    returnVal = true;
                }
            }
            return returnVal;
        }

        #endregion

        #endregion
    }
}
