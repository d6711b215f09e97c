/*
 * Provides a text filter control whose tooltip and value are dependency properties that a hosting
 * view can bind. The control creates its own view model and makes it the DataContext, so the
 * tooltip reaches the inner XAML through that view model: when FilterToolTip changes, a static
 * callback copies the new value into it. FilterValue is a plain dependency property, and the clear
 * button resets it to an empty string.
 */
using MELVILIA.AIS.App.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace MELVILIA.AIS.App.Views.AppControls.CustomUserControls
{
    /// <summary>
    /// Логика взаимодействия для StringFilterUC.xaml
    /// </summary>
    public partial class StringFilterUC : UserControl
    {
        public StringFilterUC()
        {
            InitializeComponent();
            // Setting DataContext here makes the inner XAML bindings resolve against this private
            // view model, not an inherited context.
            _instance = new StringFilterUC_ViewModel();
            DataContext = _instance;
        }

        #region FilterToolTip

        public string FilterToolTip
        {
            get { return (string)GetValue(FilterToolTipProperty); }
            set { SetValue(FilterToolTipProperty, value); }
        }
        // Using a DependencyProperty as the backing store for FilterToolTip.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty FilterToolTipProperty =
            DependencyProperty.Register("FilterToolTip", typeof(string), typeof(StringFilterUC), new PropertyMetadata(null, OnFilterToolTipPropertyChanged));

        private static void OnFilterToolTipPropertyChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The type checks skip the copy if DataContext has been replaced by another object,
            // and Convert.ToString turns a null new value into an empty string.
            if (sender is StringFilterUC filterUC && filterUC.DataContext is StringFilterUC_ViewModel viewModel)
                viewModel.FilterToolTip = Convert.ToString(e.NewValue);
        }

        #endregion

        #region FilterValue

        public string FilterValue
        {
            get { return                    (string)GetValue(FilterValueProperty); }
            set { SetValue(FilterValueProperty, value); }
        }

        // Using a DependencyProperty as the backing store for FilterValue.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty FilterValueProperty =
            DependencyProperty.Register(nameof(FilterValue), typeof(string), typeof(StringFilterUC), new PropertyMetadata());

        #endregion

        private void ClearFilterValueButton_Click(object sender, RoutedEventArgs e)
        {
            // Sets an empty string rather than null, so anything bound to FilterValue still
            // receives a non-null value.
            FilterValue = string.Empty;
        }

        readonly StringFilterUC_ViewModel _instance;
    }

    sealed class StringFilterUC_ViewModel : BaseViewModel
    {
        private string _filterToolTip;

        public string FilterToolTip
        {
            get { return _filterToolTip; }
            set { SetPropertyCustom(ref _filterToolTip, value); }
        }
        public StringFilterUC_ViewModel()
        {
        }
    }
}
