/*
 * Binds a WPF user control to its transfer-monitoring view model: after InitializeComponent, the
 * constructor takes the view model from DataContext, passes it the grid's sort method, sorts once
 * and subscribes to its packet-reload events.
 */
using SolteTia.v2.ViewModels.AppControls.TabsControls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace SolteTia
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
            // The DataContext must already be this view model type once InitializeComponent
            // returns; any other value, including null, makes construction throw.
            if ((this.DataContext as Tab060_TransferMonitoringUC_ViewModel) != null)
            {
                this._instance = (this.DataContext as Tab060_TransferMonitoringUC_ViewModel);
                // The view model receives the grid's DoSort as a callback, so it can re-sort the
                // grid itself.
                this._instance.InitVM(mainDataGrid.DoSort);
                mainDataGrid.DoSort(true);
                this._instance.OnBeforePacketsReloadind += _instance_OnBeforePacketsReloadind;
                this._instance.OnCompletePacketsReloading += _instance_OnCompletePacketsReloading;
            }
            else
                throw new AisEx.MismatchDataContextTypeException<Tab060_TransferMonitoringUC_ViewModel>(this.DataContext);
        }

        private void _instance_OnBeforePacketsReloadind(object sender, EventArgs e)
        {
        }

        private void _instance_OnCompletePacketsReloading(object sender, EventArgs e)
        {
        }
    }
}
