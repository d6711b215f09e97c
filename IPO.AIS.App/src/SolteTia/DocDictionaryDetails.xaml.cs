/*
 * Edit dialog for one dictionary item. It wraps the item in a details view model, limits the code
 * field by item kind and titles the window by item subtype. The view model raises DialogResultOk
 * before CloseWindow to report OK.
 */
using System.Windows;

namespace SolteTia
{
    /// <summary>
    /// Interaction logic for DocDictionaryDetails.xaml
    /// </summary>
    public partial class DocDictionaryDetails : Window
    {
        private DictionaryItemDetailsVM _instanse;
        private bool dialogResult = false; //ok set true //cancel set false;

        public DocDictionaryDetails(bool isHaveCodeNum, bool isAddNew, DictionaryItemVM item, bool isNeedCheckInBD)
        {
            InitializeComponent();
            _instanse = new DictionaryItemDetailsVM(isHaveCodeNum, isAddNew, item, isNeedCheckInBD);
            // Class codes allow 4 characters; every other item kind allows 3.
            if (item is DictionaryClassVM) { edCode.MaxLength = 4; }
            else { edCode.MaxLength = 3; }
            _instanse.CloseWindow += () => { CloseWindow(); };
            _instanse.DialogResultOk += () => { dialogResult = true; };
            DataContext = _instanse;
            SetTitle(item);
        }

        public void CloseWindow()
        {
            // dialogResult stays false unless DialogResultOk fired earlier, so any other close
            // reports cancel.
            DialogResult = dialogResult;
            Close();
        }
        private void SetTitle(DictionaryItemVM item)
        {
            // These are separate ifs; a subtype matching none keeps the title set in XAML.
            if (item is DictionaryLangVM) { Title = "Язык документа"; }
            if (item is DictionaryTypeVM) { Title = "Вид документа"; }
            if (item is DictionaryClassVM) { Title = "Класс документа"; }
        }
    }
}
