/*
 * Modal picker for one dictionary item. The numeric dictionary type is passed to the view model
 * and also sets the window title and the width of an extra column: 70 for languages and 0, which
 * hides it, for every other type. Accept copies the view model's selection to SelectedItem and
 * closes with DialogResult true. Cancel closes with false.
 */
namespace MELVILIA.AIS.App.Views.AppWindows
{
    using System.Windows;
    using ViewModels;

    public partial class SelectDictItemWindow : Window
    {
        private SelectDictItemVM _instance;
        public DictionaryItemVM SelectedItem { get; private set; }

        public SelectDictItemWindow(int dictType)
        {
            InitializeComponent();
            _instance = new SelectDictItemVM(dictType);//create instance of viewModel
            this.DataContext = _instance;
            // Only the Language type shows the hidable column.
            if (dictType == (int)DictTypeEnum.Language)
            {
                HidableHeader.Width = 70;
            }
            else
            {
                HidableHeader.Width = 0;
            }
            SetTitle(dictType);
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            // With no item selected, Accept does nothing and the dialog stays open. Setting
            // DialogResult on a window shown with ShowDialog also closes it.
            if (_instance.SelectedItem != null)
            {
                SelectedItem = _instance.SelectedItem;//add local instance
                this.DialogResult = true;
            }
        }

        private void SetTitle(int dicType)
        {
            switch (dicType)
            {
                case (int)DictTypeEnum.Language:
                    this.Title = "Языки документов";
                    break;
                case (int)DictTypeEnum.DocType:
                    this.Title = "Виды документов";
                    break;
                case (int)DictTypeEnum.DocClass:
                    this.Title = "Классы документов";
                    break;
                // Types not listed here keep the title defined in XAML.
                default:
                    break;
            }
        }
    }
}
