/*
 * Shows the inner-inventory list in a dialog centred on its owner. The view model comes from the
 * DataContext set in XAML and is initialised with the record id and a callback that closes the
 * window. Column widths of the registered list views are capped at MaxWidthLimit. Each time the
 * view model reports a list update, the tracked headers are cleared and the columns are passed
 * again to the width helper. The width-change handler then clamps each over-wide header once until
 * the next update.
 */
namespace MELVILIA.AIS.App.Views.AppWindows
{
    using MELVILIA.AIS.App.ViewModels;
    using MELVILIA.AIS.App.WpfCustomControls;
    using SolteTia.Extensions;
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    public partial class InnerInventoryWindow : Window, IListViewWidthLimiter
    {
        private readonly InnerInventoryWindowVM _vm;

        public int MaxWidthLimit { get; set; } = 400;

        public List<GridViewColumnHeader> CheckList { get; set; } = new List<GridViewColumnHeader>();

        public List<ListView> TablesList { get; set; } = new List<ListView>();



        public InnerInventoryWindow(Window owner, int deloId)
        {
            InitializeComponent();
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // The cast requires the XAML DataContext to be an InnerInventoryWindowVM; any other
            // type throws InvalidCastException here.
            _vm = (InnerInventoryWindowVM)DataContext;
            _vm.Init(deloId, () => { Close(); });
            _vm.ListUpdated += () => { UpdateListViewWidthEvent(); };

            // The list view must be registered before InitListViews runs, because that helper
            // receives the whole TablesList.
            TablesList.Add(docsListView);
            this.InitListViews(TablesList, ColumnWidthChanged);

        }

        /// <summary>
        /// The optional parameters let this method serve as a SelectionChanged handler and also be
        /// called directly from the ListUpdated event.
        /// </summary>
        public void UpdateListViewWidthEvent(object sender = null, SelectionChangedEventArgs e = null)
        {

            CheckList.Clear();
            foreach (var view in TablesList)
            {
                this.UpdateGridViewColumnsWidth(((GridView)view.View).Columns);
            }
        }
        public void ColumnWidthChanged(object sender, EventArgs e)
        {
            GridViewColumnHeader targetColumnHeader = (GridViewColumnHeader)sender;
            // With the limit at 400, a header measuring 520 is set to 400 and recorded. If the
            // user then widens it to 500, it stays untouched until UpdateListViewWidthEvent clears
            // CheckList.
            if (targetColumnHeader.ActualWidth > MaxWidthLimit && !CheckList.Contains(targetColumnHeader))
            {
                CheckList.Add(targetColumnHeader);
                targetColumnHeader.Column.Width = MaxWidthLimit;
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            
        }
    }
}
