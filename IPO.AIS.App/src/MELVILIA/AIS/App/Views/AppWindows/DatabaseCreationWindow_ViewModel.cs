/*
 * Backs the database creation dialog. InitVM loads previously used servers. CheckConnectionAsync
 * tests the administrator credentials, adds the server to the MRU list on success and sets
 * CheckSuccess. CreateDatabaseAsync validates the fields and runs CreateDatabaseInternal on a
 * worker thread. That method creates the database, an owner login, a "<DBName>_user" login and
 * user with rights, and a version row. It reports back through IsDBCreated and lastMessage, which
 * the caller shows once the work ends.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Windows.Input;
using EdExtensions;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.CommonUI;
using SolteTia.Extensions;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public sealed class DatabaseCreationWindow_ViewModel: BaseViewModel
    {
        public ICommand CheckConnectionCommand { get; }

        /// <summary>
        /// Read by CreateDatabaseAsync to choose between an information and an error dialog for
        /// lastMessage; reset to false at the start of each internal run.
        /// </summary>
        public bool IsDBCreated = false;

        private bool _checkSuccess;

        public DatabaseCreationWindow_ViewModel()
        {
            // The command is enabled only when the server, administrator login and administrator
            // password are all non-empty.
            CheckConnectionCommand = new RelayCommand(async () => await CheckConnectionAsync(), (x) => CanCheckConnect());

            ServersMru = new ObservableCollection<string>();
        }

        public string ServerName { get; set; }

        public string SystemLogin { get; set; }

        public string SystemPassword { get; set; }

        public bool CheckSuccess
        {
            get => _checkSuccess;
            set => SetPropertyCustom(ref _checkSuccess, value);
        }

        private string dbName;
        /// <summary>
        /// Setting the database name also sets the owner login to the same text, and raises change
        /// notifications for both and for CanCreateDatabase.
        /// </summary>
        public string DBName
        {
            get => dbName;
            set
            {
                dbName = value;
                DBOwnerLogin = value;
                OnPropertyChanged(nameof(DBOwnerLogin));
                OnPropertyChanged(nameof(DBName));
                OnPropertyChanged(nameof(CanCreateDatabase));
            }
        }

        public string DBOwnerLogin { get; set; }

        private string _dbOwnerPassword;
        public string DBOwnerPassword
        {
            get => _dbOwnerPassword;
            set
            {
                SetPropertyCustom(ref _dbOwnerPassword, value);
                OnPropertyChanged(nameof(CanCreateDatabase));
            }
        }

        /// <summary>
        /// ServerName, SystemLogin and SystemPassword raise no notifications. The view re-reads
        /// this only when DBName or DBOwnerPassword change, or after a connection check.
        /// </summary>
        public bool CanCreateDatabase =>
            !string.IsNullOrEmpty(ServerName) &&
            !string.IsNullOrEmpty(SystemLogin) &&
            !string.IsNullOrEmpty(SystemPassword) &&
            !string.IsNullOrEmpty(DBName) &&
            !string.IsNullOrEmpty(DBOwnerPassword);

        public bool IsIdle
        {
            get => _isIdle;
            set => SetPropertyCustom(ref _isIdle, value);
        }

        public ObservableCollection<string> ServersMru { get; set; }

        /// <summary>
        /// Written on the worker thread by CreateDatabaseInternal and shown by CreateDatabaseAsync
        /// after the work finishes.
        /// </summary>
        private string lastMessage = null;

        private bool _isIdle;

        public void InitVM ()
        {
            var mru = MruHelper.ReadItems(MruKind.IPO_SERVER_LIST);
            foreach (var item in mru)
                ServersMru.Add(item);

            IsIdle = true;
        }

        /// <summary>
        /// A failed check shows no dialog; it only leaves CheckSuccess false. On success the server
        /// name is added to the MRU list.
        /// </summary>
        private async Task CheckConnectionAsync ()
        {
            var connStr = $"data source={ServerName};User id={SystemLogin};Password={SystemPassword}";

            using (var db = new IPOContext(connStr))
            {
                var isCorrect = false;
                var errorMessage = "";
                var indicatorWindow = WaitWindow.Start("Устанавливается соединение, пожалуйста, подождите...");

                try
                {
                    // Runs the blocking connection test off the UI thread while the wait window is
                    // shown.
                    await Task.Run(() => isCorrect = DatabaseLogic.IsCorrectConnection(connStr, out errorMessage));

                    indicatorWindow.Close();
                                        
                    if (isCorrect)
                    {
                        DialogFactory.ShowInfo("Соединение успешно установлено.", "Информация");
                        MruHelper.AddItem(MruKind.IPO_SERVER_LIST, ServersMru, ServerName);
                    }

                    CheckSuccess = isCorrect;
                }
                finally
                {
                    indicatorWindow.Close();
                }
            }

            OnPropertyChanged(nameof(CanCreateDatabase));
        }

        private bool CanCheckConnect () =>
            !string.IsNullOrEmpty(ServerName) &&
            !string.IsNullOrEmpty(SystemLogin) &&
            !string.IsNullOrEmpty(SystemPassword);
         
        /// <summary>
        /// IsIdle stays false for the whole run. The result dialog is in the finally block, so it
        /// also appears if the worker task throws.
        /// </summary>
        public async Task CreateDatabaseAsync ()
        {
            IsIdle = false;

            var emptyFieldList = string.Empty;

            if (new[] { ServerName, SystemLogin, SystemPassword, DBName, DBOwnerPassword }.IsNotFilled(
                new[] { "Сервер", "Логин администратора", "Пароль администратора", "Имя БД", "Пароль владельца" }, out emptyFieldList))
            {
                DialogFactory.ShowWarning($"Не заполнены следующие обязательные поля: {emptyFieldList}. База данных не может быть создана.", "Предупреждение");
                IsDBCreated = false;
                IsIdle = true;
                return;
            }

            var indicatorWindow = WaitWindow.Start("Идет создание базы данных ИПО. Пожалуйста, подождите...");

            try
            {
                await Task.Run(() => CreateDatabaseInternal());
            }
            finally
            {
                indicatorWindow.Close();
                if (!string.IsNullOrEmpty(lastMessage))
                {
                    if(IsDBCreated)
                        DialogFactory.ShowInfo(lastMessage, "Информация");
                    else
                        DialogFactory.ShowError(lastMessage);
                }
            }

            IsIdle = true;
        }

        /// <summary>
        /// Doubles single quotes for use inside a SQL string literal; for example, "O'Brien"
        /// becomes "O''Brien".
        /// </summary>
        private static string SqlText(string value) => value?.Replace("'", "''");

        /// <summary>
        /// Doubles closing brackets for use inside a bracketed identifier; for example, "a]b"
        /// becomes "a]]b" and is written as [a]]b].
        /// </summary>
        private static string SqlName(string value) => value?.Replace("]", "]]");

        /// <summary>
        /// Checks run in this order: the server connection, an existing database of that name, then
        /// the two login names. The first failure sets lastMessage and stops the run.
        /// </summary>
        private void CreateDatabaseInternal ()
        {
            IsDBCreated = false;
            var connStr = $"data source={ServerName};User id={SystemLogin};Password={SystemPassword}";
            if (!DatabaseLogic.IsCorrectConnection(connStr, out var errorMessage))
                lastMessage = $"{errorMessage}.";
            else
            {
                var connStrNew = $"data source={ServerName};Initial Catalog={DBName};User id={SystemLogin};Password={SystemPassword}";

                if (DatabaseLogic.IsDataBaseExists(connStrNew, false))
                    lastMessage = "База данных с таким именем уже существует.";
                else if (SqlUtils.IsServerLoginExists(ServerName, DBOwnerLogin, SystemLogin, SystemPassword))
                    lastMessage = $"База данных не создана: Имя входа {DBOwnerLogin} уже существует.";
                else if (SqlUtils.IsServerLoginExists(ServerName, DBOwnerLogin + "_user", SystemLogin, SystemPassword))
                    lastMessage = $"База данных не создана: Имя входа {DBOwnerLogin}_user уже существует.";
                else
                {
                    try
                    {
                        using (var db = new IPOContext(connStrNew))
                        {
                            // Repeats the connection test until the newly created database accepts
                            // connections before running the commands below.
                            db.Database.CreateIfNotExists();
                            while (!DatabaseLogic.IsCorrectConnection(connStrNew, out var err))
                                ;

                            db.Database.Connection.Open();

                            // Creates the owner login with policy and expiration checks off, then
                            // makes it the database owner. The stored-procedure calls pass
                            // DoNotEnsureTransaction so EF does not wrap them in a transaction.
                            db.Exec($"CREATE LOGIN [{SqlName(DBOwnerLogin)}] WITH PASSWORD = '{SqlText(DBOwnerPassword)}', DEFAULT_DATABASE = [{SqlName(DBName)}], CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF");
                            db.Exec($"Exec sp_changedbowner N'{SqlText(DBOwnerLogin)}'", TransactionalBehavior.DoNotEnsureTransaction);
                            // The "<DBName>_user" login uses DatabaseLogic.SystemPassword, joins
                            // the securityadmin server role, and gets a database user with CONTROL
                            // on the database.
                            db.Exec($"CREATE LOGIN [{SqlName(DBName)}_user] WITH PASSWORD = '{SqlText(DatabaseLogic.SystemPassword)}', DEFAULT_DATABASE = [{SqlName(DBName)}], CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF");
                            db.Exec($"EXEC sys.sp_addsrvrolemember @loginame = N'{SqlText(DBName)}_user', @rolename = N'securityadmin'", TransactionalBehavior.DoNotEnsureTransaction);
                            db.Exec($"CREATE USER [{SqlName(DBName)}_user] FOR LOGIN [{SqlName(DBName)}_user]");
                            db.Exec($"GRANT CONTROL on DATABASE::[{SqlName(DBName)}] to [{SqlName(DBName)}_user]");

                            lastMessage = $"База данных {DBName} успешно создана.";
                            // Set before the version row is written in a second context.
                            IsDBCreated = true;
                        }

                        // Records one AIS_OWNERS row with the major and minor parts of
                        // AppVariables.SysVersion.
                        using (var db = new IPOContext(connStrNew))
                        {
                            var aIS_OWNER = new AIS_OWNER();

                            var verModel = new VersionModel(AppVariables.SysVersion);

                            aIS_OWNER.MajorVer = verModel.Maj;
                            aIS_OWNER.MinorVer = verModel.Min;

                            db.AIS_OWNERS.Add(aIS_OWNER);
                            db.SaveChanges();
                        }
                    }
                    catch (Exception e)
                    {
                        // Uses the root exception's message; it is shown here and also kept in
                        // lastMessage.
                        var msg = $"При создании базы данных произошла ошибка:\r\n{e.GetRootMessage()}.";
                        DialogFactory.ShowError(msg);
                        lastMessage = msg;
                    }
                }
            }
        }
    }
}
