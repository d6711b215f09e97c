/*
 * Code-behind for a tab with pso and delos lists. It takes its view model from the DataContext set
 * by the XAML and calls InitVM on it, and it throws if the DataContext is of any other type. It
 * caps column widths the same way the other IListViewWidthLimiter tabs do: the view model's
 * ListUpdated event clears CheckList and recalculates widths, and ColumnWidthChanged clamps each
 * header at most once per cycle. Double-clicking the pso list runs the view model's
 * ViewPsoCommand.
 */
using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolteTia.Extensions;

namespace MELVILIA.AIS.App.Views.AppControls.TabsControls
{
    /// <summary>
    /// Interaction logic for Tab040_PsoManagementUC.xaml
    /// </summary>
    public partial class Tab040_PsoManagementUC : UserControl, IListViewWidthLimiter
    {
        #region IListViewWidthLimiter implementation

        public int MaxWidthLimit { get; set; } = 400;
        public List<GridViewColumnHeader> CheckList { get; set; } = new List<GridViewColumnHeader>();
        public List<ListView> TablesList { get; set; } = new List<ListView>();

        #endregion

        #region Private Fields

        private readonly Tab040_PsoManagementUC_ViewModel _instance;

        #endregion

        #region Constructors

        public Tab040_PsoManagementUC()
        {
            InitializeComponent();
            // InitializeComponent has to provide this view model from the XAML. If the DataContext
            // is missing or of another type, the constructor throws and the control cannot be
            // created.
            if (DataContext is Tab040_PsoManagementUC_ViewModel tVM)
            {
                _instance = tVM;
                _instance.InitVM();
            }
            else
                throw new Exception("DataContext is null");

            TablesList.Add(psosListView);
            TablesList.Add(delosListView);
            this.InitListViews(TablesList, ColumnWidthChanged);
            // Attached after InitVM, so list updates raised inside InitVM do not reach
            // UpdateListViewWidthEvent.
            _instance.ListUpdated += () => { UpdateListViewWidthEvent(); };
        }

        #endregion

        #region Event Handlers

        private void psosListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The command receives null as its parameter.
            _instance.ViewPsoCommand.Execute(null);
        }

        #endregion

        #region Public Methods
        // IListViewWidthLimiter implementation
        public void UpdateListViewWidthEvent(object sender = null, SelectionChangedEventArgs e = null)
        {
            CheckList.Clear();
            foreach (ListView table in TablesList)
            {
                this.UpdateGridViewColumnsWidth(((GridView)table.View).Columns);
            }
        }

        // IListViewWidthLimiter implementation
        public void ColumnWidthChanged(object sender, EventArgs e)
        {
            var column = (GridViewColumnHeader)sender;
            // A header already in CheckList is skipped, so a column the user widens past the limit
            // keeps that width until the next list update.
            if (column.ActualWidth > MaxWidthLimit && !CheckList.Contains(column))
            {
                CheckList.Add(column);
                column.Column.Width = MaxWidthLimit;
            }
        }
        #endregion
    }
}
