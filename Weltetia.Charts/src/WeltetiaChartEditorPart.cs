/*
 * Builds the chart web part's settings pane from a user control template, wiring two buttons to
 * dialog scripts and four caching and auto-refresh fields to per-web-part settings. CreateControls
 * loads the template, finds its controls by ID and adds a script that toggles the refresh fields
 * and limits the number boxes to numeric keys. Without permission it shows a localized message
 * instead. LoadData sets each button's onclick, using a trial-expired window when the license
 * counts as expired, and fills the fields from settings. ApplyChanges writes the fields back under
 * the same keys. Both call EnsureChildControls first and skip all work without permission, because
 * the fields exist only when CreateControls took the permitted branch.
 */
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Weltetia.Charts.Business;
using CacheManager = Weltetia.Charts.Business.CacheManager;
using Weltetia.Charts.DAL;
using Weltetia.Charts.Utils;
using Dev.SharePoint.Base.EditorParts;
using Weltetia.Common.Security;
using Weltetia.Common.Utils;
using Weltetia.Data.Sources.Base;
using Weltetia.Licensing;
using Weltetia.Common;
using Weltetia.Licensing.Base;
using Microsoft.SharePoint.Administration;

namespace Weltetia.Charts
{
  public class WeltetiaChartEditorPart : EditorPartBase<WeltetiaChartWebPart>
  {
    #region Class properties

    #region aspxControls

    /// <summary>
    /// The loaded template; the fields below are looked up inside it rather than created here.
    /// </summary>
    private UserControl ctrl;
    private HtmlInputButton btnStartDialog;
    private HtmlInputButton btnStartImport;
    private Panel pnlFilter;
    private CheckBox cbxEnableCaching, cbxEnableAutoUpdate;
    private TextBox txtCacheDuration, txtRefreshInterval;
    private Label lblRefreshInterval;

    protected Panel pnlDrillChartType;
    private DropDownList ddlCol;
    #endregion EditorPartFields
    #endregion //Class properties

    #region Constructors

    public WeltetiaChartEditorPart(string parentID)
      : base(parentID)
    {
      Title = "Settings";
    }

    #endregion //Constructors



    public string ddlClientID
    {
      get
      {
        EnsureChildControls();
        return ddlCol.ClientID;
      }
    }

    /// <summary>
    /// Evaluated once per instance as a field initializer, so the template path is fixed before
    /// CreateControls runs.
    /// </summary>
    private string PathToControl =
      SharePointUtils.UpdatePath(
          "~/_CONTROLTEMPLATES/Weltetia/DataParts/Charts/WeltetiaChartsEditor.ascx", "_CONTROLTEMPLATES");

    #region Override methods

    public override void CreateControls()
    {
      // This same check guards LoadData and ApplyChanges, which keeps them from touching fields
      // that this branch never assigned.
      if (SecurityManager.HasPermissions())
      {
        //create controls from our ascx
        ctrl = (UserControl)Page.LoadControl(PathToControl);

        // The IDs must match the template. A missing control makes FindControl return null, and
        // the script step below then fails on its ClientID; a control of another type throws
        // InvalidCastException at the cast.
        btnStartDialog = (HtmlInputButton)ctrl.FindControl("btnStartDialog");
        btnStartImport = (HtmlInputButton)ctrl.FindControl("btnStartImport");
        pnlFilter = (Panel)ctrl.FindControl("pnlFilter");
        pnlDrillChartType = (Panel)ctrl.FindControl("pnlDrillChartType");
        cbxEnableCaching = (CheckBox)ctrl.FindControl("cbxEnableCaching");
        txtCacheDuration = (TextBox)ctrl.FindControl("txtCacheDuration");
        cbxEnableAutoUpdate = (CheckBox)ctrl.FindControl("cbxEnableAutoUpdate");
        txtRefreshInterval = (TextBox)ctrl.FindControl("txtRefreshInterval");
        lblRefreshInterval = (Label)ctrl.FindControl("lblRefreshInterval");

        // The template is added before any ClientID is read, because a ClientID is derived from
        // the naming containers above the control.
        Controls.Add(ctrl);


        var scriptBlock = new StringBuilder();
        scriptBlock.Append("<script type='text/javascript'>");
        // The first call runs once at page load to set the initial state. The checkboxes are then
        // bound with Ext's createDelegate, which fixes both the scope and the argument list:
        // caching box, auto-update box, interval box, interval label, and a flag that is 'true'
        // for the caching box and 'false' for the auto-update box.
        scriptBlock.AppendFormat("EnableDisableAutoRefresh('{0}', '{1}', '{2}', '{3}', 'true');" +
                                 "Ext.get('{0}').on('click', EnableDisableAutoRefresh.createDelegate(Ext.get('{0}'), " +
                                 "['{0}', '{1}', '{2}', '{3}', 'true']));" +
                                 "Ext.get('{1}').on('click', EnableDisableAutoRefresh.createDelegate(Ext.get('{1}'), " +
                                 "['{0}', '{1}', '{2}', '{3}', 'false']));",
                                cbxEnableCaching.ClientID, cbxEnableAutoUpdate.ClientID, txtRefreshInterval.ClientID, lblRefreshInterval.ClientID);
        // Both duration and interval boxes get the same keydown filter, so only key entry is
        // limited on the client; the server stores whatever text arrives.
        scriptBlock.AppendFormat("CCSP.jQuery(\"#{0}\").bind('keydown', DisableNonNumericValue); " +
                                 "CCSP.jQuery(\"#{1}\").bind('keydown', DisableNonNumericValue);", txtCacheDuration.ClientID, txtRefreshInterval.ClientID);
        scriptBlock.Append("</script>");
        // A Literal renders its text unencoded, so the script tag reaches the page as markup after
        // the template.
        var scriptLiteral = new Literal();
        scriptLiteral.Text = scriptBlock.ToString();
        Controls.Add(scriptLiteral);
      }
      else
      {
        var lblMessageUnabletoapply = new Label();
        lblMessageUnabletoapply.Text = ChartsLocalizationHelper.Settings.GetLocalizedString("WP_Charts_NoPermissionToeditWebPart");
        Controls.Add(lblMessageUnabletoapply);
      }

    }

    /// <summary>
    /// Settings are keyed by WebPartToEdit.ID rather than the webPart argument, matching the keys
    /// that LoadData reads. Duration and interval are stored as the raw text box strings.
    /// </summary>
    public override void ApplyChanges(WeltetiaChartWebPart webPart)
    {
      EnsureChildControls();
      if (SecurityManager.HasPermissions())
      {
        SettingsHelper.SetSetting(CacheManager.GenerateEnabledKey(WebPartToEdit.ID), cbxEnableCaching.Checked);
        SettingsHelper.SetSetting(CacheManager.GenerateDurationKey(WebPartToEdit.ID), txtCacheDuration.Text);
        SettingsHelper.SetSetting(CacheManager.GenerateAutoRefreshEnabledKey(WebPartToEdit.ID), cbxEnableAutoUpdate.Checked);
        SettingsHelper.SetSetting(CacheManager.GenerateIntervalKey(WebPartToEdit.ID), txtRefreshInterval.Text);
      }
    }



    public override void LoadData(WeltetiaChartWebPart webPart)
    {
      EnsureChildControls();
      if (SecurityManager.HasPermissions())
      {
        // The license type and status are both looked up for the local server's ID; the status
        // selects the branch, and the two values are combined for the chart dialog.
        var licenceType = LicensingHelper.CheckServerType(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaCharts);
        var licenceStatus = LicensingHelper.CheckServerStatus(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaCharts);
        var expDays = LicensingHelper.GetWizardEvaluationTitle(SPServer.Local.Id.ToString(), WeltetiaProductType.WeltetiaCharts);

        if (LicensingHelper.isLicenseExpired(licenceStatus))
        {
          // An expired license replaces the wizard with a trial-expired window that names the menu
          // and passes wizard value 1.
          btnStartDialog.Attributes.Add("onclick", ScriptUtils.GetShowTrialExpiredWindow("WPMenuEdit", (int)WeltetiaWizardType.DataFormWizard));
        }
        else
        {
          // The chart dialog receives the web part's client element IDs, the current site URL, the
          // evaluation title and the combined license status.
          btnStartDialog.Attributes.Add("onclick",
            ScriptUtils.GetShowChartScript(webPart.ID,
                                           webPart.ChartPanelID,
                                           SharePointUtils.GetCurrentWebSiteUrl(),
                                           webPart.imgRFilter,
                                           webPart.imgAFilter,
                                           webPart.FilterID,
                                           webPart.PanelFilterID,
                                           webPart.lblNoteID,
                                           expDays,
                                           LicensingHelper.GetServerLicenseStatus(licenceType,
                                                                                  licenceStatus)));
        }

        if (LicensingHelper.isLicenseExpired(licenceStatus))
        {
          btnStartImport.Attributes.Add("onclick", ScriptUtils.GetShowTrialExpiredWindow("WPMenuImport", (int)WeltetiaWizardType.DataFormWizard));
        }
        else
        {
          btnStartImport.Attributes.Add("onclick",
                                        ScriptUtils.GetShowImporterChartScript(webPart.ID,
                                                                               webPart.ChartPanelID,
                                                                               SharePointUtils.GetCurrentWebSiteUrl(),
                                                                               webPart.imgRFilter,
                                                                               webPart.FilterID,
                                                                               webPart.imgAFilter,
                                                                               webPart.lblNoteID));
        }
        // The values are read back with the same generated keys that ApplyChanges used. The two
        // integers are turned into text for their boxes.
        cbxEnableCaching.Checked = SettingsHelper.GetSettingBoolean(CacheManager.GenerateEnabledKey(WebPartToEdit.ID));
        txtCacheDuration.Text = SettingsHelper.GetSettingInt32(CacheManager.GenerateDurationKey(WebPartToEdit.ID)).ToString();
        cbxEnableAutoUpdate.Checked = SettingsHelper.GetSettingBoolean(CacheManager.GenerateAutoRefreshEnabledKey(WebPartToEdit.ID));
        txtRefreshInterval.Text = SettingsHelper.GetSettingInt32(CacheManager.GenerateIntervalKey(WebPartToEdit.ID)).ToString();
      }
    }
    #endregion //Override methods
  }
}
