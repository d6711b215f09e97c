/*
 * Code-behind for a tab with a delos list and a docs list, driven by a view model it creates
 * itself and sets as DataContext. The constructor attaches view-model events before the first
 * RefreshDepartment and LoadDelos calls, so events raised by those loads are already handled.
 * Column widths are capped through the IListViewWidthLimiter members: a header wider than
 * MaxWidthLimit is clamped once, and CheckList records the clamped headers until the next list
 * update clears it. Double-clicks open an inventory's details or a document, and the refresh
 * button reloads the delos.
 */
using MELVILIA.AIS.App.ViewModels;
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
    /// Interaction logic for Tab030_InnerInventoriesUC.xaml
    /// </summary>
    public partial class Tab030_InnerInventoriesUC : UserControl, IListViewWidthLimiter
    {
        #region IListViewWidthLimiter implementation

        /// <summary>
        /// Width in device-independent pixels above which ColumnWidthChanged clamps a column.
        /// </summary>
        public int MaxWidthLimit { get; set; } = 400;
        public List<GridViewColumnHeader> CheckList { get; set; } = new List<GridViewColumnHeader>();
        public List<ListView> TablesList { get; set; } = new List<ListView>();

        #endregion

        #region Private Fields

        private readonly Tab030_InnerInventoriesUC_ViewModel _instance;

        #endregion

        #region Constructors

        public Tab030_InnerInventoriesUC()
        {
            InitializeComponent();

            _instance = new Tab030_InnerInventoriesUC_ViewModel();
            // Attached before LoadDelos below, so a load that completes during construction still
            // sorts the list.
            _instance.OnDelosLoaded += _instance_OnDelosLoaded;
            _instance.ListUpdated += () => { UpdateListViewWidthEvent(); };

            TablesList.Add(delosListView);
            TablesList.Add(docsListView);
            // ColumnWidthChanged is passed together with TablesList, so both list views must be
            // added before this call.
            this.InitListViews(TablesList, ColumnWidthChanged);

            this.DataContext = _instance;

            _instance.RefreshDepartment();
            _instance.LoadDelos();

            _instance.RepeatSort += () => { delosListView.RepeatSort(); };
        }


        #endregion

        #region Event Handlers

        private void _instance_OnDelosLoaded(object sender, EventArgs e)
        {
            delosListView.DoSort(true);
        }

        private void DeloListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _instance.ViewDetailsOfTheInternalinventory.Execute(null);
        }

        private void DocsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only DocXmlVM items can be opened. A double-click with nothing selected, or on
            // another item type, does nothing.
            if (docsListView.SelectedItem is DocXmlVM xml)
                xml.OpenDocInSED();
        }

        #endregion

        #region Public Methods
        // IListViewWidthLimiter implementation
        public void UpdateListViewWidthEvent(object sender = null, SelectionChangedEventArgs e = null)
        {
            // Clearing CheckList lets every header be clamped again after a refresh, because
            // ColumnWidthChanged clamps a header only while it is absent from the list.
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
            // With the default limit of 400, a header measuring 520 that is not yet in CheckList
            // is added and its column set to 400. Later changes to that header are ignored until
            // CheckList is cleared, so the user can widen it past the limit.
            if (column.ActualWidth > MaxWidthLimit && !CheckList.Contains(column))
            {
                CheckList.Add(column);
                column.Column.Width = MaxWidthLimit;
            }
        }
        #endregion

        private void refreshDelosButton_Click(object sender, RoutedEventArgs e)
        {
            _instance.LoadDelos();
        }
    }
}
