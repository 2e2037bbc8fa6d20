/*
 * Records one web part as an export option: its ID, its title and whether it is enabled.
 */
namespace Weltetia.Charts.DAL.Exporters
{
    public class AvailableExportCharts
    {
        #region  Properties

        public string WebPartTitle { get; set; }
        public string WebPartId { get; set; }
        public bool Enabled { get; set; }

        #endregion

        #region  Contructors

        /// <summary>
        /// The ID comes before the title here, which is the reverse of the order in ExportedChart's
        /// constructor.
        /// </summary>
        public AvailableExportCharts(string webPartId, string webPartTitle, bool enabled)
        {
            WebPartId = webPartId;
            WebPartTitle = webPartTitle;
            Enabled = enabled;
        }

        #endregion

    }
}
