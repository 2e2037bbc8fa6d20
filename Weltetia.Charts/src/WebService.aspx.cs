/*
 * Serves a request-driven endpoint. OnInit reads an operation name, hands it to the matching
 * WebService method with arguments taken from the request, and writes the returned string to the
 * response as JSON, XML, HTML or a file attachment. Any exception raised inside the dispatch is
 * logged under the best web part ID that can be found and returned as a serialized InfoResponse.
 * The remaining helpers read single request values, write UTF-8 responses, strip unsafe characters
 * from download file names and build two license XML exports from pipe-delimited text lines. Every
 * response path clears the response, writes it, then flushes and closes the output within the same
 * call.
 */
using System;
using System.Web;
using System.Web.UI;
using Weltetia.Charts.Business;
using Weltetia.Charts.Business.Helpers;
using Weltetia.Charts.Business.ProviderResponse;
using Weltetia.Charts.Utils;
using System.Xml;
using System.IO;
using System.Data.Common;
using System.Data.SqlClient;
using Weltetia.Charts.Logs;
using Weltetia.Licensing;
using Weltetia.Charts.DAL;
using Weltetia.Charts.DAL.Managers;
using Weltetia.Common.Utils;

namespace Weltetia.Charts
{
    public partial class WebServicePage : System.Web.UI.Page
    {
        /// <summary>
        /// Holds the last non-empty ID returned by GetWebPartId for this page instance. The catch
        /// blocks fall back to it when both the fresh lookup and the ID captured at the start are
        /// empty.
        /// </summary>
        private string webPartIdProp;
        protected override void OnInit(System.EventArgs e)
        {
            base.OnInit(e);

            // Read before the try block so both catch blocks still have a fallback ID. The call
            // also seeds webPartIdProp.
            string webPartID = GetWebPartId();
            WebService service = new WebService();
            // If the request carries a non-empty GetChartXml value, the method resolves to
            // GetChartXml whatever the method field says.
            string method = GetMethod();

            try
            {
                // Each case reads its own arguments and passes the service result to
                // CreateResponse (application/json unless another content type is given) or to
                // DownloadFile. The response is already written and closed when the case breaks.
                switch (method)
                {
                    case "GetSites":
                        CreateResponse(service.GetSites(GetWebAppId()));
                        break;
                    case "GetWebApplication":
                        CreateResponse(service.GetWebApplication());
                        break;
                    case "GetSubSites":
                        CreateResponse(service.GetSubSites());
                        break;
                    case "GetSubWebs":
                        CreateResponse(service.GetSubWebs(GetSiteID()));
                        break;
                    case "GetProviderTypes":
                        CreateResponse(service.GetProviderTypes());
                        break;
                    case "GetProviderNames":
                        CreateResponse(service.GetProviderNames(GetWebPartId()));
                        break;
                    case "GetEntities":
                        CreateResponse(service.GetEntities(GetWebPartId(), GetName()));
                        break;
                    case "GetViews":
                        CreateResponse(service.GetViews(GetWebPartId(), GetName()));
                        break;
                    case "SaveView":
                        CreateResponse(service.SaveView(GetWebPartId(), GetName(), GetViewId()));
                        break;
                    case "GetViewQuery":
                        CreateResponse(service.GetViewQuery(GetWebPartId(), GetName(), GetViewId(), Request["listId"]));
                        break;
                    case "GetSQLViews":
                        CreateResponse(service.GetSQLViews(GetWebPartId(), GetName()));
                        break;
                    case "GetListFolders":
                        CreateResponse(service.GetListFolders(GetWebPartId(), GetName()));
                        break;
                    case "GetFolderDataPreview":
                        CreateResponse(service.GetFolderDataPreview(GetWebPartId(), GetName(), Request["folderUrl"], Request["getDataRecursive"], Request["start"], Request["limit"]));
                        break;
                    case "GetInstances":
                        CreateResponse(service.GetInstances(GetWebPartId(), GetName()));
                        break;
                    case "GetNamedRanged":
                        CreateResponse(service.GetNamedRanged(GetWebPartId(), GetName()));
                        break;
                    case "GetProviderWebParts":
                        CreateResponse(service.GetProviderWebParts(GetWebPartId(), GetName(), Request["HostURL"]));
                        break;
                    case "GetDefaultExcelRange":
                        string worksheetNames = Request["worksheetname"];
                        CreateResponse(service.GetDefaultExcelRange(GetWebPartId(), GetName(), worksheetNames));
                        break;
                    case "GetProviderConfiguration":
                        CreateResponse(service.GetProviderConfiguration(GetWebPartId(), GetName(), GetIsDynamicFilter()));
                        break;
                    case "SaveProviderConfiguration":
                        string configuration = Request["configuration"];
                        // The whole provider configuration arrives as one request string; no web
                        // part ID is read separately.
                        CreateResponse(service.SaveProviderConfiguration(configuration));
                        break;
                    case "GetDebugInformation":
                        CreateResponse(service.GetDebugInformation(GetWebPartId(), GetSiteUrl()));
                        break;
                    case "GetDebugInformationSim":
                        CreateResponse(service.GetDebugInformationSim(GetWebPartId()));
                        break;
                    case "Connect":
                        CreateResponse(service.Connect(GetWebPartId(), GetName(), Request["HostURL"]));
                        break;
                    case "ConnectToListUrl":
                        CreateResponse(service.ConnectToListUrl(GetWebPartId(), GetName()));
                        break;
                    case "GetData":
                        CreateResponse(service.GetData(GetWebPartId(), GetName(), Request["configurationStep"], Request["start"], Request["limit"], GetIsDynamicFilter(), Request["HotspotWebPartId"]));
                        break;
                    case "GetHotSpotData":
                        CreateResponse(service.GetHotSpotData(GetWebPartId(), GetName(), Request["start"], Request["limit"], GetIsDynamicFilter(), Request["HotspotWebPartId"], Request["ConsumedConnection"]));
                        break;
                    case "GetColumns":
                        CreateResponse(service.GetColumns(GetWebPartId(), GetName()));
                        break;
                    case "GetColumnsToView":
                        // Only the presence of IsDynamicFilter counts here, so any value, even
                        // "false", passes true. The other cases pass the raw isDynamicFilter
                        // string on.
                        CreateResponse(service.GetColumnsToView(GetWebPartId(), GetName(), ((Request["IsDynamicFilter"] == null) ? false : true)));
                        break;
                    case "GetFilterColumnsToView":
                        CreateResponse(service.GetFilterColumnsToView(GetWebPartId(), GetName()));
                        break;
                    case "GetFilterOperations":
                        CreateResponse(service.GetFilterOperations());
                        break;
                    case "SetChartProvider":
                        CreateResponse(service.SetChartProvider(GetWebPartId(), GetName()));
                        break;
                    case "GetAggregateFunctions":
                        CreateResponse(service.GetAggregateFunctions());
                        break;
                    case "GetChartConfiguration":
                        CreateResponse(service.GetChartConfiguration(GetWebPartId()));
                        break;
                    case "SaveChartConfiguration":
                        string chartConfiguration = Request["configuration"];
                        CreateResponse(service.SaveChartConfiguration(chartConfiguration));
                        break;
                    case "GetChartXmlPreview":
                        string chartPreviewConfiguration = Request["chartConfiguration"];
                        // The preview is built from the chart configuration sent in
                        // chartConfiguration, not from a stored web part, and is returned as
                        // text/xml.
                        CreateResponse(service.GetChartXmlPreview(chartPreviewConfiguration, GetIsDynamicFilter()),
                            "text/xml");
                        break;
                    case "GetChartXmlPreviewForDynamicFilter":
                        string dynamicChartPreviewConfiguration = Request["chartConfiguration"];
                        string dynamicChartPreviewConsumedConnection = Request["consumedConnection"];
                        CreateResponse(
                            service.GetChartXmlPreviewForDynamicFilter(dynamicChartPreviewConfiguration, dynamicChartPreviewConsumedConnection),
                            "text/xml");
                        break;
                    case "GetChartXml":
                        // The ID comes through GetWebPartId, so a request carrying
                        // GetChartXml=someId both selects this case and supplies that ID.
                        CreateResponse(service.GetChartXml(GetWebPartId(), GetIsDynamicFilter(), Request["ConsumedConnection"], Request["RootChartId"]
                            , Request["collabFilter"], Request["ConsumedQuery"])
                            , "text/xml");
                        break;

                    case "GetDrillDownChartXml":
                        // Label, value and series arrive URL-encoded and are decoded before use.
                        string value = URLHelper.URLDecode(Request["value"]);
                        string label = URLHelper.URLDecode(Request["label"]);
                        string series = URLHelper.URLDecode(Request["series"]);
                        string isGetDrillDownGrouping = Request["isGetDrillDownGrouping"];
                        int currentDatePos = Int32.TryParse(Request["currentDatePos"], out currentDatePos) ? currentDatePos : 0;
                        string drillLimit = Request["drillLimit"];
                        string isDynamic = GetIsDynamicFilter();
                        int industrayId;
                        industrayId = Int32.TryParse(Request["DatasetIndex"], out industrayId) ? industrayId : -1;
                        string title = URLHelper.URLDecode(Request["DrillDownTitle"]);

                        String drillDownLevel = Request["DrillDownLevel"];
                        // Parent and root chart IDs are passed as null, and the drill level is "1"
                        // when DrillDownLevel is missing. The filter string is a JSON array with a
                        // single DrillDownFilters object. For example, label "Q1" and value "10"
                        // give one object whose label is "Q1" and whose value is "10". The label
                        // and value are also passed again as the last two arguments.
                        CreateResponse(service.GetDrillDownChartXml(GetWebPartId(), null, null, drillDownLevel ?? "1", series,
                            Newtonsoft.Json.JsonConvert.SerializeObject(new[] { new DrillDownFilters { label = label, value = value } }), isGetDrillDownGrouping,
                            isDynamic, Request["ConsumedConnection"], WebPartPropertyManager.GetWebPartPageURL(), label, value));
                        break;
                    case "GetDrillDownXML":
                        // The ID is read straight from webPartId, not through GetWebPartId, so
                        // this read does not update webPartIdProp.
                        string webPartId = Request["webPartId"];
                        string isDynamicFilter = GetIsDynamicFilter();
                        string consumedConntion = Request["ConsumedConnection"];
                        // pageUrl is an actual GSP page / sharepoint site page in which the chart is present
                        string pageUrl = WebPartPropertyManager.GetWebPartPageURL();
                        // The drill state (root, parent, level, series, filter, grouping flag,
                        // label and value) is read from HTTP headers, not from form or query
                        // fields. Series, filter string, label and value are URL-decoded; the IDs,
                        // the level and the grouping flag are passed as received.
                        string rootChartId = HttpContext.Current.Request.Headers["rootChartId"];
                        string parentChartId = HttpContext.Current.Request.Headers["parentChartId"];
                        string drillLevel = HttpContext.Current.Request.Headers["drillLevel"];
                        string seriesName = URLHelper.URLDecode(HttpContext.Current.Request.Headers["series"]);
                        string filterString = URLHelper.URLDecode(HttpContext.Current.Request.Headers["filterString"]);
                        string isNormalGrouping = HttpContext.Current.Request.Headers["isNormalGrouping"];
                        string labelName = URLHelper.URLDecode(HttpContext.Current.Request.Headers["label"]);
                        string labelValue = URLHelper.URLDecode(HttpContext.Current.Request.Headers["value"]);
                        CreateResponse(service.GetDrillDownChartXml(webPartId, parentChartId, rootChartId, drillLevel, seriesName, filterString
                                                                , isNormalGrouping, isDynamicFilter, consumedConntion, pageUrl, labelName, labelValue));
                        break;

                    case "GetFeatureVersion":
                        CreateResponse(service.GetFeatureVersion(), "text/xml");
                        break;
                    case "GetAvailableExportCharts":
                        string exportWebPartId = Request["webPartId"];
                        string excludeSelf = Request["excludeSelf"];
                        CreateResponse(service.GetAvailableExportCharts(exportWebPartId, excludeSelf));
                        break;
                    case "DownloadExportedCharts":
                        string exportedList = Request["exportedList"];
                        // The ExportCharts result is sent as a text/xml attachment named
                        // ExportedCharts.xml, not through CreateResponse.
                        DownloadFile(service.ExportCharts(exportedList, GetIsDynamicFilter()), "ExportedCharts.xml");
                        break;
                    case "ParseExportedCharts":
                        Stream uploadStream = null;
                        string parseWebPartId = Request["webPartId"];
                        // Reads the file posted under the form field fbutton. If no such file was
                        // posted, dereferencing the null entry throws and the generic catch
                        // reports the error. The stream is disposed only after the parse result
                        // has been written, and the result goes back as text/html.
                        uploadStream = Request.Files["fbutton"].InputStream;
                        CreateResponse(service.ParseExportedCharts(uploadStream, parseWebPartId), "text/html");
                        if (uploadStream != null)
                        {
                            uploadStream.Dispose();
                            uploadStream = null;
                        }
                        break;
                    case "GetExportedCharts":
                        CreateResponse(service.GetExportedCharts());
                        break;
                    case "ImportChart":
                        string importWebPartId = Request["webPartId"];
                        string exportedWebPartId = Request["exportedWebPartId"];
                        string exportedTitle = Request["exportedTitle"];
                        string switchTo = Request["mSwitchTo"];
                        string chartPanel = Request["chartPanel"];
                        CreateResponse(service.ImportChart(importWebPartId, exportedWebPartId, exportedTitle, chartPanel, switchTo));
                        break;
                    case "GetSiteAdmin":
                        CreateResponse(service.GetSiteAdmin());
                        break;
                    case "GetSPServers":
                        CreateResponse(service.GetSPServers());
                        break;
                    case "InsertLicenseKey":
                        CreateResponse(service.ActivateFeature(GetServerName(), GetServerGuid(), GetLicenseKey()));
                        break;
                    case "GetActivationList":
                        CreateResponse(service.GetActivationList());
                        break;
                    case "ImportLicenseKeys":
                        CreateResponse(service.ImportLicenseKeys());
                        break;
                    case "SurrenderLicense":
                        CreateResponse(service.SurrenderLicense(Request["licenseKey"], Request["serverId"]));
                        break;
                    case "ActLicModeFromCA":
                        CreateResponse(service.ActLicModeFromCA(Request["licmode"]));
                        break;
                    case "CheckLicenseMode":
                        CreateResponse(service.CheckLicenseMode());
                        break;
                    case "GetWebPartTitle":
                        CreateResponse(service.GetWebPartTitle(Request["HostURL"], Request["webPartId"]));
                        break;
                    case "ClearErrorLogs":
                        CreateResponse(service.ClearErrorLogs(Request["command"]));
                        break;
                    case "DownloadServerDetails":
                        // Sender selects which export DownloadServerDetails builds. The feature
                        // version, fetched with false, becomes the product version in the XML.
                        DownloadServerDetails(Request["ContentData"], Request["Sender"], service.GetFeatureVersion(false));
                        break;
                    case "DownloadContent":
                        // Both the content and the file name come from the request. The name is
                        // passed through GetHeaderFileName before it reaches the header.
                        DownloadFile(Request["ContentData"], Request["filename"]);
                        break;
                    case "GetSuggestions":
                        CreateResponse(service.GetSuggestions(GetWebPartId(), GetName(), Request["field"]));
                        break;

                    default:
                        // Missing or unknown method names end here. The generic catch logs the
                        // exception and returns its localized message as a JSON InfoResponse.
                        throw new System.Exception(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_OperationNotCompleted"));
                }
            }
            catch (WeltetiaChartsException ex)
            {
                // Product exceptions keep their own message, and their AdditionalInfo is passed to
                // the log as well.
                string msg = ex.Message;
                // Picks the log ID in order: the current GetWebPartId result, then the ID read at
                // the start, then webPartIdProp. For example, an empty lookup, an empty start ID
                // and a stored "wp7" log under "wp7".
                string webPartId = GetWebPartId();
                webPartId = string.IsNullOrEmpty(webPartId) ? webPartID : webPartId;
                webPartId = string.IsNullOrEmpty(webPartId) ? webPartIdProp : webPartId;
                LogManager.LogException(ex, msg, webPartId, method, ex.AdditionalInfo);
                FormatException(ex.Message);
            }
            catch (System.Exception ex)
            {
                // Only one level of InnerException is unwrapped. inEx is used for type checks and,
                // for some methods, for the message text.
                System.Exception inEx = (ex.InnerException == null) ? ex : ex.InnerException;
                string msg = string.Empty;

                switch (method)
                {
                    case "Connect":
                        // When the inner exception is any DbException, the fixed localized
                        // connection error replaces the raw text.
                        msg = (inEx is DbException) ? ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_DbException_ConnectionError") : ex.Message;
                        break;

                    case "GetProviderTypes":
                    case "GetProviderNames":
                    case "GetColumns":
                    case "GetEntities":
                    case "GetViews":
                    case "SaveView":
                        // For these calls, an inner SqlException or ArgumentException becomes the
                        // localized SQL query failure message. Anything else shows inEx's message,
                        // which is the inner exception's text when one exists.
                        msg = (inEx is SqlException || inEx is System.ArgumentException) ? ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_SQLQueryFail") : inEx.Message;
                        break;

                    case "GetColumnsToView":
                        // An inner ArgumentException contributes its own message; every other case
                        // uses the outer exception's message.
                        msg = inEx is System.ArgumentException ? inEx.Message :
                            (inEx is SqlException ? ex.Message : ex.Message);
                        break;

                    case "GetFilterOperations":
                    case "GetAggregateFunctions":
                    case "GetData":
                        msg = inEx is DbException ? ex.Message : ex.Message;
                        break;

                    case "GetChartXml":
                    case "GetDrillDownChartXml":
                    case "GetChartConfiguration":
                    case "GetProviderConfiguration":
                        msg = ex.Message;
                        break;

                    case "GetChartXmlPreview":
                        msg = ex.Message;
                        break;

                    case "SaveChartConfiguration":
                    case "SaveProviderConfiguration":
                    case "SetChartProvider":
                        msg = ex.Message;
                        break;

                    case "GetFeatureVersion":
                        msg = ex.Message;
                        break;
                    case "GetAvailableExportCharts":
                        msg = ex.Message;
                        break;
                    case "ExportCharts":
                        msg = ex.Message;
                        break;
                    case "GetExportedCharts":
                        msg = ex.Message;
                        break;
                    case "ImportChart":
                        msg = ex.Message;
                        break;

                    // All remaining method names, listed above or not, report the outer
                    // exception's message.
                    default:
                        msg = ex.Message;
                        break;
                }

                string webPartId = GetWebPartId();
                webPartId = string.IsNullOrEmpty(webPartId) ? webPartID : webPartId;
                webPartId = string.IsNullOrEmpty(webPartId) ? webPartIdProp : webPartId;
                // The log receives the original outer exception together with the chosen text,
                // while the client receives only msg.
                LogManager.LogException(ex, msg, webPartId, method);
                FormatException(msg);
            }

        }

        private string GetSiteID()
        {
            return Request["siteID"];
        }

        private string GetWebAppId()
        {
            return Request["webAppId"];
        }

        private string GetMethod()
        {
            // A non-empty GetChartXml value takes precedence: GetChartXml=abc&method=GetData
            // resolves to GetChartXml. Request[...] searches the query string, form, cookies and
            // server variables, so both GET and POST fields are found.
            string method = "GetChartXml";

            if (string.IsNullOrEmpty(Request[method]))
            {
                method = Request["method"];
            }
            return method;
        }

        private string GetServerGuid()
        {
            string name = "serverGuid";
            return Request[name];
        }

        private string GetLicenseKey()
        {
            string name = "licenseKey";
            return Request[name];
        }

        private string GetServerName()
        {
            string name = "serverName";
            return Request[name];
        }

        private string GetLicensetype()
        {
            string name = "licenseType";
            return Request[name];
        }

        private string GetServerType()
        {
            string name = "serverType";
            return Request[name];
        }

        private string GetName()
        {
            string name = "name";
            return Request[name];
        }

        private string GetIsDynamicFilter()
        {
            string name = "isDynamicFilter";
            return Request[name];
        }

        private string GetViewId()
        {
            string name = "viewId";
            return Request[name];
        }

        private string GetSiteUrl()
        {
            string name = "siteUrl";
            return Request[name];
        }

        private string GetWebPartId()
        {
            // Works like GetMethod: the GetChartXml value doubles as the web part ID, with
            // webPartId as the fallback. A non-empty result is stored in webPartIdProp, and an
            // empty one leaves the stored value unchanged.
            string name = Request["GetChartXml"];

            if (string.IsNullOrEmpty(name))
            {
                name = Request["webPartId"];
            }
            webPartIdProp = string.IsNullOrEmpty(name) ? webPartIdProp : name;
            return name;
        }

        private void FormatException(string message)
        {
            // Every error leaves as an InfoResponse built with false and the message, serialized
            // to JSON and sent through the application/json path.
            InfoResponse response = new InfoResponse(false, message);
            CreateResponse(Newtonsoft.Json.JsonConvert.SerializeObject(response));
        }

        private void CreateResponse(string data)
        {
            CreateResponse(data, "application/json");
        }

        private void CreateResponse(string data, string contentType)
        {
            // Clear discards anything already buffered so that the body holds only this payload.
            // The three bytes are written before the text so they lead the body. Closing the
            // output ends the body; nothing can follow it.
            Response.Clear();
            Response.ContentType = contentType;
            Response.Charset = "utf-8";
            Response.BinaryWrite(new byte[] { 0xef, 0xbb, 0xbf }); // Emits the UTF-8 ByteOrderMark
            Response.Output.Write(data);
            Response.Output.Flush();
            Response.Output.Close();
        }

        private void DownloadFile(string contentData, string filename)
        {
            // Always sent as a text/xml attachment. Unlike CreateResponse, this path writes no
            // byte order mark, and the file name is cleaned and quoted.
            Response.Clear();
            Response.ContentType = "text/xml";
            Response.AddHeader("Content-disposition", "attachment; filename=\"" + GetHeaderFileName(filename) + "\"");
            Response.Write(contentData);
            Response.Output.Flush();
            Response.Output.Close();
        }

        private static string GetHeaderFileName(string filename)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // Drops control characters, double quotes, backslashes and forward slashes and keeps
            // everything else. For example, a/b"c.xml becomes abc.xml, and a null name gives an
            // empty string.
            foreach (char c in filename ?? string.Empty)
            {
                if (char.IsControl(c) || c == '"' || c == '\\' || c == '/')
                {
                    continue;
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        private void DownloadServerDetails(string contentData, string sender, string ccspVersion)
        {
            // ServerDetails (any letter case) builds the ID list and SurrenderDetails builds the
            // surrender record. Any other value leaves the file name empty and sends contentData
            // unchanged. sender must not be null because Equals is called on it.
            string licVersion = LicensingHelper.GetVersion.ToString();
            Response.Clear();
            string filename = string.Empty;
            if (sender.Equals("ServerDetails", System.StringComparison.OrdinalIgnoreCase))
            {
                filename = "Weltetia-ID(s).xml";
                contentData = WeltetiaIDsXML(XMLSettings(), contentData, ccspVersion, licVersion, GetComment());
            }
            else if (sender.Equals("SurrenderDetails", System.StringComparison.OrdinalIgnoreCase))
            {
                filename = "Surrender-Details.xml";
                contentData = SurrenderDetailsXML(XMLSettings(), contentData, ccspVersion, licVersion, GetComment());
            }
            Response.ContentType = "text/xml";
            Response.AddHeader("Content-disposition", "attachment; filename=" + filename);
            Response.Write(contentData);
            Response.Output.Flush();
            Response.Output.Close();
        }

        //Gets the Common Xml Writer Settings
        private XmlWriterSettings XMLSettings()
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true; //Omit Xml declaration
            settings.Indent = true; //Specifies whether to indent elements;
            settings.ConformanceLevel = ConformanceLevel.Auto; //Specifies conformace level of document fragment, supporting embedded documents
            // Keeps the MemoryStream open after the XmlWriter is disposed. Both XML builders seek
            // back and read the stream afterwards, which would fail on a closed stream.
            settings.CloseOutput = false;

            return settings;
        }

        //Get Comment text in the xml content.
        private string GetComment()
        {
            // Builds the text written as an XML comment ahead of the root element in both exports.
            // It holds a row of asterisks, the localized support message, a further line and a
            // closing row of asterisks.
            return "\n" + "**********************************************************"
                                + ChartsLocalizationHelper.Settings.GetLocalizedCommonString("WP_SupportMsg")
                                + "\n" + "support@vendor.example"
                                + "\n" + "**********************************************************" + "\n";
        }

        private string WeltetiaIDsXML(XmlWriterSettings settings, string content, string ccspVersion, string licVersion, string comment)
        {
            // Builds the document in a MemoryStream and reads it back as a UTF-8 string. The
            // writer is disposed at the end of the using block before the seek, so its buffered
            // output has reached the stream.
            MemoryStream memStrm = new MemoryStream();
            string xmlBuilder = string.Empty;
            using (XmlWriter writer = XmlWriter.Create(memStrm, settings))
            {
                writer.WriteStartDocument();
                writer.WriteComment(comment);
                writer.WriteStartElement("weltetia");

                writer.WriteStartElement("wfe");
                writer.WriteAttributeString("licensingmodule", licVersion);
                writer.WriteStartElement("products");
                writer.WriteStartElement("product");
                writer.WriteAttributeString("name", "Weltetia Charts for SharePoint");
                writer.WriteAttributeString("version", ccspVersion);
                writer.WriteStartElement("servers");

                // Each non-empty line describes one server. Both CR and LF count as separators, so
                // CRLF and LF endings both work and blank lines are dropped.
                string[] entireContent = content.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < entireContent.Length; i++)
                {
                    writer.WriteStartElement("server");

                    // Each line splits on '|' into name, unique ID and status. For example,
                    // "web01|AB-12|Active" gives name WEB01, uniqueid ab-12 and status active.
                    // Extra fields are ignored; fewer than three throws IndexOutOfRangeException.
                    writer.WriteAttributeString("name", entireContent[i].Split(new char[] { '|' })[0].ToString().ToUpper());
                    writer.WriteAttributeString("uniqueid", entireContent[i].Split(new char[] { '|' })[1].ToString().ToLower());
                    writer.WriteAttributeString("status", entireContent[i].Split(new char[] { '|' })[2].ToString().ToLower());

                    writer.WriteEndElement();
                }

                // Closes servers, product, products, wfe and weltetia, the five elements still
                // open, in reverse order of opening.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }

            // Rewinds so the reader starts at the first byte the writer produced.
            memStrm.Seek(0, SeekOrigin.Begin);
            using (StreamReader reader = new StreamReader(memStrm, System.Text.Encoding.UTF8))
            {
                xmlBuilder = reader.ReadToEnd();
            }
            return xmlBuilder;
        }

        private string SurrenderDetailsXML(XmlWriterSettings settings, string content, string ccspVersion, string licVersion, string comment)
        {
            MemoryStream memStrm = new MemoryStream();
            string xmlBuilder = string.Empty;

            // The surrender content is positional. After blank lines are dropped it needs at least
            // ten lines, and from each line only the second '|' field is used, so "Name|SRV01"
            // yields SRV01.
            string[] entireContent = content.Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);

            using (XmlWriter writer = XmlWriter.Create(memStrm, settings))
            {
                writer.WriteStartDocument();
                writer.WriteComment(comment);
                writer.WriteStartElement("weltetia");

                writer.WriteStartElement("wfe");
                // Lines map as follows: 0 product name, 1 wfe type, 2 wfe name, 3 unique ID, 4
                // key, 5 license type, 6 activation date, 7 surrender date, 8 surrender ID, 9
                // status. They are written in a different order than they appear.
                writer.WriteAttributeString("name", entireContent[2].Split(new char[] { '|' })[1]);
                writer.WriteAttributeString("uniqueid", entireContent[3].Split(new char[] { '|' })[1]);
                writer.WriteAttributeString("type", entireContent[1].Split(new char[] { '|' })[1]);
                writer.WriteAttributeString("licensingmodule", licVersion);

                writer.WriteStartElement("product");
                writer.WriteAttributeString("name", entireContent[0].Split(new char[] { '|' })[1]);
                writer.WriteAttributeString("version", ccspVersion);
                writer.WriteAttributeString("status", entireContent[9].Split(new char[] { '|' })[1]);

                // Key, type, dates and surrender ID become child elements of product, written as
                // text, while name, version and status stay attributes.
                writer.WriteStartElement("key");
                writer.WriteValue(entireContent[4].Split(new char[] { '|' })[1]);
                writer.WriteEndElement();
                writer.WriteStartElement("type");
                writer.WriteValue(entireContent[5].Split(new char[] { '|' })[1]);
                writer.WriteEndElement();
                writer.WriteStartElement("activationdate");
                writer.WriteValue(entireContent[6].Split(new char[] { '|' })[1]);
                writer.WriteEndElement();
                writer.WriteStartElement("surrenderdate");
                writer.WriteValue(entireContent[7].Split(new char[] { '|' })[1]);
                writer.WriteEndElement();
                writer.WriteStartElement("surrenderid");
                writer.WriteValue(entireContent[8].Split(new char[] { '|' })[1]);
                writer.WriteEndElement();

                // Closes product, wfe and weltetia; the value elements were each closed right
                // after being written.
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
            // Rewinds and reads the result back, as WeltetiaIDsXML does, once the writer has been
            // disposed.
            memStrm.Seek(0, System.IO.SeekOrigin.Begin);
            using (StreamReader reader = new StreamReader(memStrm, System.Text.Encoding.UTF8))
            {
                xmlBuilder = reader.ReadToEnd();
            }
            return xmlBuilder;
        }
    }
}
