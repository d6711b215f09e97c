/*
 * Code-behind for a transfer-monitoring tab that takes its view model from the DataContext set by
 * the XAML. It passes the data grid's DoSort to InitVM, sorts the grid once straight away, and
 * subscribes to the view model's before-reload and after-reload events. If the DataContext is of
 * another type, construction fails with MismatchDataContextTypeException.
 */
using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MELVILIA.AIS.App.Views.AppControls.TabsControls
{
    /// <summary>
    /// Логика взаимодействия для Tab060_TransferMonitoringUC.xaml
    /// </summary>
    public partial class Tab060_TransferMonitoringUC : UserControl
    {
        private readonly Tab060_TransferMonitoringUC_ViewModel _instance;
        public Tab060_TransferMonitoringUC()
        {
            InitializeComponent();
            if (DataContext is Tab060_TransferMonitoringUC_ViewModel tVM)
            {
                _instance = tVM;
                _instance.InitVM(mainDataGrid.DoSort);
                // Runs after InitVM, so the first sort happens once the view model holds the sort
                // delegate.
                mainDataGrid.DoSort(true);

                _instance.OnBeforePacketsReloadind += _instance_OnBeforePacketsReloadind;
                _instance.OnCompletePacketsReloading += _instance_OnCompletePacketsReloading;
            }
            else
                throw new MismatchDataContextTypeException<Tab060_TransferMonitoringUC_ViewModel>(this.DataContext);
        }

        private void _instance_OnBeforePacketsReloadind(object sender, EventArgs e)
        {
        }

        private void _instance_OnCompletePacketsReloading(object sender, EventArgs e)
        {
        }
    }
}
