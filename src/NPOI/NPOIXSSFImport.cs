/*
 * Turns the first worksheet of an .xlsx stream into a DataTable of strings. The constructor loads
 * the whole workbook, WorkbookToDataTable takes the sheet's first row as column names and copies
 * each later row, and CellText reduces every cell to text or null along the way. Blank cells
 * become DBNull, and a row with no text in any column is dropped.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using global::NPOI.SS.UserModel;
using global::NPOI.XSSF.UserModel;

namespace LanneDor.MELTANIA.NPOI
{
    /// <summary>Reads the first sheet of an .xlsx workbook: the first row names the columns, each further row is a row of text.</summary>
    public class NPOIXSSFImport
    {
        /// <summary>
        /// Loaded once in the constructor and only read afterwards, so WorkbookToDataTable can be
        /// called again on the same instance.
        /// </summary>
        private readonly XSSFWorkbook workbook;

        public NPOIXSSFImport(Stream stream)
        {
            workbook = new XSSFWorkbook(stream);
        }

        public DataTable WorkbookToDataTable()
        {
            var sheet = workbook.GetSheetAt(0);
            var table = new DataTable(sheet.SheetName);
            var header = sheet.GetRow(sheet.FirstRowNum);
            // A sheet with no header row gives a table with no columns and no rows.
            if (header == null) { return table; }
            // LastCellNum is one past the last cell index, so every header position is covered,
            // including gaps left by missing cells.
            for (int i = 0; i < header.LastCellNum; i++)
            {
                // A header cell with no text gets a positional name: an empty fourth header
                // becomes Column4. Two headers with the same text make Columns.Add throw a
                // DuplicateNameException.
                table.Columns.Add(CellText(header.GetCell(i)) is { Length: > 0 } name ? name.Trim() : $"Column{i + 1}");
            }
            for (int r = sheet.FirstRowNum + 1; r <= sheet.LastRowNum; r++)
            {
                var row = sheet.GetRow(r);
                if (row == null) { continue; }
                // Each row is read only as wide as the header, so cells to the right of the last
                // header column are ignored.
                var values = new object[table.Columns.Count];
                var isEmpty = true;
                for (int i = 0; i < values.Length; i++)
                {
                    var text = CellText(row.GetCell(i));
                    values[i] = string.IsNullOrEmpty(text) ? DBNull.Value : text;
                    isEmpty &= string.IsNullOrEmpty(text);
                }
                // A row is kept only if at least one cell has text; a row of three blank cells is
                // skipped.
                if (!isEmpty) { table.Rows.Add(values); }
            }
            return table;
        }

        /// <summary>Numbers in invariant culture and dates as yyyy-MM-dd, so that they parse back the same anywhere.</summary>
        private static string CellText(ICell cell)
        {
            if (cell == null) { return null; }
            // For a formula the cached result's type is used, so nothing is recalculated; error
            // and blank cells fall through to null.
            var type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
            return type switch
            {
                CellType.Numeric when DateUtil.IsCellDateFormatted(cell) => cell.DateCellValue?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                CellType.Numeric => cell.NumericCellValue.ToString(CultureInfo.InvariantCulture),
                CellType.Boolean => cell.BooleanCellValue.ToString(),
                CellType.String => cell.StringCellValue,
                _ => null
            };
        }
    }
}
