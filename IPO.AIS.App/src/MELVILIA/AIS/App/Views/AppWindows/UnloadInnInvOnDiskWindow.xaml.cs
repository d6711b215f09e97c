/*
 * Dialog for unload options, backed by UnloadInnInvFilesOnDiskVM. The view model's CloseWindow
 * event closes the window, and SetDialogToTrue marks the dialog as accepted. On closing, the
 * chosen path and three flags are copied into public fields so the caller can read them after the
 * dialog returns.
 */
using MELVILIA.AIS.App.ViewModels;
using SolteTia.CommonUI;
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public partial class UnloadInnInvOnDiskWindow : Window
    {
        UnloadInnInvFilesOnDiskVM instance;

        public string FilePath;
        public bool UnloadEds;
        public bool UnloadXML;
        public bool UnloadDocx;


        bool result = false;

        public UnloadInnInvOnDiskWindow(Window owner)
        {
            InitializeComponent();

            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            instance = new UnloadInnInvFilesOnDiskVM();
            this.DataContext = instance;

            instance.CloseWindow += () =>
            {
                Close();
            };

            instance.SetDialogToTrue += () =>
            {
                result = true;
            };

            this.Title = "Выгрузка файлов на диск";
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            FilePath = instance.FilePath;
            UnloadEds = instance.UnloadEds;
            UnloadXML = instance.UnloadXml;
            UnloadDocx = instance.UnloadDocx;
            // Stays false unless SetDialogToTrue fired first, as when the button closes the
            // window.
            DialogResult = result;
        }
    }
}
