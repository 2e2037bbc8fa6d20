/*
 * Gathers everything that describes one chart under a web part ID: size, chart type, render and
 * filter flags, drill-down settings, categories and data sets. The constructor sets defaults: 400
 * wide by 300 high, IsFlashRender on, dynamic filtering and runtime chart changes off, and no date
 * grouping. It swaps null data sets or categories for empty ones, so readers of those two
 * properties need no null check.
 */
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Collections.Generic;
using Newtonsoft.Json;
using Weltetia.Charts.DAL.Operations;

namespace Weltetia.Charts.DAL.Charts
{
    public class ChartConfiguration
    {
        #region  Constructors

        public ChartConfiguration(string webPartID, IList<DataSet> dataSets, Categories categories)
        {
            WebPartId = webPartID;
            DataSets = dataSets ?? new List<DataSet>();
            Height = 300;
            Width = 400;
            Categories = categories ?? new Categories();
            // DrillDown is a struct held in a public field, so its members can be set in place
            // here; were it a property, these assignments would not compile.
            DrillDown.GroupDatesBy = GroupDatesPart.None;
            DrillDown.Function = -1;
            IsFlashRender = true;
            IsDynamicFilterEnabled = false;
            DrillDownChangeChartAtRuntime = false;
            DynamicFilterConfiguration = new DynamicFilterConfiguration();
        }

        #endregion

        #region  Properties

        public string WebPartId { get; set; }

        public string Settings { get; set; }

        public int Height { get; set; }

        public int Width { get; set; }

        public ChartType Type { get; set; }

        public string Messages { get; set; }

        public bool BatchMode { get; set; }

        public bool IsFlashRender { get; set; }

        public bool IsDynamicFilterEnabled { get; set; }

        public bool DrillDownChangeChartAtRuntime { get; set; }

        public DrillDownInfo DrillDown;
        public DynamicFilterConfiguration DynamicFilterConfiguration { get; set; }
        /// <summary>
        /// Not set by the constructor, so it stays null until a caller assigns it, unlike DataSets,
        /// Categories and DynamicFilterConfiguration.
        /// </summary>
        public List<ContextualFilter> ContextualFilters { get; set; }

        public string ProviderName { get; set; }

        public string AllowAllFieldsForConnection { get; set; }

        public Categories Categories { get; set; }

        public IList<DataSet> DataSets { get; set; }
        #endregion
    }
}
