/*
 * Drill-down settings for a chart.
 */
using Weltetia.Charts.DAL.Operations;

namespace Weltetia.Charts.DAL.Charts
{
    /// <summary>
    /// Being a struct, each copy is independent, so changes to a copy never reach the DrillDown
    /// field it came from.
    /// </summary>
    public struct DrillDownInfo
    {
        #region  Public Properties

        public string GroupBy { get; set; }
        public int Function { get; set; }
        public string Sort { get; set; }
        public GroupDatesPart GroupDatesBy { get; set; }
        public DrillDownLocation DrillDownLocation { get; set; }
        public DrillDownSortAxis DrillDownSortAxis { get; set; }
        public string MultiLevelDrillDownConfig { get; set; }

        #endregion
    }
}
