/*
 * Names one exported chart by its web part title and ID. These are kept in public mutable fields
 * rather than properties, and the constructor takes the title first.
 */
namespace Weltetia.Charts.DAL.Exporters
{
    public class ExportedChart
    {
        #region  Public Fields

        public string WebPartTitle;
        public string WebPartId;

        #endregion

        #region  Contructors

        public ExportedChart(string webPartTitle, string webPartId)
        {
            WebPartTitle = webPartTitle;
            WebPartId = webPartId;
        }

        #endregion
    }
}
