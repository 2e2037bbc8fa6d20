/*
 * Holds one web part's grid settings as a plain object that is saved as JSON and read back:
 * filtering, grouping, sorting, column and row formatting, paging, theme, export and editing
 * flags. The constructors that take a web part ID build a ready-to-use grid, with interaction
 * switched on and empty column, row-format and paging objects. The parameterless constructor sets
 * nothing, so an instance that Json.NET builds from stored text holds only what that text holds.
 * Culture and date format fall back to fixed defaults when they are read while empty.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Weltetia.DataGrid.Components;
using Weltetia.Data.Sources.Operations;

namespace Weltetia.DataGrid
{
    public class DataGridConfiguration
    {
        public const string DEFAULT_THEME = "metro";

        public string WebPartID { get; set; }

        private string _cultureCode;
        public string CultureCode
        {
            get
            {
                // The default is written back to the field on first read, so a null or empty value
                // reads as en-US and is also serialized as en-US.
                if (string.IsNullOrEmpty(_cultureCode))
                {
                    _cultureCode = "en-US";
                }
                return _cultureCode;
            }
            set
            {
                _cultureCode = value;
            }
        }

        private string _defaultDateDisplayFormat;
        public string DefaultDateDisplayFormat
        {
            get
            {
                // This uses the same fallback as CultureCode, so an empty format reads, and
                // serializes, as dd MMM yyyy.
                if (string.IsNullOrEmpty(_defaultDateDisplayFormat))
                {
                    _defaultDateDisplayFormat = "dd MMM yyyy";
                }

                return _defaultDateDisplayFormat;
            }
            set
            {
                _defaultDateDisplayFormat = value;
            }
        }

        public GridFilterSettings GridFilterSettings { get; set; }

        public GridAggregationSettings AggregationSettings { get; set; }

        public bool IsGridGroupingEnabled { get; set; }
        public bool IsGridSortingEnabled { get; set; }

        /// <summary>
        /// ColumnConfiguration[ColumnName]
        /// </summary>
        public IDictionary<string, ColumnConfiguration> ColumnConfigurations { get; set; }

        public IList<RowConditionalFormatting> RowConditionalFormattings { get; set; }

        public GridPagingSetting PagingSetting { get; set; }

        public string SelectedTheme { get; set; }

        public ExportSettings ExportSettings { get; set; }

        public bool AllowColumnWidthResize { get; set; }

        public bool AllowColumnReOrder { get; set; }

        public bool AllowEditRecord { get; set; }

        public List<Data.Sources.Operations.ContextualFilter> ContextualFilters { get; set; }

        /// <summary>
        /// Replaces any filter settings with a fresh object and turns grouping, sorting, width
        /// resize and reorder back on; editing, columns, paging and export are left as they are.
        /// </summary>
        public void ResetInteraction()
        {
            GridFilterSettings = new GridFilterSettings();
            IsGridGroupingEnabled = true;
            IsGridSortingEnabled = true;
            AllowColumnWidthResize = true;
            AllowColumnReOrder = true;
        }

        public DataGridConfiguration()
        {
        }

        public DataGridConfiguration(string webPartID)
        {
            WebPartID = webPartID;
            // Together with the three lines below, this gives a new grid its starting state:
            // interaction enabled, no column configurations, no row formats and default paging.
            ResetInteraction();
            ColumnConfigurations = new Dictionary<string, ColumnConfiguration>();
            RowConditionalFormattings = new List<RowConditionalFormatting>();
            PagingSetting = new GridPagingSetting();
        }

        public DataGridConfiguration(string webPartdID, NumberFormatType numberFormatType)
            : this(webPartdID)
        {
            // Runs after the chained constructor, so it replaces the lazy default: Regular gives
            // en-EU, and any other format gives en-US.
            CultureCode = (numberFormatType == NumberFormatType.Regular) ? "en-EU" : "en-US";
        }
    }
}
