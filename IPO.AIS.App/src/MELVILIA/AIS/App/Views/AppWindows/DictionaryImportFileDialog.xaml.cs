/*
 * Builds a DictionaryImportFileDialogVM from the import index, the record and deletion counts and
 * the dictionaries tab view model, and uses it as DataContext. The view model's close event is
 * wired to Close, so the view model decides when this window ends.
 */
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
using SolteTia.CommonUI;
using Ookii.Dialogs.Wpf;
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Interaction logic for DictionaryImportFileDialog.xaml
    /// </summary>
    public partial class DictionaryImportFileDialog : Window
    {
        public DictionaryImportFileDialog(int index, int totalRecords, int totalDeleted, Tab090_DictionariesUC_ViewModel vm)
        {
            InitializeComponent();
            DictionaryImportFileDialogVM instance = new DictionaryImportFileDialogVM(index, totalRecords, totalDeleted, vm);
            instance.close += () =>
            {
                this.Close();
            };
            DataContext = instance;
        }

    }
}
