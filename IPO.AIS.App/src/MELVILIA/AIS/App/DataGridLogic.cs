using System.ComponentModel;
using System.Windows.Controls;

namespace MELVILIA.AIS.App;

/// <summary>
/// Helpers for applying a sort to WPF DataGrids in code.
/// </summary>
public static class DataGridLogic
{
    /// <summary>
    /// Сортировка для фасетного отображения DataGrid-ов
    /// http://www.codeproject.com/Articles/19369/Quick-tip-DataGrid-sorting-bug
    /// </summary>
    /// <param name="dataGrid"></param>
    /// <param name="columnIndex"></param>
    /// <param name="sortDirection"></param>
    public static void SortDataGrid(DataGrid dataGrid, int columnIndex = 0, ListSortDirection sortDirection = ListSortDirection.Ascending)
    {
        // An out-of-range columnIndex throws before any existing sort is cleared.
        var column = dataGrid.Columns[columnIndex];

        // Clear current sort descriptions
        dataGrid.Items.SortDescriptions.Clear();

        // Add the new sort description
        dataGrid.Items.SortDescriptions.Add(new SortDescription(column.SortMemberPath, sortDirection));

        // Apply sort
        foreach (var col in dataGrid.Columns)
        {
            // Arrows are reset on every column so only the sorted column shows a direction.
            col.SortDirection = null;
        }

        column.SortDirection = sortDirection;

        // Refresh items to display sort
        dataGrid.Items.Refresh();
    }
}
