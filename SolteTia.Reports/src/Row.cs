/*
 * Row containers feed FillTable: BaseReportTable holds the RowData list, and AddRow turns one
 * inventory entry into seven strings, one per table column, in the order FillTable writes them.
 */
using System;
using System.Collections.Generic;

namespace SolteTia.Reports
{
    public abstract class BaseReportTable
    {
        internal BaseReportTable()
        {
            this.Rows = new List<RowData>();
        }

        public List<RowData> Rows { get; set; }
    }

    /// <summary>
    /// Таблица для внутренней описи
    /// </summary>
    public sealed class InnerInventoryV1ReportTable : BaseReportTable, ITableRowsContainer
    {
        public void AddRow(int num, DateTime eDocDate, string eDocTitle, int filesCount, long filesSize, string hash, string note)
        {
            // FillTable puts CellsValues[i] into cell i of the copied row, so this order must
            // match the template's columns.
            Rows.Add(new RowData(new List<string>() { num.ToString(), eDocDate.ToShortDateString(), eDocTitle, filesCount.ToString(), filesSize.ToString(), hash, note }));
        }
    }
}
