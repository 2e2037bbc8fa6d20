using OfficeOpenXml;

namespace Weltetia.Data.Sources.Components
{
    /// <summary>
    /// ReadSheet of the EPPlus build the reader was written for: EPPlus 4.5 has no such call and
    /// reads a worksheet's cells when its dimension is first asked for.
    /// </summary>
    internal static class ExcelSheetExtensions
    {
        public static void ReadSheet(this ExcelWorksheet sheet)
        {
            ExcelAddressBase dimension = sheet.Dimension;
        }

        public static void ReadSheet(this ExcelRangeBase range)
        {
            range.Worksheet.ReadSheet();
        }
    }
}
