/*
 * Code-behind for a window that shows a record by its id. It takes the view model given as
 * DataContext, initialises it with the id, and closes itself when the view model raises its close
 * request.
 */
using System;
using System.Windows;
using MELVILIA.AIS.App.ViewModels;


namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Логика взаимодействия для PsoViewDetailsWindow.xaml
    /// </summary>
    public partial class PsoViewDetailsWindow
    {
        private readonly PsoViewDetailsWindow_ViewModel _instance;


        public PsoViewDetailsWindow(int psoId)
        {
            InitializeComponent();
            // A DataContext of any other type throws MismatchDataContextTypeException, so the
            // window never runs without its view model.
            if (DataContext is PsoViewDetailsWindow_ViewModel context)
            {
                _instance = context;
                _instance.InitVM(psoId);
                _instance.OnCloseWindowRequest += _instance_OnCloseWindowRequest;
            }
            else throw new MismatchDataContextTypeException<PsoViewDetailsWindow_ViewModel>(DataContext);
        }


        private void _instance_OnCloseWindowRequest(object sender, EventArgs e)
        {
            Close();
        }


        private void packetsListView_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicking the packet list runs the same command as the view model exposes,
            // with a null parameter.
            _instance.ViewPacketInfoCommand.Execute(null);
        }


        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Detaching the handler on closing stops the view model from calling Close on this
            // window afterwards.
            _instance.OnCloseWindowRequest -= _instance_OnCloseWindowRequest;
        }
    }
}
