using System.Collections.Generic;

namespace SolteTia.Reports
{
    /// <summary>
    /// Строки таблицы отчета
    /// </summary>
    public interface ITableRowsContainer
    {
        List<RowData> Rows { get; }
    }

    /// <summary>
    /// Значения ячеек одной строки таблицы отчета
    /// </summary>
    public sealed class RowData
    {
        public RowData(List<string> cellsValues)
        {
            CellsValues = cellsValues;
        }

        public List<string> CellsValues { get; }
    }

    /// <summary>
    /// Таблица описи электронных дел
    /// </summary>
    public sealed class EDocInventoryV1ReportTable : BaseReportTable, ITableRowsContainer
    {
        /// <summary>Строка со сроком хранения</summary>
        public void AddRow(int num, string numberIndex, string title, string dates, int amountED, long volumeED, int storageTime, string note)
        {
            Rows.Add(new RowData(new List<string>() { num.ToString(), numberIndex, title, dates, amountED.ToString(), volumeED.ToString(), storageTime.ToString(), note }));
        }

        /// <summary>Строка без срока хранения (постоянное хранение)</summary>
        public void AddRow7(int num, string numberIndex, string title, string dates, int amountED, long volumeED, string note)
        {
            Rows.Add(new RowData(new List<string>() { num.ToString(), numberIndex, title, dates, amountED.ToString(), volumeED.ToString(), note }));
        }
    }

    /// <summary>
    /// Вид записи журнала передачи документа
    /// </summary>
    public enum JournalRecType
    {
    }

    /// <summary>
    /// Вид резолюции
    /// </summary>
    public enum ResKind
    {
    }
}
