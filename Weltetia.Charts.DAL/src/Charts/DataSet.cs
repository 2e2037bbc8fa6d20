/*
 * One entry of ChartConfiguration.DataSets, made only of string properties: three column names,
 * attributes, and HideSeries, which is kept as text rather than a bool.
 */
using System.Xml.Serialization;
using System.Xml.Schema;
using Newtonsoft.Json;

namespace Weltetia.Charts.DAL.Charts
{
    public class DataSet
    {
        #region  Public Fields

        public string ColumnName { get; set; }
        public string ColumnNameX { get; set; }
        public string ColumnNameZ { get; set; }
        public string Attributes { get; set; }

        public string HideSeries { get; set; }

        #endregion

    }
}
