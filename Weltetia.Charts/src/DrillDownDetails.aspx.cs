/*
 * Builds a drill-down chart page. On pre-render it adds the chart script tags to the page header,
 * reads the web part id from the request and loads that part's saved chart configuration. It then
 * registers a startup script that creates a FusionCharts object whose data comes from a web
 * service URL carrying the drill-down query values. If the id or the configuration is missing,
 * only the scripts are added. The panels found in OnInit supply the client ids that the script
 * renders into. The export widget is added for every browser except iPhone and iPad.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Weltetia.Charts.DAL.Charts;
using Weltetia.Charts.DAL.Managers;
using Weltetia.Common.Utils;
using Microsoft.SharePoint.WebControls;

public class DrillDownDetails : LayoutsPageBase
{
    protected Panel _chartPanel;
    protected Panel _chartExportPanel;
    private string _webPartId;


    protected override void OnInit(EventArgs e)
    {
       base.OnInit(e);
       _chartPanel = (Panel)FindControl("_chartPanel");
       // The export panel's markup id is "_chartPanelChartExport", which differs from the field
       // name.
       _chartExportPanel = (Panel)FindControl("_chartPanelChartExport");
    }

    protected override void OnPreRender(EventArgs e)
    {
        base.OnPreRender(e);
        RegisterScriptsAndCss();
        _webPartId = Request["webpartid"];
        if (_webPartId == null)
        {
            return;
        }

        // A missing configuration ends the page without a startup script, so no chart is drawn.
        var m = new ChartConfigurationManager(true);
        var configuration = m.Get(_webPartId);
        if (configuration == null)
        {
            return;
        }

        Page.ClientScript.RegisterStartupScript(this.GetType(), "chartStartUpScript", GenerateChartStartUpScript(configuration), true);
    }

    private string GenerateChartStartUpScript(ChartConfiguration configuration)
    {

        var labelValue = Request["label"];
        var valueValue = Request["value"];
        var seriesValue = Request["series"];
        var getDrillDownGroupingValue = Request["isGetDrillDownGrouping"];

        var sb = new System.Text.StringBuilder();
        // Doubled braces emit literal JavaScript braces. The DOM id is the panel's client id plus
        // "Chart", and IsFlashRender picks the "Flash" or "JavaScript" renderer.
        sb.AppendFormat("var chart = new FusionCharts('{0}/{1}{2}', '{3}Chart', {4}, {5}, '0', '1', {{renderer:'{6}'}});",
            SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/SWF", "_layouts"),
            GetChartName(configuration.Type),
            configuration.Messages,
            _chartPanel.ClientID,
            configuration.Width,
            configuration.Height,
            configuration.IsFlashRender ? "Flash" : "JavaScript");
        // Label, value and series are encoded first so that characters such as & do not split the
        // inner query. The whole URL is then encoded again to pass as one argument. For example,
        // "A&B" becomes "A%26B", and the outer pass turns it into "A%2526B".
        sb.AppendFormat("chart.setDataURL('{0}');",
            HttpUtility.UrlEncode(string.Format("{0}/_layouts/Weltetia/DataParts/Charts/WebService.aspx?method=GetDrillDownChartXml&webPartId={1}&label={2}&value={3}&series={4}&isGetDrillDownGrouping={5}&HostURL={6}",
                                    SharePointUtils.GetCurrentWebSiteUrl(),
                                    _webPartId,
                                    HttpUtility.UrlEncode(labelValue),
                                    HttpUtility.UrlEncode(valueValue),
                                    HttpUtility.UrlEncode(seriesValue),
                                    getDrillDownGroupingValue,
                                    Request["HostURL"]
                                    )));
        sb.AppendFormat("chart.setTransparent(true);");
        sb.AppendFormat("chart.render('{0}');", _chartPanel.ClientID);

        // A null user agent is treated as empty, so the export object is still rendered.
        string userAgent = (Page.Request.UserAgent ?? string.Empty).ToLowerInvariant();
        if (!userAgent.Contains("iphone") && !userAgent.Contains("ipad"))
        {
            sb.AppendFormat("var exportChart = new FusionChartsExportObject('{0}Export', '{1}/FCExporter.swf');", configuration.WebPartId, SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/SWF", "_layouts"));
            sb.AppendFormat("exportChart.componentAttributes = {{ width: '120', height: '40' }};");
            sb.AppendFormat("exportChart.render('{0}');", _chartExportPanel.ClientID);
        }

        return sb.ToString();
    }


    private static string GetChartName(ChartType chartType)
    {
        // Interpolating the enum uses its name. An undefined numeric value yields the digits
        // instead, for example "7.swf".
        return $"{chartType}.swf";
    }

    /// <summary>
    /// Each script is paired with an alternate FusionCharts path, so a copy already loaded from
    /// either location is not added again.
    /// </summary>
    private void RegisterScriptsAndCss()
    {
        RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/js/fc/jquery.min.js", "_layouts"), SharePointUtils.UpdatePath("/_layouts/FusionCharts/js/fc/jquery.min.js", "_layouts"));
        RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/js/fc/highcharts.js", "_layouts"), SharePointUtils.UpdatePath("/_layouts/FusionCharts/js/fc/highcharts.js", "_layouts"));
        RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/js/fc/fusioncharts.js", "_layouts"), SharePointUtils.UpdatePath("/_layouts/FusionCharts/js/fc/fusioncharts.js", "_layouts"));
        RegisterHeadScript(SharePointUtils.UpdatePath("/_layouts/Weltetia/DataParts/Charts/js/fc/FusionChartsExportComponent.js", "_layouts"), SharePointUtils.UpdatePath("/_layouts/FusionCharts/js/fc/FusionChartsExportComponent.js", "_layouts"));
    }

    private void RegisterHeadScript(string scriptUrl)
    {
        var script = new LiteralControl($"<script src='{scriptUrl}' type='text/javascript'></script>");
        Page.Header.Controls.Add(script);
    }

    /// <summary>
    /// The URL doubles as the control ID, which lets later calls find this tag. The tag is added
    /// only when neither this URL nor the alternate URL is already in the header.
    /// </summary>
    private void RegisterHeadScript(string scriptUrl, string previousScriptUrl)
    {
        var script = new LiteralControl($"<script src='{scriptUrl}' type='text/javascript'></script>")
        {
            ID = scriptUrl
        };
        var control = Page.Header.FindControl(scriptUrl);
        var previousControl = Page.Header.FindControl(previousScriptUrl);
        if (control == null && previousControl == null)
        {
            Page.Header.Controls.Add(script);
        }
    }

    /// <summary>
    /// Null or empty media falls back to "all", and ResolveUrl expands a "~" path relative to the
    /// link control.
    /// </summary>
    private void RegisterCssFile(string cssFileUrl, string media)
    {
        var link = new HtmlLink();
        link.Attributes.Add("type", "text/css");
        link.Attributes.Add("rel", "stylesheet");
        link.Href = link.ResolveUrl(cssFileUrl);
        if (string.IsNullOrEmpty(media))
        {
            media = "all";
        }
        link.Attributes.Add("media", media);
        Page.Header.Controls.Add(link);
    }
}
