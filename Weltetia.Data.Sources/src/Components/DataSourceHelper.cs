/*
 * Builds the selectable data source list: every DataSourceType value except TableData, paired with
 * a localized display name.
 */
using System;
using System.Collections.Generic;
using Weltetia.Data.Sources.Base;

namespace Weltetia.Data.Sources.Components
{
    public static class DataSourceHelper
    {
        /// <summary>
        /// Gets the available data source list.
        /// </summary>
        /// <returns></returns>
        public static IList<KeyValuePair<DataSourceType, string>> GetAvailableDataSourceList()
        {
            List<KeyValuePair<DataSourceType, string>> dataSourceNameList = new List<KeyValuePair<DataSourceType, string>>();
            foreach (DataSourceType dataSourceType in Enum.GetValues(typeof(DataSourceType)))
            {
                if (dataSourceType != DataSourceType.TableData)
                {
                    // The resource key is DataSourceName_ plus the lowercased enum name, so ODBC
                    // looks up DataSourceName_odbc; entries follow the value order returned by
                    // Enum.GetValues.
                    dataSourceNameList.Add(new KeyValuePair<DataSourceType, string>(
                        dataSourceType,
                        DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString(string.Format("DataSourceName_{0}", dataSourceType.ToString().ToLowerInvariant()))
                        ));
                }
            }

            return dataSourceNameList;
        }
    }
}
