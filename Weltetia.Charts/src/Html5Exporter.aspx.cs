/*
 * Turns a posted chart export into a file download. Page_Load parses the form fields into a
 * Hashtable, and parsing maps the requested format to a MIME type stored under "type".
 * ProcessChart then picks a builder by that type: images and PDFs come from a base64 data URL or
 * from SVG rendered through SharpVectors, while spreadsheet and presentation exports first produce
 * that image and pass it to DataExporter. setupDownload writes the result as an attachment, and
 * setupError turns any exception or missing field into a downloadable error.log. For SVG requests,
 * parsing fills the svgStream and svgData fields, which GetJSImage later reads once, so parsing
 * must come before rendering.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Drawing;
using System.Xml.XPath;
using Weltetia.Charts.Business.Helpers;

namespace Weltetia.Charts
{
    public class Html5Exporter : System.Web.UI.Page
    {
        /// <summary>
        /// Set only by parseExportRequestStream: true when stream_type is "svg", in which case the
        /// markup is rendered on the server and the SVG reader fields must be disposed; false means
        /// the stream field carries a base64 data URL.
        /// </summary>
        public bool IsSVGData
        {
            get; set;
        }

        /// <summary>
        /// Reader over svgStream holding the truncated SVG markup; created only for SVG requests
        /// and consumed by the SharpVectors converter in GetJSImage, which closes it afterwards.
        /// </summary>
        TextReader svgData;
        /// <summary>
        /// Backing buffer of UTF-8 bytes for svgData; it lives as long as the reader and is
        /// disposed with it.
        /// </summary>
        MemoryStream svgStream;

        /// <summary>
        /// Processes the specified Export from the client side in Export.aspx page
        /// </summary>
        /// <param name="sender">Contains the Event Object</param>
        /// <param name="e">Contains the Arguments of the Page Object</param>
        protected void Page_Load(object sender, EventArgs e)
        {
            Hashtable exportData = null;
            // Parsing runs outside the try, so its own validation failures report themselves
            // through raise_error, and the Response.End there stops the page before ProcessChart
            // runs.
            exportData = this.parseExportRequestStream();
            try
            {
                this.ProcessChart(exportData);
            }
            catch (Exception exception)
            {
                // Any failure while building or writing the export, such as an undecodable base64
                // payload or bytes that are not an image, is written out as a text log in place of
                // the file.
                StringBuilder error = new StringBuilder();
                error.AppendFormat("Message: {0}", exception.Message);
                error.AppendLine();
                error.AppendFormat("Source: {0}", exception.Source);
                error.AppendLine();
                error.AppendFormat("InnerException: {0}", (exception.InnerException != null) ? (exception.InnerException.ToString()) : (""));
                error.AppendLine();
                error.AppendFormat("StackTrace: {0}", exception.StackTrace);
                error.AppendLine();
                this.setupError(exportData, error.ToString());
            }
            finally
            {
                // The SVG reader and stream exist only when IsSVGData is set; GetJSImage and
                // ProcessChart may already have closed them, and disposing these stream types
                // again has no further effect.
                if (this.IsSVGData)
                {
                    this.svgData.Dispose();
                    this.svgData = null;
                    this.svgStream.Dispose();
                    this.svgStream = null;
                }
                exportData = null;

                // Every path ends the response here, after either the export file or the error log
                // has been written.
                Response.End();
            }
        }

        /// <summary>
        /// Processes the specified chart i.e HCExportBinary format and generates the export accordingly
        /// </summary>
        /// <param name="exportData">Contains the Export data object</param>
        private void ProcessChart(Hashtable exportData)
        {
            // type is the MIME string chosen from exportformat during parsing; an unrecognised
            // format leaves it unset, so ToString throws and the request ends with the error log.
            string type = exportData["type"].ToString();
            string filename = exportData["filename"].ToString();
            MemoryStream exportObj;

            //Get image object to be exported
            if (type.Contains("application/vnd.openxmlformats-officedocument.presentationml.presentation"))
            {
                // The checks use Contains on that MIME string in this order; anything not matched
                // falls through to the plain image path, which covers image/png and image/jpeg.
                exportObj = this.GetDataTableForPPTX(exportData);
            }
            else if (type.Contains("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"))
            {
                exportObj = this.GetDataTable(exportData);
            }
            else if (type.Contains("image/svg+xml"))
            {//SVG format
                exportObj = this.saveSVG(exportData);
            }
            else if (type.Contains("application/pdf"))
            {
                // For SVG input, ProcessPdf true makes GetJSImage render JPEG and wrap it through
                // FCJSPDFGenerator.
                exportObj = this.GetImage(exportData, true);
            }
            else
            {
                exportObj = this.GetImage(exportData, false);
            }

            //Set response headers and flush stream to be downloaded with the corresponding fileType
            setupDownload(exportData, exportObj);

            //Cleanup
            exportObj.Close();
            exportObj.Dispose();

            if (this.IsSVGData)
            {
                this.svgData.Close();
                this.svgData.Dispose();
                this.svgStream.Close();
                this.svgStream.Dispose();
            }
        }

        /// <summary>
        /// Parses the parameters passed from the client in POST variables
        /// </summary>
        /// <returns>Contains the hashtable of Exported data</returns>
        private Hashtable parseExportRequestStream()
        {
            // All request values go into this table: fixed keys such as stream, svg, meta, type
            // and filename, plus lowercase keys from the parameters string, and later methods read
            // them by those names.
            Hashtable exportData = new Hashtable();
            string svg = "";

            //support to export streaming image
            this.IsSVGData = false;
            // stream_type "svg" means stream holds raw SVG markup; any other value means it holds
            // a data URL, and then meta_width and meta_height are required.
            if (Request["stream_type"] == "svg")
            {
                this.IsSVGData = true;
                exportData["svg"] = Request["stream"];
            }
            else
            {
                exportData["stream"] = Request["stream"];

                if (Request["stream"] == null || Request["stream"].Trim() == "")
                {
                    // raise_error writes the error log and ends the response, so nothing after it
                    // runs for this request.
                    this.raise_error(exportData);
                }

                Hashtable metaParams = new Hashtable();
                metaParams["width"] = Request["meta_width"];
                if (Request["meta_width"] == null || Request["meta_width"].Trim() == "")
                {
                    this.raise_error(exportData);
                }

                metaParams["height"] = Request["meta_height"];
                if (Request["meta_height"] == null || Request["meta_height"].Trim() == "")
                {
                    this.raise_error(exportData);
                }

                // A missing or blank meta_bgColor becomes the default "FFFFFF".
                metaParams["bgcolor"] = Request["meta_bgColor"];
                if ((Request["meta_bgColor"] == null || Request["meta_bgColor"].Trim() == ""))
                {
                    metaParams["bgcolor"] = ((metaParams["bgcolor"] == null || metaParams["bgcolor"].ToString().Trim() == "")) ? "FFFFFF" : metaParams["bgcolor"];
                }

                metaParams["DOMId"] = (Request["meta_DOMId"] == null) ? "" : Request["meta_DOMId"];
                exportData["meta"] = metaParams;
            }

            //Get Parameters
            string[] parameters = (Request["parameters"] ?? "").Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            //Add the same to Exportdata
            foreach (string strValuePair in parameters)
            {
                // Each entry is name=value; for example "exportFormat=png|exportFileName=Sales"
                // yields exportformat="png" and exportfilename="Sales". Empty pieces are dropped,
                // so "a=b=c" keeps only "b", an entry with no '=' such as "flag" is stored with an
                // empty value, and a repeated name keeps its last value.
                string[] valuePair = strValuePair.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (valuePair.Length > 1)
                {
                    exportData[valuePair[0].ToLower()] = valuePair[1];
                }
                else
                {

                    exportData[valuePair[0].ToLower()] = "";
                }
            }

            // A missing or blank exportfilename falls back to "WeltetiaCharts", and the chosen name
            // is written back to both filename and exportfilename so the later check and
            // setupDownload see the same value.
            string localFileName = (string)exportData["exportfilename"];
            exportData["filename"] = (string.IsNullOrEmpty(localFileName)) ? "WeltetiaCharts" : (localFileName.Trim().Length == 0) ? "WeltetiaCharts" : localFileName;
            exportData["exportfilename"] = exportData["filename"];

            // exportformat is compared in lowercase and mapped to the MIME type that drives
            // ProcessChart and setupDownload; xls and xlsx both produce an .xlsx workbook.
            switch (Convert.ToString(exportData["exportformat"]).ToLower())
            {
                case "pdf":
                    exportData["type"] = "application/pdf";
                    break;
                case "jpg":
                    exportData["type"] = "image/jpeg";
                    break;
                case "png":
                    exportData["type"] = "image/png";
                    break;
                case "svg":
                    exportData["type"] = "image/svg+xml";
                    break;
                case "xls":
                case "xlsx":
                    exportData["type"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                    // The dynamic filter comes from the filterValue cookie and is empty when the
                    // cookie is absent.
                    if (this.Page.Request.Cookies["filterValue"] == null)
                        exportData["dynamicfilter"] = String.Empty;
                    else
                        exportData["dynamicfilter"] = this.Page.Request.Cookies["filterValue"].Value;
                    // The params field is JSON for DrillDownParams; its filter, grouping, series,
                    // drill level, web part, connection and site URL are copied into the table
                    // that DataExporter receives, with a null connection stored as an empty string
                    // and webUrl used for both location and pageTitle.
                    var drilldownParams = Newtonsoft.Json.JsonConvert.DeserializeObject<Weltetia.Charts.Business.Helpers.DrillDownParams>(Request["params"].ToString());
                    exportData["filters"] = drilldownParams.filterString;
                    exportData["normalgrouping"] = drilldownParams.isNormalGrouping;
                    exportData["seriesname"] = drilldownParams.seriesName;
                    exportData["level"] = drilldownParams.drilllevel;
                    exportData["webpartid"] = drilldownParams.webPartId;
                    exportData["consumedConnection"] = drilldownParams.consumedConnection == null ? "" : drilldownParams.consumedConnection;
                    exportData["location"] = drilldownParams.webUrl;
                    exportData["pageTitle"] = drilldownParams.webUrl;
                    break;
                case "pptx":
                    exportData["type"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                    break;
                default:
                    break;
            }

            //Raise Error if parameters are not provided
            if (Request["parameters"] == null || Request["parameters"].Trim() == "")
            {
                this.raise_error(exportData);
            }

            if (exportData["exportfilename"] == null || exportData["exportfilename"].ToString().Trim() == "")
            {
                this.raise_error(exportData);
            }

            //exportsvg
            if (this.IsSVGData)
            {
                // Everything after the first closing </svg> tag is cut off (6 is the length of
                // "</svg>"), and &nbsp; is replaced because XML, unlike HTML, does not define that
                // entity, so an SVG parser would reject it.
                svg = exportData["svg"].ToString();
                int svgEnd = svg.IndexOf("</svg>");
                if (svgEnd >= 0)
                    svg = svg.Substring(0, svgEnd + 6);
                svg = svg.Replace("&nbsp;", " ");

                exportData["svg"] = svg;

                // add svg content
                byte[] byteArray = Encoding.UTF8.GetBytes(exportData["svg"].ToString());
                //create a stream using memory
                this.svgStream = new MemoryStream(byteArray);
                this.svgData = new StreamReader(this.svgStream);
            }
            return exportData;
        }

        /// <summary>
        /// Raises an error when insufficient parameters have been provided
        /// </summary>
        /// <param name="exportData">Contains the Hashtable of Exported Data</param>
        private void raise_error(Hashtable exportData)
        {
            // The message goes through setupError, which ends the response, so callers never
            // continue after this call.
            this.setupError(exportData, "Insufficient parameters specified. OK");
        }

        /// <summary>
        /// Returns the supplied SVG markup as a stream
        /// </summary>
        private MemoryStream saveSVG(Hashtable exportData)
        {
            string localFile = exportData["filename"].ToString();
            string exportFile = exportData["svg"].ToString();

            // Returns the markup stored during parsing as UTF-8 bytes, already truncated after
            // </svg> and with &nbsp; replaced, without rendering it.
            return new MemoryStream(System.Text.Encoding.UTF8.GetBytes(exportData["svg"].ToString()));
        }

        /// <summary>
        /// Retrieves the required image binary 
        /// </summary>
        private MemoryStream GetImage(Hashtable exportData, bool ProcessPdf)
        {
            MemoryStream exportObj = null;
            if (this.IsSVGData)
            {
                exportObj = this.GetJSImage(exportData, ProcessPdf);
            }
            else
            {
                Hashtable meta = (Hashtable)exportData["meta"];
                string type = exportData["exportformat"].ToString();
                // The stream looks like "data:image/png;base64,<payload>", so the text after the
                // first comma is the base64 data that gets decoded.
                string b64 = exportData["stream"].ToString().Split(new char[] { ',' })[1];
                byte[] imageData = Convert.FromBase64String(b64);

                if (!ProcessPdf)
                {
                    exportObj = new MemoryStream(imageData, 0, imageData.Length);
                    // Image.FromStream with validation throws ArgumentException when the bytes are
                    // not a readable image, which Page_Load turns into the error log; the Image
                    // itself is discarded, and because setupDownload uses WriteTo, the stream
                    // position it leaves does not matter.
                    using (Image.FromStream(exportObj, true)) { }
                }
                if (ProcessPdf)
                {
                    // For PDF the decoded bytes are returned as they are, without that check.
                    exportObj = new MemoryStream(imageData, 0, imageData.Length);
                }
            }

            return exportObj;
        }
        /// <summary>
        /// Renders the SVG held in svgData into exportObj as a bitmap: PNG when type is image/png
        /// and JPEG otherwise, including PDF requests and the spreadsheet and presentation types
        /// that reach here through GetImage. For PDF, the JPEG stream and the drawing's width and
        /// height, as strings, go to FCJSPDFGenerator, and its getBinaryStream("jpg") result
        /// replaces the stream. If Convert returns false, the empty stream is returned. The SVG
        /// reader and buffer are closed afterwards, so this can run only once per request.
        /// </summary>
        private MemoryStream GetJSImage(Hashtable exportData, bool processPdf)
        {
            MemoryStream exportObj = new MemoryStream();

            string localFile = exportData["filename"].ToString();
            string type = exportData["type"].ToString();

            if (processPdf)
                type = "image/jpeg";

            // get the drawing
            SharpVectors.Converters.StreamSvgConverter sc = new SharpVectors.Converters.StreamSvgConverter(new SharpVectors.Renderers.Wpf.WpfDrawingSettings());
            // Only the encoded bitmap is wanted, so XAML and compressed XAML output are turned
            // off.
            sc.SaveXaml = false;
            sc.SaveZaml = false;

            SharpVectors.Converters.ImageEncoderType enc = SharpVectors.Converters.ImageEncoderType.JpegBitmap;

            switch (type)
            {
                case "image/png":
                    enc = SharpVectors.Converters.ImageEncoderType.PngBitmap;
                    break;
                case "image/jpeg":
                    enc = SharpVectors.Converters.ImageEncoderType.JpegBitmap;
                    break;
            }

            sc.EncoderType = enc;
            sc.SaveXaml = false;

            if (sc.Convert(this.svgData, exportObj))
            {
                if (processPdf)
                {
                    FCJSPDFGenerator pdfGen = new FCJSPDFGenerator(true, exportObj, sc.Drawing.Bounds.Width.ToString(), sc.Drawing.Bounds.Height.ToString());
                    exportObj = pdfGen.getBinaryStream("jpg");
                }
            }
            this.svgData.Close();
            this.svgData.Dispose();
            this.svgStream.Close();
            this.svgStream.Dispose();

            return exportObj;
        }

        /// <summary>
        /// Generates the error when errors occur during processing and returns the parameters used for debugging purpose in a text file
        /// </summary>
        /// <param name="errorParam">Contains the Hashtable of exported data</param>
        /// <param name="errorMessage">Contains the exported error message</param>
        private void setupError(Hashtable errorParam, string errorMessage)
        {
            // The log starts with the message, then lists type, filename and svg from the table
            // when present, so a failure during parsing reports whatever keys were set before it.
            string errorParamString = "Error: " + errorMessage;
            errorParamString += System.Environment.NewLine + System.Environment.NewLine + "Parameters: ";
            errorParamString += System.Environment.NewLine + "===========";

            if (errorParam.ContainsKey("type"))
            {
                errorParamString += System.Environment.NewLine + "TYPE: " + errorParam["type"];
            }
            if (errorParam.ContainsKey("filename"))
            {
                errorParamString += System.Environment.NewLine + "FILENAME: " + errorParam["filename"];
            }
            if (errorParam.ContainsKey("svg"))
            {
                errorParamString += System.Environment.NewLine + "SVG: " + errorParam["svg"];
            }

            Response.ContentType = "text/plain";
            // The UTF-8 byte order mark is written before the text so editors detect the encoding
            // of error.log.
            Response.BinaryWrite(new byte[] { 0xEF, 0xBB, 0xBF }); // utf8 BOM
            Response.AddHeader("Content-Disposition", "attachment; filename=\"error.log\"");
            byte[] buffer = Encoding.UTF8.GetBytes(errorParamString);
            Response.OutputStream.Write(buffer, 0, buffer.Length);
            buffer = null;
            errorParamString = null;

            // Response.End stops the page at this point; when called from Page_Load's catch, the
            // finally block still runs its cleanup.
            Response.End();
        }

        /// <summary>
        /// Sets up the response headers and flushes the export object back to the client
        /// </summary>
        /// <param name="exportParams">Contains the export parameters</param>
        /// <param name="exportObj">Contains the stream object</param>
        private void setupDownload(Hashtable exportParams, MemoryStream exportObj)
        {
            string exportFilename = exportParams["filename"].ToString();
            string exportType = exportParams["type"].ToString();

            //Try to determine the file extension type on the basis of supplied type.
            string exptTypAppend = "";
            // The extension comes from the MIME type, and a type not listed leaves the name
            // without one; for example, the filename Q1 "Sales" with image/png is sent as Q1
            // Sales.png.
            switch (exportType)
            {
                case "image/png":
                    exptTypAppend = ".png";
                    break;
                case "image/jpeg":
                    exptTypAppend = ".jpg";
                    break;
                case "application/pdf":
                    exptTypAppend = ".pdf";
                    break;
                case "image/svg+xml":
                    exptTypAppend = ".svg";
                    break;
                case "application/vnd.openxmlformats-officedocument.presentationml.presentation":
                    exptTypAppend = ".pptx";
                    break;
                case "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet":
                    exptTypAppend = ".xlsx";
                    break;
            }

            exportFilename = ToHeaderFileName(exportFilename) + exptTypAppend;

            Response.ContentType = exportType;
            Response.AddHeader("Content-Disposition", "attachment; filename=\"" + exportFilename + "\"");
            // WriteTo copies the whole buffer regardless of Position, so a stream already read by
            // Image.FromStream is still sent in full.
            exportObj.WriteTo(Response.OutputStream);
            //Flush the Stream
            exportObj.Flush();
            exportObj.Close();
        }

        /// <summary>
        /// Removes characters that cannot appear inside a quoted Content-Disposition file name
        /// </summary>
        /// <param name="name">Contains the requested file name</param>
        /// <returns>Returns the file name without quotes, backslashes and control characters</returns>
        private static string ToHeaderFileName(string name)
        {
            // Drops control characters, double quotes and backslashes, which would end or break
            // the quoted filename value in the header; for example a"b\c becomes abc. Other
            // characters, including non-ASCII ones, pass through unchanged.
            StringBuilder result = new StringBuilder(name.Length);
            foreach (char c in name)
            {
                if (!char.IsControl(c) && c != '"' && c != '\\')
                {
                    result.Append(c);
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Gets the Data In Excel format
        /// </summary>
        /// <param name="exportData">Contains the export data</param>
        /// <returns>Returns the MemoryStream of the exported data</returns>
        private MemoryStream GetDataTable(Hashtable exportData)
        {
            // The spreadsheet is built around the chart image. For SVG input this renders JPEG,
            // since the spreadsheet MIME type matches neither PNG nor JPEG in GetJSImage, and the
            // stream is passed to DataExporter along with the whole request table.
            MemoryStream exportObj = this.GetImage(exportData, false);
            DataExporter dataExport = new DataExporter(exportData);
            return dataExport.GetDataStream(exportObj);
        }

        /// <summary>
        /// Gets the Data In PPTX format
        /// </summary>
        /// <param name="exportData">Contains the export data</param>
        /// <returns>Returns the MemoryStream of the exported data</returns>
        private MemoryStream GetDataTableForPPTX(Hashtable exportData)
        {
            // Same path as GetDataTable, except that DataExporter is asked for a presentation
            // built from the image.
            MemoryStream exportObj = this.GetImage(exportData, false);
            DataExporter dataExport = new DataExporter(exportData);
            return dataExport.GetDataStreamForPPTX(exportObj);
        }
    }
}
