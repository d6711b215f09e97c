/*
 * Gives a DataGrid one saved single-column sort that can be reapplied. SortDataGrid clears every
 * sort description and header arrow, then applies one column. SaveSort stores the first
 * description's column index and direction. RestoreSort replays them, so SaveSort must run first.
 */
using System.ComponentModel;
using System.Windows.Controls;

namespace SolteTia
{
    public sealed class CustomDataGrid : DataGrid
    {
        private int _sortColIndex;
        private ListSortDirection _sortColDirection;

        public CustomDataGrid()
        {
            _sortColIndex = 0;
            _sortColDirection = ListSortDirection.Ascending;
        }

        public void SortDataGrid(int columnIndex = 0, ListSortDirection sortDirection = ListSortDirection.Ascending)
        {
            Items.SortDescriptions.Clear();
            foreach (var col in Columns)
                col.SortDirection = null;
            // An index of -1 leaves the grid unsorted; any other index must be within Columns.
            if (columnIndex != -1)
            {
                var column = Columns[columnIndex];
                Items.SortDescriptions.Add(new SortDescription(column.SortMemberPath, sortDirection));
                column.SortDirection = sortDirection;
            }
            Items.Refresh();
        }

        public void SaveSort()
        {
            if (Items.SortDescriptions.Count == 0)
            {
                _sortColIndex = -1;
                _sortColDirection = ListSortDirection.Ascending;
            }
            else
            {
                foreach (var c in Columns)
                {
                    // Columns are matched by SortMemberPath; when none match, the old index stays
                    // while the direction updates.
                    if (c.SortMemberPath == Items.SortDescriptions[0].PropertyName)
                    {
                        _sortColIndex = Columns.IndexOf(c);
                        break;
                    }
                }
                _sortColDirection = Items.SortDescriptions[0].Direction;
            }
        }

        public void RestoreSort()
        {
            SortDataGrid(_sortColIndex, _sortColDirection);
        }
    }
}
