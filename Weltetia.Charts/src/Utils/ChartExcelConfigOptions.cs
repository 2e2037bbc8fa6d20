/*
 * Copies Excel data-source settings held as strings onto an ExcelDataSourceConfiguration. Empty
 * strings become null through NullIfEmpty, and the location, range-selection and number-format
 * enums are derived from string flags.
 */
using System;
using Weltetia.Common.Utils.Extension;
using Weltetia.Data.Sources.Configuration;
using Weltetia.Data.Sources.Operations;

namespace Weltetia.Charts.Utils
{
    public class ChartExcelConfigOptions
    {
        public string FileUrl { get; set; }
        public string FilePassword { get; set; }
        public string Username { get; set; }
        public string FileLocation { get; set; }
        public string Password { get; set; }
        public string SheetName { get; set; }
        public string Range { get; set; }
        public string NamedRange { get; set; }
        public void CopyConfig(ExcelDataSourceConfiguration excelDataSourceConfig, string numberFormat)
        {
            excelDataSourceConfig.FilePath = FileUrl.NullIfEmpty();
            excelDataSourceConfig.FilePassword = FilePassword.NullIfEmpty();
            excelDataSourceConfig.NetworkUserName = Username.NullIfEmpty();
            excelDataSourceConfig.NetworkPassword = Password.NullIfEmpty();
            excelDataSourceConfig.SheetName = SheetName.NullIfEmpty();
            excelDataSourceConfig.SheetRange = Range.NullIfEmpty();
            excelDataSourceConfig.NamedRange = NamedRange.NullIfEmpty();

            // A null, empty or "0" FileLocation gives CurrentSite; any other value, such as "1",
            // gives Network.
            excelDataSourceConfig.LocationType = String.IsNullOrEmpty(FileLocation) || FileLocation.Equals("0") ? ExcelFileLocationType.CurrentSite : ExcelFileLocationType.Network;
            // Only NamedRange decides the selection type: a non-empty name gives NamedRange even
            // when Range is also set.
            excelDataSourceConfig.ExcelRangeType = String.IsNullOrEmpty(NamedRange) ? ExcelRangeSelectionType.WorkSheet : ExcelRangeSelectionType.NamedRange;
            // numberFormat must not be null because Equals is called on it. "0" gives Regular and
            // every other string gives European.
            excelDataSourceConfig.NumberFormat = numberFormat.Equals("0") ? NumberFormatType.Regular : NumberFormatType.European;
        }
    }
}
