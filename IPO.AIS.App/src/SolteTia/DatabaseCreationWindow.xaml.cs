/*
 * Hosts a database creation dialog whose view model comes from the DataContext declared in XAML.
 * Password boxes copy their text into the view model on every change. The create button awaits
 * creation and closes the dialog with a true result only when the view model reports success.
 */
using System;
using EdCryptoW;
using SolteTia.CommonUI;
using SolteTia.Extensions;
using System.Windows;
using MessageBox = EdExtensions.EdMessageBox;

namespace SolteTia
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
            // The constructor throws unless the XAML DataContext is exactly this view model type,
            // so _instance is never null after construction.
            if (DataContext is DatabaseCreationWindow_ViewModel dataContext)
            {
                _instance = dataContext;
                _instance.InitVM();
            }
            else throw new MismatchDataContextTypeException<DatabaseCreationWindow_ViewModel>(DataContext);
        }

        private void edSystemPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password is not a dependency property and cannot be bound, so it is
            // copied by hand.
            _instance.SystemPassword = edSystemPassword.Password;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _instance.DBOwnerPassword = edDBOwnerPassword.Password;
        }

        private async void createDbButton_Click(object sender, RoutedEventArgs e)
        {
            await _instance.CreateDatabaseAsync();

            // If creation fails, DialogResult stays unset and the window stays open so the user
            // can retry.
            if (_instance.IsDBCreated)
                DialogResult = true;
        }
    }
}
