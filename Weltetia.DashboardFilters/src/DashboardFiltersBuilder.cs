/*
 * Prepares what the filters web part needs to render its filters. It builds the settings JSON for
 * the client script, the distinct values or the value range of a filter taken across every data
 * part it is connected to, and a tree of grouped dates for date drop-downs. Each connected data
 * part is first built through GetDataSource. That method pushes the filters already applied to
 * that web part into the data part's configuration, and wraps the data for filters that act on
 * rendered data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Weltetia.Data.Sources;
using Weltetia.Data.Sources.Base;
using Weltetia.Data.Sources.Components;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Operations;

namespace Weltetia.DashboardFilters
{
    public static class DashboardFiltersBuilder
    {
        /// <summary>
        /// The settings object the filters' client script renders the filters from.
        /// </summary>
        public static string GetDashboardFiltersSettings(DashboardFiltersConfiguration configuration, string dashboardFiltersPanelID, string lblMessageID, bool isPreview, string width, string pageUrl)
        {
            return JsonConvert.SerializeObject(new
            {
                configuration = configuration,
                panelID = dashboardFiltersPanelID,
                messageID = lblMessageID,
                isPreview = isPreview,
                width = width,
                pageUrl = pageUrl
            });
        }

        /// <summary>
        /// The distinct values of each connected data part's field, in one list without repeats;
        /// each data part first takes the filters applied on it.
        /// </summary>
        public static List<T> GetUnifiedDistinctValues<T>(Dictionary<FilterConnection, DataSourceConfiguration> dataSources, List<WeltetiaFilterOnSource> filtersOnSource)
        {
            var values = new List<T>();
            foreach (var dataSource in dataSources)
            {
                // Values keep the order in which they are first met, data part by data part in the
                // dictionary's order. Repeats are dropped through List.Contains with the type's
                // default equality.
                foreach (T value in GetDataSource(dataSource, filtersOnSource).GetDistinctValues<T>(dataSource.Key.ConnectionField))
                {
                    if (!values.Contains(value))
                    {
                        values.Add(value);
                    }
                }
            }
            return values;
        }

        /// <summary>
        /// The lowest and highest value of the connected data parts' fields.
        /// </summary>
        public static DataColumnPeaks GetUnifiedMinMaxValues(Dictionary<FilterConnection, DataSourceConfiguration> dataSources, List<WeltetiaFilterOnSource> filtersOnSource)
        {
            DataColumnPeaks unified = null;
            foreach (var dataSource in dataSources)
            {
                DataColumnPeaks peaks = GetDataSource(dataSource, filtersOnSource).GetDataColumnPeaks(dataSource.Key.ConnectionField);
                // The first data part's peaks are taken as they are. Each later one widens the
                // range through Math.Min and Math.Max. With no data parts, a default
                // DataColumnPeaks comes back.
                unified = unified == null ? peaks : new DataColumnPeaks { Min = Math.Min(unified.Min, peaks.Min), Max = Math.Max(unified.Max, peaks.Max) };
            }
            return unified ?? new DataColumnPeaks();
        }

        /// <summary>
        /// The dates grouped by the drop-down's date parts, outermost first; each node's value is
        /// in the form a hierarchical date filter reads (2026, HY1'2026, Q1'2026, Jan'2026, 2026-01-15).
        /// </summary>
        public static List<DateNode> BuildHierarchicalDateStructure(List<DateTime> dates, List<GroupDatesPart> dateParts)
        {
            // A null list of date parts is treated as empty, and an empty list yields null rather
            // than an empty tree.
            return BuildDateLevel(dates, dateParts ?? new List<GroupDatesPart>(), 0);
        }

        private static List<DateNode> BuildDateLevel(IEnumerable<DateTime> dates, List<GroupDatesPart> dateParts, int level)
        {
            // Past the last date part, the leaves get null Items, not an empty list.
            if (level >= dateParts.Count)
            {
                return null;
            }
            // Sorting before grouping makes the groups come out in date order, since GroupBy keeps
            // the order of each key's first appearance.
            return dates.OrderBy(d => d)
                .GroupBy(d => GetDateValue(d, dateParts[level]))
                .Select(g => new DateNode { Part = dateParts[level], Value = g.Key, Items = BuildDateLevel(g, dateParts, level + 1) })
                .ToList();
        }

        private static string GetDateValue(DateTime date, GroupDatesPart part)
        {
            switch (part)
            {
                case GroupDatesPart.Year:
                    return date.Year.ToString(CultureInfo.InvariantCulture);
                case GroupDatesPart.HalfYear:
                    // Half-years and quarters come from the month: August gives (8-1)/6+1 = 2, so
                    // HY2'2025, and (8-1)/3+1 = 3, so Q3'2025. The year is part of the key, so the
                    // same quarter in different years stays separate.
                    return string.Format(CultureInfo.InvariantCulture, "HY{0}'{1}", (date.Month - 1) / 6 + 1, date.Year);
                case GroupDatesPart.Quarter:
                    return string.Format(CultureInfo.InvariantCulture, "Q{0}'{1}", (date.Month - 1) / 3 + 1, date.Year);
                case GroupDatesPart.Month:
                    // The quoted \' writes a literal apostrophe, and InvariantCulture keeps the
                    // month name the same on any server locale, as in Aug'2025. Any other part
                    // falls to the full yyyy-MM-dd date.
                    return date.ToString("MMM'\\''yyyy", CultureInfo.InvariantCulture);
                default:
                    return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }

        private static IDataSource GetDataSource(KeyValuePair<FilterConnection, DataSourceConfiguration> dataSource, List<WeltetiaFilterOnSource> filtersOnSource)
        {
            var renderedDataFilters = new List<FilterOperation>();
            foreach (var filterOnSource in filtersOnSource.Where(f => f.WebPartID == dataSource.Key.WebPartID))
            {
                // This writes into the configuration object passed in: filters not marked
                // ApplyFilterOnRenderedData are added to its own FilterOperations list.
                if (dataSource.Value.FilterOperations == null)
                {
                    dataSource.Value.FilterOperations = new List<FilterOperation>();
                }
                foreach (var filter in filterOnSource.Filters)
                {
                    if (filter.ApplyFilterOnRenderedData)
                        renderedDataFilters.Add(filter);
                    else
                        dataSource.Value.FilterOperations.Add(filter);
                }
            }
            IDataSource source = DataSourceFactory.GetDataSource(dataSource.Value);
            // Filters on rendered data are applied afterwards. The data is read through
            // GetData(null) and wrapped in a TableData source under the same unique key, carrying
            // only those filters.
            if (renderedDataFilters.Count > 0)
            {
                var configuration = new DataSourceConfiguration(DataSourceType.TableData, dataSource.Value.DataSourceUniqueKey);
                configuration.FilterOperations = renderedDataFilters;
                return new DataTableSource(configuration, source.GetData(null));
            }
            return source;
        }
    }

    /// <summary>
    /// One value of a date drop-down and the values of the next date part within it.
    /// </summary>
    public class DateNode
    {
        public GroupDatesPart Part { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Null at the last date part.
        /// </summary>
        public List<DateNode> Items { get; set; }
    }
}
