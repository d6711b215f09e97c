/*
 * Shows the details of one PSO record, chosen by id, in a window whose DataContext must be a
 * PsoViewDetailsWindow_ViewModel, or construction throws. The view model can close the window
 * through an event, and a double-click on the packets list runs its view-packet command.
 */
using EdWpfPack;
using SolteTia.CommonUI;
using SolteTia.Database;
using System;
using System.Windows;
using System.Windows.Input;

namespace SolteTia
{
    public partial class PsoViewDetailsWindow
    {
        private readonly PsoViewDetailsWindow_ViewModel _instance;

        public PsoViewDetailsWindow(int psoId)
        {
            InitializeComponent();

            if (DataContext is PsoViewDetailsWindow_ViewModel vm)
            {
                _instance = vm;

                _instance.InitVM(psoId);
                _instance.OnCloseWindowRequest += _instance_OnCloseWindowRequest;
            }
            else throw new MismatchDataContextTypeException<PsoViewDetailsWindow_ViewModel>(DataContext);
        }

        private void _instance_OnCloseWindowRequest(object sender, EventArgs e)
        {
            Close();
        }

        private void packetsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _instance.ViewPacketInfoCommand.Execute(null);
        }
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Removes the window's handler from the view model's close event, so a later close
            // request no longer reaches a window that is already closing.
            _instance.OnCloseWindowRequest -= _instance_OnCloseWindowRequest;
        }
    }
}
