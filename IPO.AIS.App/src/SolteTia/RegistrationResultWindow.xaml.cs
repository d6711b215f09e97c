using System;
using System.Windows;

namespace SolteTia
{
    /// <summary>
    /// Окно результата регистрации.
    /// </summary>
    public partial class RegistrationResultWindow : Window
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="RegistrationResultWindow"/>.
        /// </summary>
        public RegistrationResultWindow()
        {
            // The view model must come from the XAML DataContext; it is initialised here, after
            // InitializeComponent has created it.
            InitializeComponent();
            RegistrationResultWindow_ViewModel tempVM = DataContext as RegistrationResultWindow_ViewModel;
            if (tempVM != null) tempVM.InitVM();
            else throw new Exception("DataContext is null");
        }
    }
}
