using System;
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Диалоговое окно для добавления и редактирования пользователя
    /// Если необходимо редактировать, то конструктору окна передаётся id пользователя базы данных
    /// </summary>
    public partial class UserDetailsWindow : Window
    {
        private readonly UserDetailsWindow_ViewModel _instance;

        /// <summary>
        /// Создаёт окно для редактирования параметров пользователя с указанным id.
        /// </summary>
        /// <param name="userId">Id пользователя для редактирования. Если null, то окно для создания нового пользователя.</param>
        public UserDetailsWindow(int? userId)
        {
            InitializeComponent();
            Owner = AppMainWindow.Instance;
            // The view model comes from the XAML DataContext that InitializeComponent creates, so
            // it must stay declared in the XAML or construction throws.
            var dataContext = this.DataContext as UserDetailsWindow_ViewModel;
            if (dataContext != null)
            {
                _instance = dataContext;
                _instance.InitVM(userId);
            }
            else
                throw new Exception("DataContext is null");
        }

        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            // An empty password box leaves the view model's Password unchanged. Editing a user
            // without typing a password keeps the current one.
            if (!String.IsNullOrEmpty(pBox.Password))
                ((UserDetailsWindow_ViewModel)DataContext).Password = pBox.Password;
            // The dialog closes with true only when SaveUser succeeds. Otherwise it stays open for
            // correction.
            if (_instance.SaveUser())
                this.DialogResult = true;
        }
    }
}
