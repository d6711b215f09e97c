/*
 * Code-behind for a dictionaries tab that creates its own view model and passes it an action that
 * reapplies the dictList sort. It then sets the view model as DataContext and loads the
 * dictionaries at once. Choosing a dictionary in the combo box shows the parent-code column only
 * for organization types and organizations.
 */
using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
using System.Windows;
using System.Windows.Controls;

namespace MELVILIA.AIS.App.Views.AppControls.TabsControls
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

            // Wrapping the call in a delegate lets the view model re-sort the list without holding
            // a reference to the control.
            var sort = new System.Action(() =>
            {
                dictList.RepeatSort();   
            });

            _instance = new Tab090_DictionariesUC_ViewModel(sort);
            this.DataContext = _instance;
            ReloadDictionaries();
        }

        /// <summary>
        /// Public, so the owner can refresh the dictionaries again after construction.
        /// </summary>
        public void ReloadDictionaries()
        {
            _instance.ReloadDictionaries();
        }

        private void cbxDictionary_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Comparing SelectedIndex with DictionaryTypeIndex values ties the order of the combo
            // box items to that enum. A width of 100 shows the parent-code column and a width of 0
            // hides it.
            if (((ComboBox)sender).SelectedIndex == (int)DictionaryTypeIndex.OrganizationType || ((ComboBox)sender).SelectedIndex == (int)DictionaryTypeIndex.Organization)
            {
                ((GridView)dictList.View).Columns[(int)DictListViewInEquals.DictParentCode].Width = 100;
            }
            else
            {
                ((GridView)dictList.View).Columns[(int)DictListViewInEquals.DictParentCode].Width = 0;
            }
        }
    }
}
