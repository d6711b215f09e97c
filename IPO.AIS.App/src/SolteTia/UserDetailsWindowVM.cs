/*
 * Backs the window that creates or edits an application user and keeps that user's SQL Server
 * login in step with the stored row. InitVM must run first: it sets _userId (null for a new user),
 * IsNew, the title and the edit flags, then FillByInstance loads the stored row into the bound
 * properties. SaveUser checks required fields and gets further errors from PrepareSave. Inside one
 * transaction it then writes the IPO_USER row, creates a server login for a new user or changes
 * the password of an existing one, and refreshes the session when the signed-in user was edited.
 * EditPassword only collects a new password into Password for SaveUser to apply, while
 * ReCreateUser drops and recreates the login and database user at once through admin SQL.
 */
using EdWpfPack;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Database;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows.Input;
using EdExtensions;
using SolteTia.Loggers;

namespace SolteTia
{
    public class UserDetailsWindowVM : EdBaseViewModel
    {
        /// <summary>
        /// Null means a new user; it is set only by InitVM and compared with
        /// DatabaseLogic.CurrentUserId to detect the signed-in user.
        /// </summary>
        int? _userId;
        ICommand _reCreateUserCommand;
        ICommand _editPasswordCommand;
        bool _isNew;
        bool _canChangePassword;
        string _title;
        string _fullName;
        string _department;
        string _login;
        string _password;
        bool _mode_SysTech;
        bool _mode_PSO;
        bool _mode_VO;
        bool _mode_SendMark;
        bool _mode_SendThread;
        bool _canEditLogin;

        public UserDetailsWindowVM()
        {
        }

        public ICommand ReCreateUserCommand
        {
            get
            {
                // Created once on first read; the command is disabled while IsNew, since
                // re-creation needs a saved user Id.
                if (_reCreateUserCommand == null)
                    _reCreateUserCommand = new EdRelayCommand(x => ReCreateUser(), x => !IsNew);
                return _reCreateUserCommand;
            }
        }

        public ICommand EditPasswordCommand
        {
            get
            {
                // Same lazy creation and IsNew guard as ReCreateUserCommand.
                if (_editPasswordCommand == null)
                    _editPasswordCommand = new EdRelayCommand(x => EditPassword(), x => !IsNew);
                return _editPasswordCommand;
            }
        }

        public bool IsNew
        {
            get { return _isNew; }
            set { SetPropertyCustom(ref _isNew, value); }
        }

        public bool CanChangePassword
        {
            get { return _canChangePassword; }
            set { SetPropertyCustom(ref _canChangePassword, value); }
        }

        public string Title
        {
            get { return _title; }
            set { SetPropertyCustom(ref _title, value); }
        }

        public string FullName
        {
            get { return _fullName; }
            set { SetPropertyCustom(ref _fullName, value); }
        }

        public string Department
        {
            get { return _department; }
            set { SetPropertyCustom(ref _department, value); }
        }

        public string Login
        {
            get { return _login; }
            set
            {
                SetPropertyCustom(ref _login, value);
            }
        }

        public string Password
        {
            get { return _password; }
            set { SetPropertyCustom(ref _password, value); }
        }

        public bool Mode_SysTech
        {
            get { return _mode_SysTech; }
            set { SetPropertyCustom(ref _mode_SysTech, value); }
        }

        public bool Mode_PSO
        {
            get { return _mode_PSO; }
            set { SetPropertyCustom(ref _mode_PSO, value); }
        }

        public bool Mode_VO
        {
            get { return _mode_VO; }
            set { SetPropertyCustom(ref _mode_VO, value); }
        }

        public bool Mode_SendMark
        {
            get { return _mode_SendMark; }
            set { SetPropertyCustom(ref _mode_SendMark, value); }
        }

        public bool Mode_SendThread
        {
            get { return _mode_SendThread; }
            set { SetPropertyCustom(ref _mode_SendThread, value); }
        }

        public bool CanEditLogin
        {
            get { return _canEditLogin; }
            set { SetPropertyCustom(ref _canEditLogin, value); }
        }

        /// <summary>
        /// Must be called before the window is used, because every other method reads _userId and
        /// the flags set here.
        /// </summary>
        public void InitVM(int? userId)
        {
            _userId = userId;
            IsNew = !userId.HasValue;
            if (IsNew)
            {
                Title = "Создание пользователя";
                CanEditLogin = true;
                Password = string.Empty;
                CanChangePassword = true;
            }
            else
            {
                Title = "Редактирование пользователя";
                // Login editing is disabled only when the edited user is the signed-in one.
                CanEditLogin = _userId != DatabaseLogic.CurrentUserId;
                // Password starts empty in both modes, so for an existing user SaveUser changes
                // the password only when EditPassword has filled it.
                Password = string.Empty;
                CanChangePassword = false;
            }
            FillByInstance();
        }

        void FillByInstance()
        {
            if (!_userId.HasValue)
                return;
            using (var iPOContext = new IPOContextA())
            {
                // Columns map to properties as IsTechnolog to Mode_SysTech, RPSO to Mode_PSO, RVOD
                // to Mode_VO, PAIS to Mode_SendMark and VAIS to Mode_SendThread; SaveUser writes
                // them back the same way.
                var user = iPOContext.IPO_USERS.FirstOrDefault(x => x.Id == _userId.Value);
                FullName = user.FIO;
                Department = user.Department;
                Login = user.Login;
                Mode_SysTech = user.IsTechnolog;
                Mode_PSO = user.RPSO;
                Mode_VO = user.RVOD;
                Mode_SendMark = user.PAIS;
                Mode_SendThread = user.VAIS;
            }
        }

        public bool SaveUser()
        {
            bool retVal;
            // A new user needs FullName, Login and Password; an existing one needs only FullName
            // and Login, because an empty Password leaves the password unchanged.
            if (!_userId.HasValue)
            {
                if (string.IsNullOrEmpty(FullName) || string.IsNullOrEmpty(Login) || string.IsNullOrEmpty(Password))
                {
                    DialogFactory.ShowWarning("Заполните обязательные параметры ФИО/Логин/Пароль.",
                        "Предупреждение");
                    retVal = false;
                    return retVal;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(FullName) || string.IsNullOrEmpty(Login))
                {
                    DialogFactory.ShowWarning("Заполните обязательные параметры ФИО/Логин.", "Предупреждение");
                    retVal = false;
                    return retVal;
                }
            }
            List<string> errors;
            PrepareSave(out errors);
            // When the user declined the VAIS question, PrepareSave adds an empty string. It is
            // filtered out, so no error dialog appears, but Count is still 1 and the save is
            // aborted.
            if (errors.Count != 0)
            {
                // Non-empty messages are joined one per line.
                var m = string.Join("\r\n", errors.Where(x => !string.IsNullOrEmpty(x)));
                if (!string.IsNullOrEmpty(m))
                    DialogFactory.ShowError(m, "Ошибка");
                retVal = false;
            }
            else
            {
                var retVal_ = false;
                // Connection for the write, built from the ini server and database, with the user
                // id formed as the database name plus "_user".
                var conn2 = $"data source={IniSettingsHelper.IniSettings.IPO_Server};" +
                            $"Initial Catalog={IniSettingsHelper.IniSettings.IPO_Base};" +
                            $"User id={IniSettingsHelper.IniSettings.IPO_Base}_user;" +
                            $"Password=<db-password>";
                // All steps below share this transaction, and any exception reaching the outer
                // catch rolls it back, including a failed login creation for a new user.
                using (var ipoContext = new IPOContext(conn2))
                using (DbContextTransaction transaction = ipoContext.Database.BeginTransaction())
                {
                    try
                    {
                        IPO_USER ipoUser;
                        var needCreateSql = false;
                        // A new entity has no Id until the first SaveChanges, and the server login
                        // name below needs that Id.
                        if (!_userId.HasValue)
                        {
                            ipoUser = new IPO_USER();
                            ipoContext.IPO_USERS.Add(ipoUser);
                            needCreateSql = true;
                        }
                        else
                        {
                            ipoUser = ipoContext.IPO_USERS.FirstOrDefault(x => x.Id == _userId.Value);
                        }
                        ipoUser.FIO = FullName;
                        ipoUser.Department = Department;
                        ipoUser.Login = Login;
                        ipoUser.IsTechnolog = Mode_SysTech;
                        ipoUser.RPSO = Mode_PSO;
                        ipoUser.RVOD = Mode_VO;
                        ipoUser.PAIS = Mode_SendMark;
                        ipoUser.VAIS = Mode_SendThread;
                        // First save: stores the fields and, for a new row, makes the generated Id
                        // available.
                        ipoContext.SaveChanges();

                        if (needCreateSql)
                        {
                            LoggerBase<TraceLogger>.Instance.Write($"Создан пользователь {FullName}/{Login}; " +
                                              $"Сис.Тех: {Mode_SysTech}; " +
                                              $"Режим ПСО: {Mode_PSO}; " +
                                              $"Режим ВО: {Mode_VO}; " +
                                              $"Перед. в АИС: {Mode_SendMark}; " +
                                              $"Взаим. с АИС: {Mode_SendThread}");
                        }
                        else
                        {
                            LoggerBase<TraceLogger>.Instance.Write($"Изменён пользователь {FullName}/{Login}; " +
                                              $"Сис.Тех: {Mode_SysTech}; " +
                                              $"Режим ПСО: {Mode_PSO}; " +
                                              $"Режим ВО: {Mode_VO}; " +
                                              $"Перед. в АИС: {Mode_SendMark}; " +
                                              $"Взаим. с АИС: {Mode_SendThread}");
                        }
                        if (needCreateSql)
                        {
                            // The server login is the database name plus the new Id, so database
                            // DB and Id 42 give DB_42; it is saved before CreateServerLogin uses
                            // it.
                            ipoUser.ServerLogin = $"{IniSettingsHelper.IniSettings.IPO_Base}_{ipoUser.Id}";
                            ipoContext.SaveChanges();

                            try
                            {
                                ipoContext.CreateServerLogin(IniSettingsHelper.IniSettings.IPO_Base, ipoUser.ServerLogin, ipoUser.Login, Password);
                            }
                            catch (Exception ex)
                            {
                                // Rethrown with a clearer message so the outer catch rolls back
                                // the new row and shows the text.
                                throw new Exception("Пользователь не создан." + Environment.NewLine + ex.GetRootMessage());
                            }
                        }
                        else
                        {
                            // Password errors for an existing user are caught and shown here, so
                            // the transaction still commits the other field changes.
                            try
                            {
                                // Another user's password is changed by Id through
                                // ChangeLoginPassword, and only when EditPassword has set one.
                                if (_userId != DatabaseLogic.CurrentUserId)
                                {
                                    if (!string.IsNullOrEmpty(Password))
                                    {
                                        ipoContext.ChangeLoginPassword(IniSettingsHelper.IniSettings.IPO_Base, ipoUser.Id, Password);
                                    }

                                }
                                else
                                {
                                    //Изменение пароля для текущего пользователя нужно обязательно выполнять под пользователем с правами db_owner,
                                    //т.к. из-под системного нельзя удалить имя текущего пользователя (нет этого права),
                                    //но даже не это главное. Суть в том что при удалении имени пользователя текущего, 
                                    //а рассчитано, что будет равенство имен, заодно рубится и его сессия, что мы видим.
                                    var iniModel = IniSettingsReaderWriter.ReadFromFile();
                                    // The ini login follows the possibly edited Login even when no
                                    // new password was entered.
                                    iniModel.IPO_Login = Login;
                                    if (!string.IsNullOrEmpty(Password))
                                    {
                                        DatabaseLogic.ChangeLoginPwd(
                                            IniSettingsHelper.IniSettings.IPO_Server,
                                            IniSettingsHelper.IniSettings.IPO_Base,
                                            IniSettingsHelper.IniSettings.IPO_SystemLogin,
                                            "<db-password>",
                                            Password,
                                            DatabaseLogic.CurrentUser.ServerLogin);
                                        // The active connection string is rebuilt with the new
                                        // password, so later connections in this session use it.
                                        AppVariables.ActualConnStr = $"data source={IniSettingsHelper.IniSettings.IPO_Server};" +
                                                                     $"Initial Catalog={IniSettingsHelper.IniSettings.IPO_Base};" +
                                                                     $"User id={DatabaseLogic.CurrentUser.ServerLogin};" +
                                                                     $"Password={Password}";
                                        iniModel.IPO_Password = Password;
                                    }
                                    // The ini file is saved and then reloaded, so
                                    // IniSettingsHelper.IniSettings reflects the new login and
                                    // password.
                                    IniSettingsReaderWriter.SaveToFile(iniModel, true);
                                    IniSettingsHelper.ReloadSettingsFromFile();
                                }
                            }
                            catch (Exception ex)
                            {
                                DialogFactory.ShowError("Пароль пользователя не изменен." + Environment.NewLine + ex.GetRootMessage(),
                                    "Ошибка");
                            }
                        }

                        transaction.Commit();
                        retVal_ = true;
                        // When the saved user is the signed-in one, the in-memory user and the
                        // main window's modes are refreshed from the saved row, so the new rights
                        // apply at once.
                        if (DatabaseLogic.CurrentUser != null &&
                            DatabaseLogic.CurrentUser.Id == ipoUser.Id)
                        {
                            DatabaseLogic.CurrentUser.FillBy(ipoUser);

                            var mainWindowInstance = AppMainWindow.Instance;
                            mainWindowInstance?._viewModel.UpdateModesByUserRights();
                        }

                    }
                    catch (Exception ex)
                    {
                        // Rollback undoes both SaveChanges calls; the error is shown and SaveUser
                        // returns false.
                        transaction.Rollback();
                        DialogFactory.ShowError(ex.GetRootMessage(), "Ошибка");
                        retVal_ = false;
                    }
                }
                retVal = retVal_;
            }
            return retVal;
        }

        /// <summary>
        /// Fills errors with reasons that block the save; an empty-string entry marks a
        /// cancellation chosen in a dialog and carries no text.
        /// </summary>
        void PrepareSave(out List<string> errors)
        {
            errors = new List<string>();
            if (IsNew)
            {
                using (var iPOContext = new IPOContextA())
                {
                    // The login match ignores case and includes logically deleted rows, so "Admin"
                    // collides with "admin" and a deleted user's login cannot be reused.
                    var existUsers = iPOContext.IPO_USERS.FirstOrDefault(x => x.Login.ToLower() == Login.ToLower());
                    if (existUsers != null)
                    {
                        var m = $"Пользователь с именем {Login} уже существует";
                        if (existUsers.IsDeleted)
                            m += " (логически удален)";
                        errors.Add(m);
                        return;
                    }
                }
            }
            // Only one user may hold the VAIS flag. The query looks for any other user with it,
            // and id_ 0 stands for a new user that has no Id yet.
            if (Mode_SendThread)
            {
                using (var iPOContext = new IPOContextA())
                {
                    var id_ = _userId ?? 0;
                    var existUsers = iPOContext.IPO_USERS.FirstOrDefault(x => x.VAIS && x.Id != id_);
                    if (existUsers != null)
                    {
                        // Yes clears Mode_SendThread and lets the save go on without it; No adds
                        // the empty entry that cancels the save silently.
                        if (DialogFactory.AskYesNo($"Функция обеспечения взаимодействия с веб-сервисом АИС Ведомственный архив уже назначена пользователю {existUsers.FIO} ({existUsers.Login}).{Environment.NewLine}Продолжить создание пользователя без назначения ему функции обеспечения взаимодействия?",
                            "Проверка"))
                            Mode_SendThread = false;
                        else
                            errors.Add(string.Empty);
                        return;
                    }
                }
            }

            // Login may not equal the system login derived from the database name, nor the
            // database name itself; the comparison is case-sensitive.
            if (Login == IniSettingsModel.GetSystemLogin(IniSettingsHelper.IniSettings.IPO_Base) ||
                Login == IniSettingsHelper.IniSettings.IPO_Base)
            {
                errors.Add("Нельзя использовать служебный логин для создания пользователя.\nИзмените логин пользователя.");
            }
        }

        /// <summary>
        /// Rebuilds the SQL Server login and database user of a saved user with a new password,
        /// running each statement through DatabaseLogic.ExecuteSqlAsAdmin.
        /// </summary>
        void ReCreateUser()
        {
            if (!_userId.HasValue)
            {
                DialogFactory.ShowInfo("Сохраните текущего пользователя, и откройте окно заново (будет дополнено).", "Информация");
            }
            else
            {
                // Refused for the signed-in user here and, below, for a user that UserActivitySpy
                // reports as online.
                if (_userId == DatabaseLogic.CurrentUserId)
                {
                    DialogFactory.ShowInfo("Нельзя пересоздать текущего пользователя в SQL.", "Информация");
                    return;
                }

                var isOnline = UserActivitySpy.IsUserOnline(_userId.Value);
                if (isOnline)
                {
                    DialogFactory.ShowInfo("Пересоздание пользователя в SQL в данный момент невозможно, т.к. пользователь сейчас работает в ИПО.", "Информация");
                    return;
                }
                else
                {
                    // A cancelled password dialog ends the method before any SQL is run.
                    var wndPwd = new ChangePasswordWindow(Login);
                    if (wndPwd.ShowDialog().GetValueOrDefault())
                        Password = wndPwd.Password;
                    else
                        return;
                }

                // The login name follows the same database-plus-Id pattern that SaveUser stores in
                // ServerLogin.
                var sqlLogin = $"{IniSettingsHelper.IniSettings.IPO_Base}_{_userId}";
                // The existing login and user are dropped first so the CREATE statements below do
                // not collide; each drop is skipped when the object is absent.
                if (SqlUtils.IsServerLoginExists(sqlLogin))
                {
                    try
                    {
                        var exeSql = $"DROP LOGIN {QuoteSqlName(sqlLogin)}";
                        DatabaseLogic.ExecuteSqlAsAdmin(exeSql, false);
                    }
                    catch (Exception ex)
                    {
                        DialogFactory.ShowError($"Не удалось удалить логин  {sqlLogin}:\n {ex.GetRootMessage()}.", "Ошибка");
                        return;
                    }
                }
                // The database user is looked up by Login, while the server login is looked up by
                // the Id-based name.
                if (SqlUtils.IsDBUserExists(Login))
                {
                    try
                    {
                        var exeSql = $"DROP USER {QuoteSqlName(Login)}";
                        DatabaseLogic.ExecuteSqlAsAdmin(exeSql, false);
                    }
                    catch (Exception ex)
                    {
                        DialogFactory.ShowError($"Не удалось удалить пользователя  {Login}:\n {ex.GetRootMessage()}.", "Ошибка");
                        return;
                    }
                }
                // Steps run in order: login, securityadmin role, database user mapped to the
                // login, then CONTROL on the database. A failure stops there, and earlier steps
                // stay applied because no transaction wraps them.
                try
                {
                    // The new login has password policy and expiration checks turned off, and its
                    // default database is the configured base.
                    var exeSql = $"CREATE LOGIN {QuoteSqlName(sqlLogin)} WITH PASSWORD = '{QuoteSqlString(Password)}', DEFAULT_DATABASE = {QuoteSqlName(IniSettingsHelper.IniSettings.IPO_Base)}, CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF";
                    DatabaseLogic.ExecuteSqlAsAdmin(exeSql, false);
                    // The role procedure takes the login name as a string literal, so
                    // QuoteSqlString is used here instead of bracket quoting.
                    exeSql = $"EXEC sys.sp_addsrvrolemember @loginame = N'{QuoteSqlString(sqlLogin)}', @rolename = N'securityadmin'";
                    DatabaseLogic.ExecuteSqlAsAdmin(exeSql, true);

                    exeSql = $"CREATE USER {QuoteSqlName(Login)} FOR LOGIN {QuoteSqlName(sqlLogin)}";
                    DatabaseLogic.ExecuteSqlAsAdmin(exeSql, false);

                    exeSql = $"GRANT CONTROL on DATABASE::{QuoteSqlName(IniSettingsHelper.IniSettings.IPO_Base)} to {QuoteSqlName(Login)}";
                    DatabaseLogic.ExecuteSqlAsAdmin(exeSql, false);
                }
                catch (Exception ex)
                {
                    DialogFactory.ShowError($"Не удалось создать пользователя  {Login}:\n {ex.GetRootMessage()}.", "Ошибка");
                    return;
                }
                DialogFactory.ShowInfo("Пересоздание пользователя в SQL завершено.", "Информация");
            }
        }

        /// <summary>
        /// Wraps a name in brackets with any ] doubled: a]b gives [a]]b], and null gives [].
        /// </summary>
        static string QuoteSqlName(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted literal that the caller supplies: O'Neil
        /// gives O''Neil, and null gives an empty string.
        /// </summary>
        static string QuoteSqlString(string value)
        {
            return (value ?? string.Empty).Replace("'", "''");
        }

        /// <summary>
        /// Only stores the new password in Password; SaveUser applies it.
        /// </summary>
        void EditPassword()
        {
            if (!CanChangePwd())
                return;
            var wndPwd = new ChangePasswordWindow(Login);
            if (wndPwd.ShowDialog().GetValueOrDefault())
                Password = wndPwd.Password;
        }

        /// <summary>
        /// Returns false for the signed-in user or an online user; if the online check throws, the
        /// error is shown and true is still returned.
        /// </summary>
        bool CanChangePwd()
        {
            try
            {
                if (_userId != DatabaseLogic.CurrentUserId)
                {
                    using (var iPOContext = new IPOContextA())
                    {
                        if (_userId.HasValue && UserActivitySpy.IsUserOnline(iPOContext, _userId.Value))
                        {
                            DialogFactory.ShowWarning($"Пользователь {FullName} сейчас работает в ИПО_АИС. Изменение пароля возможно только для пользователя, неработающего в ИПО_АИС.",
                                "Предупреждение");
                            return false;
                        }
                    }
                }
                else
                {
                    DialogFactory.ShowWarning($"Нельзя менять пароль текущего пользователя.",
                        "Предупреждение");
                    return false;
                }
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.GetRootMessage(), "Ошибка");
            }
            return true;
        }


    }
}
