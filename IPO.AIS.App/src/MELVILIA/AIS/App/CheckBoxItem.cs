/*
 * Bindable item that pairs a label with a checked state. Both setters store the value and raise
 * PropertyChanged on every assignment, even when the value is unchanged.
 */
using MELVILIA.AIS.App.ViewModels;

namespace MELVILIA.AIS.App
{
    public class CheckBoxItem : BaseViewModel
    {
        private bool _isChecked;
        private string _text;

        public CheckBoxItem(string text)
        {
            Text = text;
        }

        public bool IsChecked
        {
            get => this._isChecked;
            set
            {
                this._isChecked = value;
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public string Text
        {
            get => this._text;
            set
            {
                this._text = value;
                OnPropertyChanged(nameof(Text));
            }
        }
    }
}
