/*
 * Dialog that drives database creation through its view model. The constructor requires the
 * DataContext to be a DatabaseCreationWindow_ViewModel, keeps it and calls InitVM before the user
 * can act. The two password handlers copy PasswordBox contents into the view model. The create
 * button awaits CreateDatabaseAsync and closes the dialog with a true result only when IsDBCreated
 * is set afterwards.
 */
using SolteTia.CommonUI;
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Interaction logic for DatabaseCreationWindow.xaml
    /// </summary>
    public partial class DatabaseCreationWindow : Window
    {
        private readonly DatabaseCreationWindow_ViewModel _instance;

        public DatabaseCreationWindow_ViewModel ViewModel => _instance;

        public DatabaseCreationWindow()
        {
            InitializeComponent();

            if (!(DataContext is DatabaseCreationWindow_ViewModel))
                throw new MismatchDataContextTypeException<DatabaseCreationWindow_ViewModel>(DataContext);

            _instance = (DatabaseCreationWindow_ViewModel)DataContext;
            _instance.InitVM();
        }

        private void edSystemPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _instance.SystemPassword = edSystemPassword.Password;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _instance.DBOwnerPassword = edDBOwnerPassword.Password;
        }

        private async void createDbButton_Click(object sender, RoutedEventArgs e)
        {
            await _instance.CreateDatabaseAsync();
            // When creation did not succeed, the window stays open so the user can change the
            // input and try again.
            if (_instance.IsDBCreated)
                DialogResult = true;
        }
    }
}
