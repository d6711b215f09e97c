/*
 * Builds a single-sheet xlsx workbook with the Open XML SDK from rows collected in memory. AddRow
 * only queues values. Save writes them, with the optional dictionary header placed first. Close
 * clears the queue, so Save must come before Close.
 */
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace MELVILIA.AIS.App.Logic
{
    /// <summary>
    /// Книга Excel (xlsx) с одним листом: строки накапливаются и записываются в файл при сохранении
    /// </summary>
    public class Excel
    {
        private readonly string _sheetName;
        /// <summary>
        /// Each queued array becomes one sheet row, in the order added, and arrays may have
        /// different lengths.
        /// </summary>
        private readonly List<object[]> _rows = new List<object[]>();
        private static readonly object[] ClassHeader = { "NAME", "DOC_KIND", "DOC_TYPE", "IS_LEFT", "NAME_IS_LEFT", "CODE" };
        private static readonly object[] ItemHeader = { "NAME", "CODE", "CODE_NUM" };
        private bool _dictionaryHeader;

        public Excel(string sheetName)
        {
            _sheetName = sheetName;
        }

        /// <summary>
        /// Заголовок выгрузки справочника: пишется первой строкой при сохранении, по виду строк
        /// (строка класса - 6 столбцов, строка языка или вида - наименование, код, цифровой код)
        /// </summary>
        public void AddHeaderForDictionary()
        {
            _dictionaryHeader = true;
        }

        public void AddRow(params object[] values)
        {
            _rows.Add(values);
        }

        /// <summary>
        /// Записывает книгу в файл (существующий файл перезаписывается)
        /// </summary>
        public void Save(string path)
        {
            using (var document = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook))
            {
                var workbookPart = document.AddWorkbookPart();
                workbookPart.Workbook = new Workbook();
                var sheetPart = workbookPart.AddNewPart<WorksheetPart>();
                // The header is picked from the first queued row: six values select ClassHeader,
                // while any other count or an empty list selects ItemHeader.
                var header = _rows.Count > 0 && _rows[0].Length == ClassHeader.Length ? ClassHeader : ItemHeader;
                // The header is prepended here rather than stored, so calling Save again does not
                // duplicate it.
                var rows = _dictionaryHeader ? new[] { header }.Concat(_rows) : _rows;
                sheetPart.Worksheet = new Worksheet(new SheetData(rows.Select(ToRow)));
                workbookPart.Workbook.AppendChild(new Sheets(new Sheet
                {
                    Id = workbookPart.GetIdOfPart(sheetPart),
                    SheetId = 1,
                    Name = _sheetName
                }));
                workbookPart.Workbook.Save();
            }
        }

        /// <summary>
        /// Освобождает накопленные строки
        /// </summary>
        public void Close()
        {
            _rows.Clear();
        }

        private static Row ToRow(object[] values)
        {
            return new Row(values.Select(ToCell));
        }

        /// <summary>
        /// Only int becomes a number cell, and only bool becomes a Boolean cell written as 1 or 0.
        /// Every other type, long and double included, is stored as inline text from ToString, and
        /// null as an empty string. Inline strings need no shared string table.
        /// </summary>
        private static Cell ToCell(object value)
        {
            switch (value)
            {
                case int i:
                    return new Cell { DataType = CellValues.Number, CellValue = new CellValue(i.ToString(System.Globalization.CultureInfo.InvariantCulture)) };
                case bool b:
                    return new Cell { DataType = CellValues.Boolean, CellValue = new CellValue(b ? "1" : "0") };
                default:
                    return new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(value?.ToString() ?? string.Empty)) };
            }
        }
    }
}
