/*
 * Turns CSV text into a DataTable whose columns get inferred types, and cleans separator
 * characters out of cell text. CreateDataTable picks a delimiter from a sample and parses every
 * record as strings. It then hands the table to DefineAndSetColumnsDataType, which scans each
 * column to choose Double, DateTime, Boolean, Decimal or String and copies values into a new typed
 * table, converting numeric ones through GetNumericValue. Currency detection in all these steps
 * shares the static currencyRegEx pattern and the CulturesInfo map from currency symbol to culture
 * name, both built once from the specific cultures when the type initializes.
 * RemoveSpecialCharacter works separately, editing a table in place.
 */
using System;
using System.Linq;
using System.Data;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Weltetia.Data.Sources.Configuration;
using System.Globalization;
using System.IO;
using Microsoft.VisualBasic.FileIO;
using Weltetia.Common.Utils;
using Weltetia.Data.Sources.Operations;
using System.Threading;

namespace Weltetia.Data.Sources.Components
{
    public class DataTableHelper
    {
        #region Constants
        /// <summary>
        /// Maps each currency symbol to the name of the first specific culture that uses it. It
        /// must be declared above currencyRegEx because static initializers run in textual order
        /// and GetCurrencySymbol fills this dictionary through ref.
        /// </summary>
        private static Dictionary<string, string> CulturesInfo = new Dictionary<string, string>();
        /// <summary>
        /// Alternation of one start-anchored group per culture's escaped symbol, shaped like
        /// (^sym1)|(^sym2)|..., with repeated symbols kept; the other methods append a digit group
        /// after it.
        /// </summary>
        public static string currencyRegEx = GetCurrencySymbol(ref CulturesInfo);
        /// <summary>
        /// Delimiter candidates for GetSeparator; their order decides ties.
        /// </summary>
        private static readonly string[] _separators = { ",", ";", "\t" };
        /// <summary>
        /// Characters that SplitCharacter trims from the ends of a cell.
        /// </summary>
        private static char[] trimParam = new char[] { ';', '#' };
        #endregion

        #region Numeric Values

        public static string GetCurrencySymbol(ref Dictionary<string, string> GetCulturesInfo)
        {
            StringBuilder currency = new StringBuilder();
            // Each specific culture except the invariant one gives a RegionInfo whose currency
            // symbol is read. A symbol shared by several cultures appears once per culture in the
            // pattern, but only the first culture is kept in the map.
            foreach (CultureInfo IC in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                if (!IC.Equals(CultureInfo.InvariantCulture))
                {
                    RegionInfo ri = new RegionInfo(IC.Name);
                    currency.Append("(^" + Utils.EscapeRegexCharacters(ri.CurrencySymbol) + ")|");
                    if (!GetCulturesInfo.ContainsKey(ri.CurrencySymbol))
                    {
                        GetCulturesInfo.Add(ri.CurrencySymbol, IC.Name);
                    }
                }
            }

            // Drops the trailing | left after the last appended group.
            currency.Remove(currency.Length - 1, 1);

            return currency.ToString();
        }

        /// <summary>
        /// Defines the columns types
        /// </summary>
        /// <param name="sourceDataTable">Source Data Table</param>
        /// <returns>Updated Data table</returns>
        public static DataTable DefineAndSetColumnsDataType(DataTable sourceDataTable, NumberFormatType numberFormat)
        {
            // A fresh table is built rather than retyping columns in place, since a DataColumn's
            // DataType cannot change once the table holds data.
            DataTable table = new DataTable();
            foreach (DataColumn col in sourceDataTable.Columns)
            {
                // Each flag starts true and is cleared by the first non-empty value that fails its
                // test. A column with no non-empty values keeps every flag and becomes Double.
                bool isDouble = true;
                bool isDateTime = true;
                bool isBoolean = true;
                bool isCurrencyToMoney = true;
                for (int i = 0; i < sourceDataTable.Rows.Count; i++)
                {
                    String colvalue = sourceDataTable.Rows[i][col].ToString();
                    // Empty strings are written back as DBNull in the caller's source table, which
                    // keeps them out of type inference and lets ConvertRowTodataType pass them on
                    // as nulls.
                    if (String.IsNullOrEmpty(colvalue) || sourceDataTable.Rows[i][col] == DBNull.Value)
                    {
                        sourceDataTable.Rows[i][col] = DBNull.Value;
                    }
                    else
                    {
                        isDouble = isDouble && IsNumeric(colvalue, numberFormat);
                        isDateTime = isDateTime && IsDateTime(colvalue);
                        isBoolean = isBoolean && IsBoolean(colvalue);
                        isCurrencyToMoney = isCurrencyToMoney && IsCurrency(colvalue.Trim());
                    }
                }
                // The order sets priority when several tests pass. A column of 1 and 0 becomes
                // Double, not Boolean, while true/false values fail only the numeric and date
                // tests and become Boolean.
                if (isDouble)
                {
                    table.Columns.Add(col.ColumnName, Type.GetType("System.Double"));
                }
                else if (isDateTime)
                {
                    table.Columns.Add(col.ColumnName, Type.GetType("System.DateTime"));
                }
                else if (isBoolean)
                {
                    table.Columns.Add(col.ColumnName, Type.GetType("System.Boolean"));
                }
                else if (isCurrencyToMoney)
                {
                    // Reached only when every non-empty value starts with a known currency symbol
                    // and parses in that symbol's culture.
                    table.Columns.Add(col.ColumnName, Type.GetType("System.Decimal"));

                }
                else
                {
                    table.Columns.Add(col.ColumnName, Type.GetType("System.String"));
                }
            }

            // The second pass goes column by column. The first column's loop creates one row per
            // source row, and each later column finds those rows and fills its own cell.
            var _RowCount = sourceDataTable.Rows.Count;
            foreach (DataColumn col in sourceDataTable.Columns)
            {

                for (int i = 0; i < _RowCount; i++)
                {
                    // True for every column after the first, since the first column's loop created
                    // the rows.
                    if (table.Rows.Count > 0 && table.Rows.Count > i)
                    {
                        if (table.Rows[i] != null)
                        {
                            table.Rows[i][col.ColumnName] = ConvertRowTodataType(table.Columns[col.ColumnName], sourceDataTable.Rows[i], col, numberFormat);
                        }
                    }
                    else
                    {
                        DataRow row = table.NewRow();
                        // Caption equals ColumnName unless set otherwise, which holds for the
                        // columns CreateDataTable adds.
                        row[col.Caption] = ConvertRowTodataType(table.Columns[col.ColumnName], sourceDataTable.Rows[i], col, numberFormat);
                        table.Rows.Add(row);
                    }

                }
            }
            return table;
        }

        /// <summary>
        /// Determines whether string is a Decimal
        /// </summary>
        /// <param name="token">Input String</param>
        /// <returns>Result as boolean</returns>
        private static bool IsNumeric(string token, NumberFormatType numberFormat)
        {
            bool validFormat = false;
            double num;
            StringBuilder regularExpression = new StringBuilder();
            // Same pattern as in IsCurrency and GetNumericValue: the start-anchored symbol
            // alternation followed by a digit group.
            regularExpression.Append(currencyRegEx + "" + "(\\d+(?:\\.\\d{1,2})?)");

            // A token with any currency match is never numeric here, so currency values fall
            // through to IsCurrency and end up Decimal instead of Double.
            if (Regex.Match(token, regularExpression + "").Length > 0)
            {
                return false;
            }
            // European parses with de-DE (comma decimal, dot grouping), so 1.234,5 gives 1234.5;
            // otherwise en-US is used. NumberStyles.Any also accepts signs, parentheses, exponents
            // and surrounding whitespace.
            if (numberFormat == NumberFormatType.European)
            {
                validFormat = double.TryParse(token, NumberStyles.Any, CultureInfo.GetCultureInfo("de-DE"), out num);
            }
            else
            {
                validFormat = double.TryParse(token, NumberStyles.Any, CultureInfo.GetCultureInfo("en-US"), out num);
            }

            return validFormat;
        }

        /// <summary>
        /// Determines whether string is a DataTime
        /// </summary>
        /// <param name="token">Input String</param>
        /// <returns>Result as boolean</returns>
        private static bool IsDateTime(string token)
        {
            DateTime dt;
            // Parses with the current culture. Callers pass only non-empty values, so the result
            // rests on TryParse.
            return DateTime.TryParse(token, out dt) || string.IsNullOrEmpty(token);
        }

        /// <summary>
        /// Determines whether string is a boolean
        /// </summary>
        /// <param name="token">Input String</param>
        /// <returns>Result as boolean</returns>
        private static bool IsBoolean(string token)
        {
            // Case-insensitive after trimming, so " TRUE " counts as Boolean.
            return token.Trim().ToLower() == "true" || token.Trim().ToLower() == "false" || string.IsNullOrEmpty(token);
        }

        private static bool IsCurrency(string cellValue)
        {
            decimal validFormat;
            validFormat = new decimal();
            StringBuilder regularExpression = new StringBuilder();
            regularExpression.Append(currencyRegEx + "" + "(\\d+(?:\\.\\d{1,2})?)");

            // The matched text is looked up in CulturesInfo. The cell must then parse with that
            // culture's number format for the value to count as currency, and a match not found in
            // the map makes it non-currency.
            var _matchCurrency = Regex.Match(cellValue, regularExpression + "");
            if (_matchCurrency.Length > 0)
            {
                // A failure during the lookup, such as GetCultureInfo throwing for the stored
                // name, becomes false instead of an exception.
                try
                {

                    if (CulturesInfo.ContainsKey(_matchCurrency.Value.ToString()))
                    {
                        return decimal.TryParse(cellValue, NumberStyles.Any,
                                                              CultureInfo
                                                              .GetCultureInfo(CulturesInfo[_matchCurrency.Value.ToString()].ToString())
                                                              .NumberFormat,
                                                              out validFormat);

                    }
                    else
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

        }

        #endregion Numeric Values

        #region Data Convert
        /// <summary>
        /// Converts the data type
        /// </summary>
        /// <param name="column">The column.</param>
        /// <param name="row">The row.</param>
        /// <param name="sourceColumn">The source column.</param>
        private static object ConvertRowTodataType(DataColumn column, DataRow row, DataColumn sourceColumn, NumberFormatType numberFormat)
        {
            object value = new object();
            StringBuilder regularExpression = new StringBuilder();
            // Only Double and Decimal columns are converted here. Every other type gets the raw
            // source value and relies on the typed column converting it when assigned.
            var _datatype = column.DataType.FullName;

            if (_datatype == "System.Double" || _datatype == "System.Decimal")
            {

                // In a Double column every non-empty value failed the currency match, so
                // GetNumericValue parses it as a double. In a Decimal column every value matched a
                // known symbol, so a decimal comes back.
                value = row[sourceColumn] == DBNull.Value ? DBNull.Value : GetNumericValue(Convert
                                                                                .ToString(row[sourceColumn]).Trim(), numberFormat);

            }
            else
            {
                value = row[sourceColumn];
            }


            return value;
        }

        /// <summary>
        /// Gets the numeric value.
        /// </summary>
        /// <param name="token">The token.</param>
        private static object GetNumericValue(string token, NumberFormatType numberFormat)
        {
            double returnValue = 0;
            decimal _CurrencyValue;
            _CurrencyValue = new decimal();
            StringBuilder regularExpression = new StringBuilder();
            regularExpression.Append(currencyRegEx + "" + "(\\d+(?:\\.\\d{1,2})?)");

            var _matchCurrency = Regex.Match(token, regularExpression + "");

            // A match with a known symbol returns a decimal parsed in that symbol's culture, or 0
            // if parsing fails. A match whose text is not in the map skips both culture branches
            // below and returns 0.0.
            if (_matchCurrency.Length > 0)
            {
                try
                {
                    if (CulturesInfo.ContainsKey(_matchCurrency.Value.ToString()))
                    {
                        decimal.TryParse(token, NumberStyles.Any,
                                                              CultureInfo
                                                              .GetCultureInfo(CulturesInfo[_matchCurrency.Value.ToString()].ToString())
                                                              .NumberFormat,
                                                              out _CurrencyValue);
                        return _CurrencyValue;
                    }
                }
                catch
                {
                }
            }
            else if (numberFormat == NumberFormatType.European)
            {
                // Without a currency match, the number format picks de-DE or en-US, and a failed
                // parse leaves 0.
                double.TryParse(token, NumberStyles.Any, CultureInfo
                                                    .GetCultureInfo("de-DE"), out returnValue);
            }
            else
            {
                double.TryParse(token, NumberStyles.Any, CultureInfo
                                                     .GetCultureInfo("en-US"), out returnValue);

            }
            return returnValue;
        }

        #endregion

        #region CSV Data Source

        private static string GetSeparator(string source)
        {
            Dictionary<string, int> separatorCounts = new Dictionary<string, int>();
            foreach (string separator in _separators)
            {
                // Counts occurrences by the length lost when the separator is removed, which
                // equals the count because each candidate is one character; a;b;c gives 2 for ;
                // and 0 for comma and tab.
                int count = source.Length - source.Replace(separator, "").Length;
                separatorCounts.Add(separator, count);
            }
            // OrderByDescending is stable, so ties go to the earlier candidate, and text with none
            // of them gets a comma.
            return (from o in separatorCounts orderby o.Value descending select o).First().Key;
        }

        public static DataTable CreateDataTable(string inputString, CSVDataSourceConfiguration csvConfig)
        {

            #region Initial Configuration
            DataTable dt = new DataTable();
            // Only the first 1000 characters are sampled; Remove(1000) keeps exactly those.
            string _separator = GetSeparator(inputString.Length < 1000 ? inputString : inputString.Remove(1000));

            TextFieldParser csvParser = new TextFieldParser(new StringReader(inputString));
            csvParser.TextFieldType = FieldType.Delimited;
            csvParser.Delimiters = new string[] { _separator.ToString() };
            // Fields wrapped in quotes may contain the delimiter without being split.
            csvParser.HasFieldsEnclosedInQuotes = true;
            #endregion

            // The first record supplies the column names, and a repeated name makes Columns.Add
            // throw DuplicateNameException. Empty input returns null here and leaves the table
            // with no columns.
            string[] columnHeaderFields = csvParser.ReadFields();
            if (columnHeaderFields != null)
            {
                foreach (string columnNames in columnHeaderFields)
                {
                    dt.Columns.Add(columnNames);
                }
            }
            while (!csvParser.EndOfData)
            {
                string[] fieldData = csvParser.ReadFields();
                // Each field fills one column in order. A record with more fields than header
                // columns makes Rows.Add throw, while one with fewer leaves the remaining cells
                // empty.
                dt.Rows.Add(fieldData);
            }

            csvParser.Close();

            // Guarantees at least one column, so the typing step always receives a table with a
            // column.
            if (dt.Columns.Count == 0)
            {
                dt.Columns.Add("NoData");
            }

            // Typing returns a new table; the parsed string table is used only as its input.
            return DefineAndSetColumnsDataType(dt, csvConfig.NumberFormat);
        }

        public static DataTable RemoveSpecialCharacter(DataTable resultTable)
        {
            resultTable.Clone();

            // Edits cells in place and returns the same instance it was given.
            var _rows = resultTable.Rows.GetEnumerator();
            while (_rows.MoveNext())
            {
                DataRow _rw = (DataRow)_rows.Current;
                for (int index = 0; index < _rw.ItemArray.Length; index++)
                {
                    // Any cell whose text contains ; or # is rewritten by SplitCharacter.
                    if (Regex.IsMatch(_rw.ItemArray[index].ToString(), @"([\;\#])+"))
                    {
                        _rw[index] = SplitCharacter(_rw.ItemArray[index].ToString());
                        // AcceptChanges after each edit commits the row, so rewritten rows end up
                        // Unchanged rather than Modified.
                        _rw.AcceptChanges();
                    }
                }
            }

            return resultTable;
        }

        private static object SplitCharacter(string rwItem)
        {
            // Each match is one run of consecutive ; or # characters, keyed by its start index, so
            // the count is the number of separate runs.
            var _matchCell1 = Regex.Matches(rwItem, @"([\;\#])+")
                        .Cast<Match>()
                        .ToDictionary(m => m.Groups[1].Index.ToString(),
                                      m => m.Groups[2].Value);

            // With three or more runs the cell is treated as a list: a;#b;#c;# trims to a;#b;#c,
            // drops # and becomes a,b,c. Fewer runs only trim the ends, so #x; becomes x and a;b
            // stays a;b.
            if (_matchCell1.Count > 2)
            {
                rwItem = rwItem.TrimStart(trimParam).TrimEnd(trimParam).Replace("#", "").Replace(";", ",");
            }
            else
            {
                rwItem = rwItem.Trim(trimParam);
            }
            return rwItem;
        }

        #endregion
    }
}
