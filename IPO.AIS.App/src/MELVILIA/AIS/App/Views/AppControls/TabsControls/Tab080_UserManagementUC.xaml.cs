/*
 * Runs the user management tab. The department column's width is recalculated whenever the user
 * list loads or resizes, and a double-click on a row opens the edit command. DataContext must
 * already hold the view model, or the constructor throws.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
using SolteTia.CommonUI;

namespace MELVILIA.AIS.App.Views.AppControls.TabsControls
{
    /// <summary>
    /// Interaction logic for Tab080_UserManagementUC.xaml
    /// </summary>
    public partial class Tab080_UserManagementUC : UserControl
    {
        private readonly Tab080_UserManagementUC_ViewModel _instance;

        public Tab080_UserManagementUC()
        {
            InitializeComponent();
            if (DataContext is Tab080_UserManagementUC_ViewModel vm)
            {
                _instance = vm;
                _instance.InitVM();
            }
            else throw new Exception("DataContext is null");
        }

        /// <summary>
        /// Gives column 3 whatever width the other nine columns leave free, minus 36. For example,
        /// a list 1000 wide with 800 taken gives 164. If the result is zero or negative, the
        /// previous width is kept. The grid needs at least ten columns.
        /// </summary>
        private void CalcDepWidth(object sender)
        {
            if (sender is ListView view && view.View is GridView gView)
            {
                if (_instance != null)
                {
                    double takenWidth = 0;
                    takenWidth += gView.Columns[0].ActualWidth;
                    takenWidth += gView.Columns[1].ActualWidth;
                    takenWidth += gView.Columns[2].ActualWidth;
                    takenWidth += gView.Columns[4].ActualWidth;
                    takenWidth += gView.Columns[5].ActualWidth;
                    takenWidth += gView.Columns[6].ActualWidth;
                    takenWidth += gView.Columns[7].ActualWidth;
                    takenWidth += gView.Columns[8].ActualWidth;
                    takenWidth += gView.Columns[9].ActualWidth;

                    var newWidth = view.ActualWidth - takenWidth - 36;
                    if (newWidth > 0)
                    {
                        _instance.DepWidth = newWidth;
                    }
                }
            }
        }

        private void userListView_Loaded(object sender, RoutedEventArgs e)
        {
            CalcDepWidth(sender);
        }

        private void userListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            CalcDepWidth(sender);
        }

        private void ListViewItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The command runs with a null parameter, so it must act on the view model's own
            // current selection.
            _instance.EditUserCommand.Execute(null);
        }
    }
}
