/*
 * Edit or add dialog for one dictionary item. It wraps the item in a DictionaryItemDetailsVM,
 * limits the code box to 4 characters for classes and 3 for other kinds, and titles the window by
 * the item's kind. The view model reports success through DialogResultOk, which only sets a flag.
 * It ends the dialog through CloseWindow, which passes that flag on as DialogResult.
 */
using MELVILIA.AIS.App.ViewModels;
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public partial class DocDictionaryDetails : Window
    {
        DictionaryItemDetailsVM _instanse;
       
        /// <summary>
        /// Stays false unless DialogResultOk fired before CloseWindow, so any other close yields a
        /// false dialog result.
        /// </summary>
        bool dialogResult = false;

        public DocDictionaryDetails(bool isHaveCodeNum, bool isAddNew, DictionaryItemVM item, bool isNeedCheckInBD)
        {
            InitializeComponent();

            _instanse = new DictionaryItemDetailsVM(isHaveCodeNum, isAddNew, item, isNeedCheckInBD);
            if (item is DictionaryClassVM)
            {
                edCode.MaxLength = 4; 
            }
            else
            {
                edCode.MaxLength = 3;
            }
            _instanse.CloseWindow += () =>
                {
                    CloseWindow();
                };

            _instanse.DialogResultOk += () =>
                {
                    dialogResult = true;
                };
            
            DataContext = _instanse;
            SetTitle(item);
        }

        public void CloseWindow()
        {
            DialogResult = dialogResult;
            Close();
        } 

        private void SetTitle(DictionaryItemVM item)
        {
            // The checks are independent ifs, and an item of none of these kinds keeps the title
            // set in XAML.
            if (item is DictionaryLangVM)
            {
                Title = "Язык документа";
            }
            if (item is DictionaryTypeVM)
            {
                Title = "Вид документа";
            }
            if (item is DictionaryClassVM)
            {
                Title = "Класс документа";
            }
        }
    }
}
