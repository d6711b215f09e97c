/*
 * Code-behind for a modal picker that lets the user walk a department tree and choose one
 * nomenclature entry for a given year. It takes the department array in its constructor and hands
 * it to the view model held in DataContext. It forwards load, double-click and year-button events
 * to that view model, and the chosen entry is read back through SelectedNomencl.
 */
using System.Windows;
using System.Windows.Controls;
using EdExtensions;

namespace EdDelo
{
    public partial class NomenklSelectorDialogV2 : Window
    {
        private readonly NomenklSelectorDialogV2_ViewModel _viewModel;

        public NomenclModel SelectedNomencl => _viewModel?.SelectedNom;

        internal NomenklSelectorDialogV2()
        {
        }

        internal NomenklSelectorDialogV2(DepartmentModelSS[] deps)
        {
            InitializeComponent();
            _viewModel = (NomenklSelectorDialogV2_ViewModel)DataContext;
            // Init reads _allDeps when the window loads, so it must be assigned here before the
            // window is shown.
            _viewModel._allDeps = deps;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _viewModel.Init();
        }

        private void ListViewItem_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            _viewModel.GoDown();
        }

        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Accepting with no entry selected keeps the window open, while cancelling closes it
            // regardless.
            if (DialogResult == true && SelectedNomencl == null)
            {
                EdMessageBox.ShowStop("Выберите номенклатуру", "Стоп");
                e.Cancel = true;
            }
        }

        private void yearDownBtn_Click(object sender, RoutedEventArgs e)
        {
            // Each step goes through the Year setter, which rebuilds the entry list.
            _viewModel.Year--;
        }

        private void yearUpBtn_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.Year++;
        }
    }
}
