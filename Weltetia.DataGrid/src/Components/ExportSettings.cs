namespace Weltetia.DataGrid.Components
{
    /// <summary>
    /// Settings entity for Grid export.
    /// </summary>
    public class ExportSettings
    {
        private const string DEFAULT_FILE_NAME = "Weltetia Grid for SharePoint";
        private string _exportToExcelFileName;

        /// <summary>
        /// Gets or sets a value indicating whether [allow export to excel].
        /// </summary>
        /// <value>
        /// <c>true</c> if [allow export to excel]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowExportToExcel { get; set; }

        /// <summary>
        /// Gets or sets the export to excel file name.
        /// </summary>
        /// <value>
        /// The export to excel file name.
        /// </value>
        public string ExportToExcelFileName
        {
            get { return string.IsNullOrEmpty(_exportToExcelFileName) ? string.Format("{0}.xlsx", DEFAULT_FILE_NAME) : _exportToExcelFileName; }
            set { _exportToExcelFileName = value; }
        }

        public ExportSettings()
        {
            AllowExportToExcel = true;
        }

        public ExportSettings(bool allowExportToExcel, string exportToExcelFileName)
        {
            AllowExportToExcel = allowExportToExcel;
            ExportToExcelFileName = exportToExcelFileName;
        }
    }
}
