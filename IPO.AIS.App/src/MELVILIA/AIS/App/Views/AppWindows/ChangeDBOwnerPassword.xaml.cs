/*
 * Modal dialog that changes the IPO database owner's password using administrator credentials
 * typed into the form. Start shows the window and, once it closes, returns the new password, or
 * null if no change succeeded. The check button only tests the connection. The change button runs
 * sp_password against the configured server and database.
 */
using System.Windows;
using SolteTia.Database;
using SolteTia.CommonUI;
using SolteTia.Extensions;
using static SolteTia.CommonUI.DialogFactory;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public partial class ChangeDBOwnerPassword : Window
    {
        private readonly string _server;
        private readonly string _database;

        /// <summary>
        /// Set only after sp_password succeeds; Start returns it, so null means no change was made.
        /// </summary>
        private string newPassword = null;

        public ChangeDBOwnerPassword (string server, string database)
        {
            InitializeComponent ();
            _server = server;
            _database = database;
        }

        /// <summary>
        /// Blocks in ShowDialog until the user closes the window.
        /// </summary>
        public static string Start (string server, string database)
        {
            var win = new ChangeDBOwnerPassword(server, database);
            win.ShowDialog();
            return win.newPassword;
        }

        /// <summary>
        /// The connection test runs on a worker thread so the window stays responsive. The await
        /// resumes on the UI thread, where the result dialogs are shown. The test uses conn
        /// directly, not the context's connection.
        /// </summary>
        private async void btCheckConnection_Click (object sender, RoutedEventArgs e)
        {
            if (new[] { edAdminLogin.Text, edAdminPassword.Password }.IsNotFilled(
                new[] { "Логин администратора", "Пароль администратора" }, out var emptyFieldList))
            {
                ShowWarning($"Не заполнены следующие обязательные поля: {emptyFieldList}.", "Предупреждение");
                return;
            }

            using (var db = new IPOContext())
            {
                var conn = $"data source ={_server};Initial Catalog={_database};User id={edAdminLogin.Text};Password={edAdminPassword.Password}";
                db.Database.Connection.ConnectionString = conn;

                var isCorrect = false;
                var errorMessage = "";
                try
                {
                    await System.Threading.Tasks.Task.Run(() => isCorrect = DatabaseLogic.IsCorrectConnection(conn, out errorMessage));
                    if (isCorrect)
                        ShowInfo("Соединение успешно установлено.", "Информация");
                    else
                        ShowError($"Соединение не установлено: {errorMessage}.");
                }
                finally
                {
                }
            }
        }

        private void btChangePassword_Click (object sender, RoutedEventArgs e)
        {
            // All four fields are required; the warning lists every empty one.
            if (new[] { edAdminLogin.Text, edAdminPassword.Password, edNewPassword.Password, edRepeatPassword.Password }.IsNotFilled(
                new[] { "Логин администратора", "Пароль администратора", "Новый пароль", "Повторный пароль" }, out var emptyFieldList))
            {
                ShowWarning($"Не заполнены следующие обязательные поля: {emptyFieldList}.", "Предупреждение");
                return;
            }

            if (edNewPassword.Password == edRepeatPassword.Password)
            {
                try
                {
                    // Single quotes are doubled so the values fit inside SQL string literals. The
                    // old-password argument is NULL, and the login name passed is the database
                    // name.
                    var exec = $"EXECUTE sp_password NULL, '{edNewPassword.Password.Replace("'", "''")}', '{_database?.Replace("'", "''")}'";
                    DatabaseLogic.ExecuteSql($"data source ={_server};Initial Catalog={_database};User id={edAdminLogin.Text};Password={edAdminPassword.Password}",
                        exec, true);
                }
                catch (System.Exception ex)
                {
                    ShowError($"Пароль владельца базы данных ИПО не изменен: {ex.Message}.");
                    return;
                }

                ShowInfo("Пароль владельца базы данных ИПО изменен.", "Информация");
                // Stored only on success; the catch returns early, so a failed attempt leaves any
                // earlier value in place.
                newPassword = edNewPassword.Password;
            }
            else           
                ShowWarning("Введенные пароли не совпадают. Повторите ввод паролей.", "Предупреждение");     
        }
    }
}
