/*
 * Opens the configured workbook through ExcelFileHelper, reads it with an ExcelReader, and returns
 * a DataTable, sheet names, named ranges or a sheet's used range. Each call opens and disposes its
 * own stream and reader, so no state is shared between calls and each one reads the file again.
 * Exceptions whose message contains known text are replaced with WeltetiaDataSourceException
 * carrying a localized message, and any other exception is rethrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Operations;
namespace Weltetia.Data.Sources.Components
{
    public class ExcelDataHelper
    {
        /// <summary>
        /// To get Data from Excel
        /// </summary>
        /// <param name="excelConfig">ExcellDataSourceConfiguration</param>
        /// <returns>Data Table</returns>
        internal static DataTable GetDataFromExcel(ExcelDataSourceConfiguration excelConfig)
        {
            // A row limit of zero means no limit, so the whole range is returned.
            return GetDataFromExcel(excelConfig, 0);
        }
        /// <summary>
        /// Reads either the configured named range or the sheet range, then cuts the table to
        /// RowLimit data rows. The limit is applied after the reader has turned the first non-blank
        /// row into column names, so the header is not counted: 10 data rows with RowLimit 3 end
        /// with data rows 0 to 2.
        /// </summary>
        internal static DataTable GetDataFromExcel(ExcelDataSourceConfiguration excelConfig, int RowLimit)
        {
            DataTable dataFromExcel = null;
            try
            {
                // This using disposes the stream at the end of the block. ExcelReader.Dispose also
                // disposes it first, and a Stream allows a second Dispose. The using still closes
                // the stream if the reader's constructor throws.
                using (Stream excelFileStream = ExcelFileHelper.GetExcelFileStream(excelConfig))
                {
                    // Any value other than NamedRange takes the sheet branch. There, GetDTByRange
                    // still treats SheetRange as a workbook name first when a name matches it.
                    if (excelConfig.ExcelRangeType == ExcelRangeSelectionType.NamedRange)
                    {
                        using (ExcelReader Excel = new ExcelReader(excelFileStream, excelConfig.FilePassword))
                        {
                                dataFromExcel = Excel.GetDTByNamedRange(excelConfig.NamedRange);
                        }
                    }
                    else
                    {
                        using (ExcelReader Excel = new ExcelReader(excelFileStream, excelConfig.FilePassword))
                        {
                            dataFromExcel = Excel.GetDTByRange(excelConfig.SheetName, excelConfig.SheetRange);
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                // Only a failure whose message contains this text is mapped to the localized
                // invalid-location message. ExcelFileHelper rewraps SharePoint failures with their
                // original message, so that text still reaches this check.
                if (ex1.Message.Contains("Cannot open file"))
                {
                    throw new WeltetiaDataSourceException(
                        DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_Excel_InvalidUrlException"));
                }
                else
                {
                    throw ex1;
                }
            }
            // The reader returns null when the workbook has no sheets, the name or sheet is not
            // found, or the sheet has no cells. A null table skips the limit and is returned as
            // null.
            if (RowLimit > 0 && dataFromExcel != null)
            {
                while (dataFromExcel.Rows.Count > RowLimit)
                {
                    // Rows are removed from the end, so the first RowLimit rows keep their order.
                    dataFromExcel.Rows.RemoveAt(dataFromExcel.Rows.Count - 1);
                }
            }
            return dataFromExcel;
        }
            /// <summary>
        /// To get sheetnames
        /// </summary>
        /// <param name="excelConfig">ExcellDataSourceConfiguration</param>
        /// <returns>SheetNames</returns>
        internal static string[] GetSheetNames(ExcelDataSourceConfiguration excelConfig)
        {
            // Stays null when the workbook has no worksheets, because GetWorksheetNames returns
            // null rather than an empty array.
            string[] sheetNames = null;
            try
            {
                using (Stream excelFileStream = ExcelFileHelper.GetExcelFileStream(excelConfig))
                {
                    using (ExcelReader Excel = new ExcelReader(excelFileStream, excelConfig.FilePassword))
                    {
                        sheetNames = Excel.GetWorksheetNames;
                    }
                }
            }
            catch (Exception ex1)
            {
                // Besides the open failure, two reader messages about a missing and a wrong
                // password are each mapped to their own localized message. Anything else is
                // rethrown.
                if (ex1.Message.Contains("Cannot open file"))
                {
                    throw new WeltetiaDataSourceException(
                        DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_Charts_InvalidUrlException"));
                }
                else if (ex1.Message.Contains("Please enter the password."))
                {
                    throw new WeltetiaDataSourceException(
                        DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WP_ExcelPasswordProtected"));
                }
                else if (ex1.Message.Contains("Invalid password"))
                {
                    throw new WeltetiaDataSourceException(
                        DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("WP_ExcelPasswordIncorrectInfoResponse"));
                }
                else
                {
                    throw ex1;
                }
            }
            return sheetNames;
        }

        /// <summary>
        /// Returns each sheet name as both key and value. A null name array from GetSheetNames
        /// gives an empty list instead of null.
        /// </summary>
        internal static IList<KeyValuePair<String,String>> GetExcelSheetNames(ExcelDataSourceConfiguration excelConfig)
        {
            IList<KeyValuePair<String, String>> worksheetnames = new List<KeyValuePair<String, String>>();
            string[] sheetNames = GetSheetNames(excelConfig);
            
            if (sheetNames!=null)
            {
                foreach (var sheetName in sheetNames)
                {
                    worksheetnames.Add(new KeyValuePair<string, string>(sheetName, sheetName.ToString()));
                }
            }
            return worksheetnames;
            
        }
            
            /// <summary>
            /// To get Named ranges
            /// </summary>
            /// <param name="excelConfig">ExcellDataSourceConfiguration</param>
            /// <returns>Named Ranges</returns>
            internal static IList<KeyValuePair<String, String>> GetNamedRanged(ExcelDataSourceConfiguration excelConfig)
            {
                // Returns the same list as GetAllNamedRanged for the same configuration.
                return GetAllNamedRanged(excelConfig);
            }
            /// <summary>
            /// To get All Named ranges
            /// </summary>
            /// <param name="excelConfig">ExcellDataSourceConfiguration</param>
            /// <returns>All Named Ranges</returns>
            internal static IList<KeyValuePair<String, String>> GetAllNamedRanged(ExcelDataSourceConfiguration excelConfig)
            {
                // Starts empty, so a workbook with no usable names returns an empty list and never
                // null.
                IList<KeyValuePair<String, String>> namedRange = new List<KeyValuePair<String, String>>();
                try
                {
                    using (Stream excelFileStream = ExcelFileHelper.GetExcelFileStream(excelConfig))
                    {
                        using (ExcelReader Excel = new ExcelReader(excelFileStream, excelConfig.FilePassword))
                        {
                            // Null when the workbook defines no names. The reader has already left
                            // out names whose address has no sheet part.
                            List<DefinedNamedRangedValue> namedList = Excel.GetNamedRange;                            
                            if (namedList != null)
                            {
                                foreach (DefinedNamedRangedValue named in namedList)
                                {

                                    // The name serves as both key and value.
                                    namedRange.Add(new KeyValuePair<string, string>(named.NamedRange, named.NamedRange));
                                }
                            }
                        }
                    }
                }
                catch (Exception ex1)
                {
                    if (ex1.Message.Contains("Cannot open file"))
                    {
                        throw new WeltetiaDataSourceException(
                            DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_Excel_InvalidUrlException"));
                    }
                    else
                    {
                        throw ex1;
                    }
                }
                return namedRange;
            }
        /// <summary>
        /// To get default range
        /// </summary>
        /// <param name="excelConfig">ExcellDataSourceConfiguration</param>
        /// <param name="workSheetName">workSheetName</param>
        /// <returns>Default Range</returns>
        internal static string GetDefaultExcelRange(string workSheetName, ExcelDataSourceConfiguration excelConfig)
        {
            // Stays empty when the sheet is not found or has no used cells.
            string defaultSheetRange = string.Empty;
            try
            {
                using (Stream excelFileStream = ExcelFileHelper.GetExcelFileStream(excelConfig))
                {
                    using (ExcelReader Excel = new ExcelReader(excelFileStream, excelConfig.FilePassword))
                    {
                        DefinedRangedValue range = Excel.GetRangeByWorksheetName(workSheetName);
                        if (range != null)
                        {
                            // FullAddress carries a sheet prefix and $ markers. For example,
                            // Sheet1!$A$1:$F$20 becomes A1:F20, a plain address that GetDTByRange
                            // can take as a sheet range.
                            defaultSheetRange = range.FullAddress.Split('!')[1].Replace("$", "");
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                // This method and GetSheetNames use the charts invalid-URL message key, while the
                // data and named-range reads use the Excel one.
                if (ex1.Message.Contains("Cannot open file"))
                {
                    throw new WeltetiaDataSourceException(
                        DataSourceLocalizationSettings.CommonStrings.GetLocalizedCommonString("Exception_Charts_InvalidUrlException"));
                }
                else
                {
                    throw ex1;
                }
            }
            return defaultSheetRange;
        }


    }
}
