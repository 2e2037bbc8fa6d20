/*
 * Writes spreadsheet rows and cells into a SheetData in the order they are called. UpdateCellValue
 * adds one typed, styled cell and reuses the last row when its index matches. ApplyRowStyle
 * appends an empty row that carries a custom style, and a later UpdateCellValue with the same
 * index fills that row because it is still the last child.
 */
using System;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Weltetia.Common;
using Weltetia.Common.Structs.Enumerations;
using Weltetia.Common.Structs.Parameters;
using System.Web;
using Weltetia.Common.Structs.Classes;
using Weltetia.Common.Structs.Structures;
using Weltetia.Localization;
using Weltetia.Localization.Enumerations;
using Weltetia.Localization.HelperClasses;
using Weltetia.Charts.DAL;
using Weltetia.Charts.Logs.Enumerations;
using Weltetia.Charts.Logs.HelperClasses;
using System.Security.Cryptography;
using JohnHolliday.Caml.Net;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Taxonomy;
using Microsoft.VisualBasic;
namespace Weltetia.Charts.Business.Helpers
{
    internal static partial class ExportFormat
    {
        #region Excel Sheet Operations

        private static void UpdateCellValue(UInt32Value rowIndex, string columnName, SheetData chartSheetData, string text, UInt32Value styleIndex)
        {
            // Rows are written in order: a cell of the last row joins it (a sheet may hold each row index once).
            Row xRow = chartSheetData.LastChild as Row;
            if (xRow == null || xRow.RowIndex.Value != rowIndex.Value)
            {
                xRow = chartSheetData.AppendChild(new Row { RowIndex = rowIndex });
            }

            Cell xCell = new Cell();
            xCell.CellReference = columnName;// Sheet column
            double value;
            // Text that parses as a double, such as "12.5", is typed Number; anything else,
            // including an empty string, is typed String.
            if (double.TryParse(text.ToString(), out value))
            {
                xCell.DataType = CellValues.Number;
            }
            else
            {
                xCell.DataType = CellValues.String;
            }
            // Empty text leaves the cell with no value, so it holds only its reference and style.
            if (text.Length > 0)
            {
                xCell.CellValue = new CellValue(text.ToString());
            }
            xCell.StyleIndex = styleIndex;
            // Cells are appended in call order; nothing here sorts them by column.
            xRow.AppendChild(xCell);
        }

        private static void ApplyRowStyle(UInt32Value rowIndex, SheetData chartSheetData, UInt32Value styleIndex)
        {
            // Call this before writing any cell of the row, so that UpdateCellValue joins this
            // styled row instead of starting another.
            Row xRow = new Row { RowIndex = (UInt32)rowIndex };
            xRow.CustomFormat = true;
            xRow.StyleIndex = styleIndex;
            chartSheetData.AppendChild(xRow);
        }

        #endregion
    }
}
