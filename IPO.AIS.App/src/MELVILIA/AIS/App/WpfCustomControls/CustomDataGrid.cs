/*
 * A DataGrid that keeps one sorted column by its position in Columns so the sort can be reapplied
 * after the items change. SaveSort records the first SortDescription as a column index and
 * direction. RestoreSort passes them to SortDataGrid, which clears every sort and glyph before
 * applying one. The constructor starts at column 0 ascending, so RestoreSort before any SaveSort
 * sorts by the first column.
 */
namespace MELVILIA.AIS.App.WpfCustomControls
{
    public sealed class CustomDataGrid : System.Windows.Controls.DataGrid
    {
        public CustomDataGrid()
        {
            _sortColIndex = 0;
            _sortColDirection = System.ComponentModel.ListSortDirection.Ascending;
        }

        #region Properties
        private int _sortColIndex;
        private System.ComponentModel.ListSortDirection _sortColDirection;
        #endregion

        #region Methods

        /// <summary>
        /// Index -1 leaves the grid unsorted, with no glyphs. Any other index must be a valid
        /// position in Columns. The sort uses that column's SortMemberPath.
        /// </summary>
        public void SortDataGrid(int columnIndex = 0, System.ComponentModel.ListSortDirection sortDirection = System.ComponentModel.ListSortDirection.Ascending)
        {
            Items.SortDescriptions.Clear();
            foreach (var column in Columns)
            {
                column.SortDirection = null;
            }

            if (columnIndex != -1)
            {
                var column = Columns[columnIndex];
                // Add the new sort description
                Items.SortDescriptions.Add(new System.ComponentModel.SortDescription(column.SortMemberPath, sortDirection));

                // Apply to the column to show the sort glyph
                column.SortDirection = sortDirection;
            }
            Items.Refresh();
        }

        public void SaveSort()
        {
            // No sort is saved as -1, so RestoreSort clears sorting instead of sorting by a
            // column.
            if (Items.SortDescriptions.Count == 0)
            {
                _sortColIndex = -1;
                _sortColDirection = System.ComponentModel.ListSortDirection.Ascending;
            }
            else
            {
                // Only the first description counts. If no column's SortMemberPath matches it, the
                // old index is kept while the direction below still updates.
                foreach (var column in Columns)
                {
                    if (column.SortMemberPath == Items.SortDescriptions[0].PropertyName)
                    {
                        // The position in Columns is saved, since RestoreSort uses it as a position
                        // in Columns, which differs from DisplayIndex once columns are reordered.
                        _sortColIndex = Columns.IndexOf(column);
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

        #endregion

    }
}
