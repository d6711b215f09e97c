/*
 * Drives the case preparation tab, which has two list views: cases and documents. Column widths
 * are capped at MaxWidthLimit. The document sort mode is switched between preset column orders and
 * a custom mode. View model events trigger re-sorting, width recalculation and the switch to
 * custom mode after an item is moved. Case updates collected while the control is disabled are
 * applied once it becomes enabled again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
using MELVILIA.AIS.App.WpfCustomControls;
using SolteTia.TelleNor;
using EdDelo;
using SolteTia.CommonUI;
using SolteTia.Enums;
using SolteTia.Extensions;
using static SolteTia.CommonUI.DialogFactory;

namespace MELVILIA.AIS.App.Views.AppControls.TabsControls
{
    /// <summary>
    /// Interaction logic for Tab020_PreparationOfCasesUC.xaml
    /// </summary>
    public partial class Tab020_PreparationOfCasesUC : UserControl, IListViewWidthLimiter
    {
        private bool _init;
        private readonly Tab020_PreparationOfCasesUC_ViewModel _vm;

        public List<GridViewColumnHeader> CheckList { get; set; } = new List<GridViewColumnHeader>();
        public int MaxWidthLimit { get; set; } = 400;

        public List<ListView> TablesList { get; set; } = new List<ListView>();

        public Tab020_PreparationOfCasesUC()
        {
            InitializeComponent();
            if (DataContext is Tab020_PreparationOfCasesUC_ViewModel vm)
            {
                _vm = vm;
                _vm.InitVM();
                _vm.OnItemMoved += _vm_OnItemMoved;
                _vm.ListUpdated += () => { UpdateListViewWidthEvent(); };
                _vm.RepeatSort += () => {
                    delosListView.RepeatSort();
                };
            }

            // Both lists are registered so that InitListViews and UpdateListViewWidthEvent treat
            // them alike. ColumnWidthChanged is passed in as the width callback.
            TablesList.Add(delosListView);
            TablesList.Add(docsListView);

            this.InitListViews(TablesList, ColumnWidthChanged);
            docsListView.OnBeforeColumnHeaderClicked += DocsListView_OnBeforeColumnHeaderClicked;

            // The sort combo box handler ignores every event raised before this flag is set. The
            // initial mode is set only after the flag.
            _init = true;
            _vm.SortingMode = (int)DocSortMode.Item2_Дата_РегНом_СвязДокумент;
        }

        private void ComboBoxEndCap_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first entry, index 0, is accepted. Any other selection just shows a
            // warning.
            if (sender is ComboBox cmbox && cmbox.SelectedIndex > 0)
            {
                ShowWarning("Режим находится в разработке.", "Предупреждение");
            }
        }

        private void docsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (docsListView.SelectedValue is DocRcModel doc)
            {
                EosLogic.ViewRc(doc.Isn);
            }
        }

        private void addInfoInRkDocButton_Click(object sender, RoutedEventArgs e)
        {
            ShowInfo("Ещё не реализовано.", "Информация");
        }

        private void unformHybridDeloButton_Click(object sender, RoutedEventArgs e)
        {
            ShowInfo("Ещё не реализовано.", "Информация");
        }

        public void UpdateListViewWidthEvent(object sender = null, SelectionChangedEventArgs e = null)
        {
            // Clearing CheckList lets every header be clamped again during the recalculation that
            // follows.
            CheckList.Clear();
            foreach (var t in TablesList)
            {
                this.UpdateGridViewColumnsWidth(((GridView)t.View).Columns);
            }
        }
        public void ColumnWidthChanged(object sender, EventArgs e)
        {
            var el = (GridViewColumnHeader)sender;
            // Each header is clamped at most once until CheckList is cleared. For example, a
            // header that grows to 520 is set to 400 and recorded, and later width changes to it
            // are not clamped again.
            if (el.ActualWidth > MaxWidthLimit && !CheckList.Contains(el))
            {
                CheckList.Add(el);
                el.Column.Width = MaxWidthLimit;
            }
        }

        private void _this_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // ISNs gathered while the control was disabled are applied as one update, then cleared
            // so they are not applied twice.
            if (IsEnabled && _vm.UpdateISNs.Count > 0)
            {
                _vm.UpdateDelo(_vm.UpdateISNs);
                _vm.UpdateISNs.Clear();
            }
        }
        private void _vm_OnItemMoved(object sender, EventArgs e)
        {
            // A manual move makes the user's order the active one, so the mode becomes custom and
            // column sorting is removed.
            _vm.SortingMode = (int)DocSortMode.Item0_Пользовательская;
            docsListView.ClearSorting();
        }
        private void DocsListView_OnBeforeColumnHeaderClicked(object sender, EventArgs e)
        {
            // A header click by the user leaves any preset mode. The preset sort is cleared before
            // the clicked column is sorted.
            if (_vm.SortingMode != (int)DocSortMode.Item0_Пользовательская)
            {
                docsListView.ClearSorting();
                _vm.SortingMode = (int)DocSortMode.Item0_Пользовательская;
            }
        }
        private void docSortingComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_init) return;

            if (docsListView != null)
            {
                if(_vm.SortingMode != (int)DocSortMode.Item0_Пользовательская) docsListView.ClearSorting();
                // The selected index is cast directly to DocSortMode, so the combo box items must
                // follow the enum order.
                var docSortMode = (DocSortMode)docSortingComboBox.SelectedIndex;
                switch (docSortMode)
                {
                    case DocSortMode.Item1_ПорядковыйНомер:
                        docsListView.SetVisualSort(1);
                        break;
                    case DocSortMode.Item2_Дата_РегНом_СвязДокумент:
                        docsListView.SetVisualSort(3);
                        docsListView.SetVisualSort(2);
                        docsListView.SetVisualSort(8);
                        break;
                    case DocSortMode.Item3_Дата_РегНом:
                        // Item3 and Item4 use the same columns, 3 and 2, in opposite order, so the
                        // order of the calls is what separates these modes.
                        docsListView.SetVisualSort(3);
                        docsListView.SetVisualSort(2);
                        break;
                    case DocSortMode.Item4_РегНом_Дата:
                        docsListView.SetVisualSort(2);
                        docsListView.SetVisualSort(3);
                        break;
                    default:
                        break;
                }
            }
        }
    }
}
