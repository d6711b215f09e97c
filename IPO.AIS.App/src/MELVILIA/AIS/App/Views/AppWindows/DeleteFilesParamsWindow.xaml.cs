/*
 * Collects the options for deleting files in a dialog whose view model is whatever DataContext
 * InitializeComponent leaves. On every close, confirmed or not, it copies the view model's three
 * choices into its own read-only properties, so a caller should check DialogResult before reading
 * them.
 */
using System.Windows;
using System.ComponentModel;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public partial class DeleteFilesParamsWindow
    {
        public bool DeleteOnlyRkk { get; private set; }
        public bool SaveDeletedFiles { get; private set; }
        public string PathToSave { get; private set; }

        public DeleteFilesParamsWindow()
        {
            InitializeComponent();

            var datacontext = DataContext as DeleteFilesParamsWindowVM;
            if (datacontext != null)
            {
                datacontext.SetDialogResult += SetDialogResult;
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            var datacontext = DataContext as DeleteFilesParamsWindowVM;
            if (datacontext != null)
            {
                DeleteOnlyRkk = datacontext.DeleteOnlyRkk;
                SaveDeletedFiles = datacontext.SaveDeletedFiles;
                PathToSave = datacontext.PathToSave;
            }
        }

        /// <summary>
        /// Called through the view model's SetDialogResult delegate, which is hooked up only when
        /// the DataContext is a DeleteFilesParamsWindowVM.
        /// </summary>
        private void SetDialogResult(bool result)
        {
            DialogResult = result;
            Close();
        }
    }
}
