/*
 * Collects a new password for a given login in a modal dialog. The constructor takes the view
 * model that XAML placed in DataContext and stores the target login on it. Each PasswordBox change
 * handler copies the typed text into the view model. The button handler closes the dialog with a
 * true result only when both boxes match and are not empty, after which callers read the value
 * through Password.
 */
using SolteTia.CommonUI;
using System.Windows;
using System.Windows.Controls;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Interaction logic for ChangePasswordWindow.xaml
    /// </summary>
    public partial class ChangePasswordWindow : Window
    {
        private readonly ChangePasswordWindow_ViewModel _instance;

        public ChangePasswordWindow(string targetLogin)
        {
            InitializeComponent();

            // If the DataContext is not a ChangePasswordWindow_ViewModel, construction throws
            // instead of leaving _instance null.
            var viewModel = DataContext as ChangePasswordWindow_ViewModel;
            if (viewModel != null)
            {
                _instance = viewModel;
                _instance.TargetLogin = targetLogin;
            }
            else
                throw new System.Exception();
        }

        /// <summary>
        /// Returns whatever the first box last pushed into the view model, so it is the checked
        /// value only after the dialog returned true.
        /// </summary>
        public string Password => _instance.NewPassword;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (edPassword.Password != edRepeatPassword.Password)
            {
                DialogFactory.ShowWarning("Введенные пароли не совпадают.", "Предупреждение");
                return;
            }
            // This runs after the match test because two empty boxes are equal, pass the first
            // check and are only stopped here.
            if (string.IsNullOrEmpty(edPassword.Password))
            {
                DialogFactory.ShowWarning("Пароль не может быть пустым.", "Предупреждение");
                return;
            }
            DialogResult = true;
        }

        private void edPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var pwBox = sender as PasswordBox;
            if (pwBox != null)
                _instance.NewPassword = pwBox.Password;
        }

        private void edRepeatPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            var pwBox = sender as PasswordBox;
            if (pwBox != null)
                _instance.NewPasswordConfirm = pwBox.Password;
        }
    }
}
