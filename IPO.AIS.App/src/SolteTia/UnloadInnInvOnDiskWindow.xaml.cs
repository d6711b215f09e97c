/*
 * Modal dialog that gathers export options through its view model. When it closes, it copies the
 * chosen path and format flags into public fields, which the caller reads after ShowDialog
 * returns.
 */
using System.ComponentModel;
using System.Windows;

namespace SolteTia
{
    /// <summary>
    /// Interaction logic for UnloadInnInvOnDiskWindow.xaml
    /// </summary>
    public partial class UnloadInnInvOnDiskWindow : Window
    {
        private UnloadInnInvFilesOnDiskVM instance;
        public string FilePath;
        public bool UnloadEds;
        public bool UnloadXML;
        public bool UnloadDocx;
        
        /// <summary>
        /// Stays false unless the view model raises SetDialogToTrue, so closing with the button or
        /// the title bar returns false.
        /// </summary>
        private bool result = false;

        public UnloadInnInvOnDiskWindow(Window owner)
        {
            InitializeComponent();

            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            instance = new UnloadInnInvFilesOnDiskVM();
            this.DataContext = instance;
            // For a true result, the view model must raise SetDialogToTrue before it raises
            // CloseWindow.
            instance.CloseWindow += () => { Close(); };
            instance.SetDialogToTrue += () => { result = true; };

            Title = "Выгрузка файлов на диск";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void window_Closing(object sender, CancelEventArgs e)
        {
            FilePath = instance.FilePath;
            UnloadEds = instance.UnloadEds;
            UnloadXML = instance.UnloadXml;
            UnloadDocx = instance.UnloadDocx;

            DialogResult = result;
        }
    }
}
