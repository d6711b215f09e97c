/*
 * Code-behind for a tab that takes its view model from the DataContext set by the XAML. It sets
 * the pso list's sort column and gives the list's DoSort to InitVM, so the view model can trigger
 * sorting itself. Double-clicks ask the view model to show packet information, and key presses on
 * a button are swallowed.
 */
using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MELVILIA.AIS.App.Views.AppControls.TabsControls
{
    /// <summary>
    /// Interaction logic for Tab050_TransferingToAisUC.xaml
    /// </summary>
    public partial class Tab050_TransferingToAisUC : UserControl
    {
        #region Private Fields

        private readonly Tab050_TransferingToAisUC_ViewModel _instance;

        #endregion

        #region Constructors

        public Tab050_TransferingToAisUC()
        {
            InitializeComponent();

            // Set before InitVM receives DoSort, so any sort it triggers already uses this column
            // index.
            psosListView.SortColumnIndex = 1;

            if (DataContext is Tab050_TransferingToAisUC_ViewModel tVM)
            {
                _instance = tVM;
                _instance.InitVM(psosListView.DoSort);
            }
            else
                throw new Exception("DataContext is null");
        }

        #endregion

        #region Event Handlers

        private void packetsDataGrig_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _instance.ViewPacketInfo();
        }

        private void Button_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Marking the preview event handled stops the key from reaching the button's own key
            // handling, so the button can't be pressed from the keyboard.
            e.Handled = true;
        }

        #endregion
    }
}
