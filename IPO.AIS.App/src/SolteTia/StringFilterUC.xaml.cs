/*
 * Code-behind for a text filter box. The constructor creates a private view model and makes it the
 * `DataContext`. A change to the `FilterToolTip` dependency property is copied into that view
 * model. `FilterValue` is a plain dependency property, and the clear button resets it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace SolteTia
{

    /// <summary>
    /// Interaction logic for StringFilterUC.xaml
    /// </summary>
    public partial class StringFilterUC : UserControl
    {
        public StringFilterUC()
        {
            InitializeComponent();
            // The view model must exist before `DataContext` is set, because the tooltip callback
            // finds it through `DataContext`.
            _instance = new StringFilterUC_ViewModel();
            this.DataContext = _instance;
        }

        internal readonly StringFilterUC_ViewModel _instance;

        public string FilterToolTip
        {
            get => (string)GetValue(FilterToolTipProperty);
            set => SetValue(FilterToolTipProperty, value);
        }

        public static readonly DependencyProperty FilterToolTipProperty =
            DependencyProperty.Register(nameof(FilterToolTip), typeof(string), typeof(StringFilterUC),
                new PropertyMetadata(null, new
                PropertyChangedCallback(OnFilterToolTipPropertyChanged)));

        private static void OnFilterToolTipPropertyChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // If `DataContext` has been replaced with another type, the new tooltip is ignored. A
            // null value arrives as an empty string through `Convert.ToString`.
            if (sender is StringFilterUC ctrl
                && ctrl.DataContext is StringFilterUC_ViewModel vm)
                vm.FilterToolTip = Convert.ToString(e.NewValue);
        }

        public string FilterValue
        {
            get => (string)GetValue(FilterValueProperty);
            set => SetValue(FilterValueProperty, value);
        }

        /// <summary>
        /// Has no metadata, so its default is null and no change callback runs.
        /// </summary>
        public static readonly DependencyProperty FilterValueProperty =
            DependencyProperty.Register(nameof(FilterValue), typeof(string), typeof(StringFilterUC));

        private void ClearFilterValueButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing sets an empty string, not null, so the property never returns to its null
            // default this way.
            FilterValue = string.Empty;
        }
    }
}
