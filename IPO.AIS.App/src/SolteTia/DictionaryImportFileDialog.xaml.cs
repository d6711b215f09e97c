/*
 * Builds its own view model from the import counters and the dictionaries tab view model, and
 * closes itself when that view model raises its close event.
 */
using System.Windows;

namespace SolteTia
{
    /// <summary>
    /// Interaction logic for DictionaryImportFileDialog.xaml
    /// </summary>
    public partial class DictionaryImportFileDialog : Window
    {
        public DictionaryImportFileDialog(int index, int totalRecords, int totalDeleted,
            Tab090_DictionariesUC_ViewModel vm)
        {
            InitializeComponent();
            var dataContext = new DictionaryImportFileDialogVM(index, totalRecords, totalDeleted, vm);
            dataContext.close += () => { Close(); };
            DataContext = dataContext;
        }
    }
}
