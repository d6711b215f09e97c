/*
 * Asks which signatures to delete, using two flags held by DeleteSignatureSelectVM, under a title
 * given by the caller. The flags are copied into public fields on every close, but only the button
 * sets DialogResult to true, so a caller can tell a confirmed choice from a window that was just
 * closed.
 */
using System.Windows;
using System.ComponentModel;
using MELVILIA.AIS.App.ViewModels;
using System.Windows.Controls;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Логика взаимодействия для DeleteSignatureSelectWindow.xaml
    /// </summary>
    public partial class DeleteSignatureSelectWindow : Window
    {
        private DeleteSignatureSelectVM instance;
        public bool IsDeleteAproveEds = false;
        public bool IsDeleteCreatorEds = false;

        public DeleteSignatureSelectWindow(string title)
        {
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // The view model is created before InitializeComponent and assigned afterwards, so it
            // replaces any DataContext set by the markup.
            instance = new DeleteSignatureSelectVM();
            InitializeComponent();
            this.DataContext = instance;
            this.Title = title;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            IsDeleteAproveEds = instance.IsDeleteAproveEds;
            IsDeleteCreatorEds = instance.IsDeleteCreatorEds;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }
    }
}
