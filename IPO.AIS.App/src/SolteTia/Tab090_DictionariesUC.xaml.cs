/*
 * User control for the dictionaries tab. It creates its view model with a callback that re-sorts
 * the list, and loads the dictionaries asynchronously on Loaded. It shows or hides the third list
 * column depending on the selected dictionary.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolteTia
{
    /// <summary>
    /// Interaction logic for Tab090_DictionariesUC.xaml
    /// </summary>
    public partial class Tab090_DictionariesUC : UserControl
    {
        private readonly Tab090_DictionariesUC_ViewModel _instance;
        public Tab090_DictionariesUC()
        {
            InitializeComponent();
            _instance = new Tab090_DictionariesUC_ViewModel(() => { dictList.RepeatSort(); });
            DataContext = _instance;
        }

        private void cbxDictionary_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Column 2 is shown at width 100 only for the first two combo entries, and width 0
            // hides it otherwise. This depends on the item order in the combo box and the column
            // order in XAML.
            if (((ComboBox)sender).SelectedIndex == 0 || ((ComboBox)sender).SelectedIndex == 1)
            {
                (dictList.View as GridView).Columns[2].Width = 100;
            }
            else
            {
                (dictList.View as GridView).Columns[2].Width = 0;
            }
        }

        private async void _this_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree, and each time the
            // dictionaries are reloaded.
            await _instance.ReloadDictionariesAsync();
        }
    }
}
