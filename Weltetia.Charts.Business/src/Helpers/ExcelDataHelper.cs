/*
 * Reads the workbook that a provider configuration points to and returns its sheet names, defined
 * names, a sheet's used range or a DataTable of its cells. The configuration's Connection JSON is
 * deserialized into ExcelConfiguration, ExcelFileHelper fetches the file, and ExcelReader opens it
 * with the optional password. Each public method does this separately, so every call fetches and
 * parses the file again. An exception whose message contains "Cannot open file" becomes a
 * WeltetiaChartsException, and any other exception is rethrown.
 */
using System;
using System.Collections.Generic;
using Weltetia.Common.Utils;
using Weltetia.Charts.DAL;
using Weltetia.Charts.DAL.Providers;
using Weltetia.Charts.Business.Providers;
using Weltetia.Charts.Business.ProviderResponse;
using System.Data;
using System.IO;
using Newtonsoft.Json;
using Weltetia.Data.Sources.Components;
namespace Weltetia.Charts.Business.Helpers
{

    static class ExcelDataHelper
    {
        /// <summary>
        /// Matched against the integer value of ProviderConfiguration.EntityScope in
        /// GetDataFromExcel; only NamedRange is compared, and any other value takes the
        /// sheet-and-range path.
        /// </summary>
        private enum XLSXRangeSelection
        {
            Worksheet = 1,
            NamedRange = 2

        }
        internal static ExcelConfiguration GetExcelConfiguraionParams(ProviderConfiguration Configuration)
        {
            // Configuration.Connection must hold JSON whose property names match
            // ExcelConfiguration; absent properties stay null, and every other method here depends
            // on this result.
            ExcelConfiguration excelconfiguration = JsonConvert.DeserializeObject<ExcelConfiguration>(Configuration.Connection);
            return excelconfiguration;
        }

        internal static IList<Instance> GetInstances(ProviderConfiguration Configuration)
        {
            IList<Instance> lstinstance = new List<Instance>();
            // GetSheetNames returns null for a workbook with no sheets, so the guard below turns
            // that case into an empty list.
            string[] sheetnames = GetSheetNames(Configuration);
            if (sheetnames != null)
            {
                foreach (string sheetname in sheetnames)
                {
                    lstinstance.Add(new Instance(sheetname, sheetname.ToString()));
                }
            }
            return lstinstance;
        }
        internal static IList<Instance> GetNamedRanged(ProviderConfiguration Configuration)
        {
            return GetAllNamedRanged(Configuration);
        }

        internal static string GetDefaultExcelRange(string workSheetName, ProviderConfiguration Configuration)
        {
            string defaultRange = string.Empty;
            ExcelConfiguration excelconfiguration = GetExcelConfiguraionParams(Configuration);
            try
            {
                using (Stream finalstream = ExcelFileHelper.GetExcelFileStream(Configuration, excelconfiguration))
                {
                    using (ExcelReader reader = new ExcelReader(finalstream, excelconfiguration.FilePassword))
                    {
                        DefinedRangedValue rangedValue = reader.GetRangeByWorksheetName(workSheetName);
                        if (rangedValue != null)
                        {
                            // The sheet part before '!' is dropped and the '$' markers are
                            // removed, so "Data!$A$1:$C$10" gives "A1:C10". An unknown or empty
                            // sheet leaves the empty string.
                            defaultRange = rangedValue.FullAddress.Split('!')[1].Replace("$", "");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Only the message text decides the mapping; the localized invalid-URL message
                // replaces the original, and every other error is rethrown.
                if (exc.Message.Contains("Cannot open file"))
                {
                    throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_Charts_InvalidUrlException"));
                }
                else
                {
                    throw exc;
                }
            }
            return defaultRange;
        }
        internal static DataTable GetDataFromExcel(ProviderConfiguration Configuration)
        {
            return GetDataFromExcel(Configuration, 0);
        }
        internal static DataTable GetDataFromExcel(ProviderConfiguration Configuration, int RowLimit)
        {

            DataTable dtData = null;
            ExcelConfiguration excelconfiguration = GetExcelConfiguraionParams(Configuration);
            try
            {
                using (Stream finalstream = ExcelFileHelper.GetExcelFileStream(Configuration, excelconfiguration))
                {
                    // Named-range mode reads only NamedRange, while the other mode passes
                    // SheetName and Range, which GetDTByRange may still resolve as a defined name
                    // or expand from a wildcard.
                    if (Convert.ToInt32(Configuration.EntityScope) == (int)XLSXRangeSelection.NamedRange)
                    {
                        using (ExcelReader reader = new ExcelReader(finalstream, excelconfiguration.FilePassword))
                        {
                            dtData = reader.GetDTByNamedRange(excelconfiguration.NamedRange);
                        }
                    }
                    else
                    {
                        using (ExcelReader reader = new ExcelReader(finalstream, excelconfiguration.FilePassword))
                        {
                            dtData = reader.GetDTByRange(excelconfiguration.SheetName, excelconfiguration.Range);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                if (exc.Message.Contains("Cannot open file"))
                {
                    throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_Charts_InvalidUrlException"));
                }
                else
                {
                    throw exc;
                }
            }

            // Zero or a negative limit keeps every row. Otherwise rows are removed from the end,
            // so a table of 10 rows with a limit of 3 loses rows 10 to 4 and keeps the first
            // three.
            if (RowLimit > 0 && dtData != null)
            {
                while (dtData.Rows.Count > RowLimit)
                {
                    dtData.Rows.RemoveAt(dtData.Rows.Count - 1);
                }
            }
            return dtData;
        }

        internal static string[] GetSheetNames(ProviderConfiguration Configuration)
        {
            ExcelConfiguration excelconfiguration = GetExcelConfiguraionParams(Configuration);
            string[] sheetNames = null;
            try
            {
                using (Stream finalstream = ExcelFileHelper.GetExcelFileStream(Configuration, excelconfiguration))
                {
                    using (ExcelReader reader = new ExcelReader(finalstream, excelconfiguration.FilePassword))
                    {
                        // The reader gives null rather than an empty array when the workbook has
                        // no sheets, and that null is returned unchanged.
                        sheetNames = reader.GetWorksheetNames;
                    }
                }
            }
            catch (Exception exc)
            {
                if (exc.Message.Contains("Cannot open file"))
                {
                    throw new WeltetiaChartsException(ChartsLocalizationHelper.Settings.GetLocalizedCommonString("Exception_Charts_InvalidUrlException"));
                }
                else
                {
                    throw exc;
                }
            }
            return sheetNames;
        }
        internal static IList<Instance> GetAllNamedRanged(ProviderConfiguration Configuration)
        {
            ExcelConfiguration excelconfiguration = GetExcelConfiguraionParams(Configuration);
            IList<Instance> lstinstance = new List<Instance>();
            try
            {

                using (Stream finalstream = ExcelFileHelper.GetExcelFileStream(Configuration, excelconfiguration))
                {
                    using (ExcelReader reader = new ExcelReader(finalstream, excelconfiguration.FilePassword))
                    {
                        List<DefinedNamedRangedValue> lstnamedrange = reader.GetNamedRange;
                        if (lstnamedrange != null)
                        {
                            foreach (DefinedNamedRangedValue namedrange in lstnamedrange)
                            {
                                // Defined names whose address has no sheet part are already left
                                // out by the reader.
                                lstinstance.Add(new Instance(namedrange.NamedRange, namedrange.NamedRange));
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                if (exc.Message.Contains("Cannot open file"))
                {
                    // Unlike the other methods, this one uses a fixed English message instead of
                    // the localized string.
                    throw new WeltetiaChartsException("The URL of Excel file is invalid.");
                }
                else
                {
                    throw exc;
                }
            }
            return lstinstance;
        }
    }

    /// <summary>
    /// Filled only by JSON deserialization. Username, Password and a FileLocation other than empty
    /// or "0" select the impersonated file path in ExcelFileHelper; otherwise FileUrl is resolved
    /// through SharePoint.
    /// </summary>
    class ExcelConfiguration
    {
        public string FileUrl { get; set; }
        public string FilePassword { get; set; }
        public string SheetName { get; set; }
        public string Range { get; set; }
        public string NamedRange { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string FileLocation { get;set; }
        public ExcelConfiguration()
        {

        }
    }



}
