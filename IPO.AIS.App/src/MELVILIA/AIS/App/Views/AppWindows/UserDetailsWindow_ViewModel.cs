/*
 * Backs the user properties window. InitVM takes an optional user id, picks create or edit mode
 * and loads the stored row into bindable properties. SaveUser validates them, writes the IPO_USERS
 * row inside a transaction and then creates the SQL Server login or changes its password.
 * PrepareSave runs the checks that need the database or a question to the operator before anything
 * is written. ReCreateUser rebuilds the server login and database user of an existing account, and
 * EditPassword only collects a password for SaveUser to apply. _userId, set by InitVM, is read by
 * every other method, so InitVM must run first.
 */
using System;
using SolteTia.Constants;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.Database;
using SolteTia.Loggers;
using System.Data.Entity;
using SolteTia.CommonUI;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// ViewModel для окна "Свойства пользователя"
    /// </summary>
    public class UserDetailsWindow_ViewModel : BaseViewModel
    {
        /// <summary>
        /// Null means a user is being created; otherwise it is the Id of the IPO_USERS row being
        /// edited.
        /// </summary>
        private int? _userId;

        #region Команды

        private ICommand _reCreateUserCommand;
        /// <summary>
        /// Can only execute for an existing user, because rebuilding needs the stored Id to form
        /// the server login name.
        /// </summary>
        public ICommand ReCreateUserCommand => _reCreateUserCommand ?? (_reCreateUserCommand = new RelayCommand(() => ReCreateUser(), (x) => !IsNew));

        private ICommand _editPasswordCommand;
        /// <summary>
        /// Disabled for a new user, whose password is typed directly instead.
        /// </summary>
        public ICommand EditPasswordCommand => _editPasswordCommand ?? (_editPasswordCommand = new RelayCommand(() => EditPassword(), (x) => !IsNew));

        #endregion //Команды

        #region Свойства

        private bool _isNew;
        public bool IsNew { get { return _isNew; } set { SetPropertyCustom(ref _isNew, value); } }

        private bool _canChangePassword;
        public bool CanChangePassword { get { return _canChangePassword; } set { SetPropertyCustom(ref _canChangePassword, value); } }

        private string _title;
        public string Title { get { return _title; } set { SetPropertyCustom(ref _title, value); } }

        private string _fullName;
        public string FullName { get { return _fullName; } set { SetPropertyCustom(ref _fullName, value); } }

        private string _department;
        public string Department { get { return _department; } set { SetPropertyCustom(ref _department, value); } }

        private string _login;
        public string Login
        {
            get
            {
                return _login;
            }
            set
            {
                SetPropertyCustom(ref _login, value);
            }
        }

        private string _password;
        public string Password { get { return _password; } set { SetPropertyCustom(ref _password, value); } }

        private bool _mode_SysTech;
        public bool Mode_SysTech { get { return _mode_SysTech; } set { SetPropertyCustom(ref _mode_SysTech, value); } }

        private bool _mode_PSO;
        public bool Mode_PSO { get { return _mode_PSO; } set { SetPropertyCustom(ref _mode_PSO, value); } }

        private bool _mode_VO;
        public bool Mode_VO { get { return _mode_VO; } set { SetPropertyCustom(ref _mode_VO, value); } }


        private bool _mode_SendMark;
        public bool Mode_SendMark { get { return _mode_SendMark; } set { SetPropertyCustom(ref _mode_SendMark, value); } }

        private bool _mode_SendThread;
        public bool Mode_SendThread { get { return _mode_SendThread; } set { SetPropertyCustom(ref _mode_SendThread, value); } }

        private bool _canEditLogin;
        public bool CanEditLogin { get { return _canEditLogin; } set { SetPropertyCustom(ref _canEditLogin, value); } }

        #endregion //Свойства


        /// <summary>
        /// Call once before the window is shown; every command and the save path depend on the id
        /// stored here.
        /// </summary>
        public void InitVM(int? userId)
        {
            _userId = userId;
            // A missing id is the only thing that selects create mode.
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
                // Blocks renaming the account that is currently logged in.
                CanEditLogin = _userId != DatabaseLogic.CurrentUserId;
                // The password field starts empty in both modes, so in edit mode SaveUser changes
                // the password only if one is entered later.
                Password = string.Empty;
                CanChangePassword = false;
            }
           
            // Returns at once for a new user, leaving the fields at their current values.
            FillByInstance();
        }

        /// <summary>
        /// Copies the stored row into the bound properties using a context with the default
        /// connection.
        /// </summary>
        private void FillByInstance()
        {
            if (!_userId.HasValue)
                return;

            using (IPOContext db = new IPOContext())
            {
                IPO_USER user = db.IPO_USERS.FirstOrDefault(x => x.Id == _userId.Value);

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

        /// <summary>
        /// Returns true once the transaction is committed; any failure before that is shown to the
        /// operator and yields false with the changes rolled back.
        /// </summary>
        public bool SaveUser()
        {
            // Editing does not require a password because an empty one means the password is left
            // unchanged.
            if (_userId.HasValue)
            {
                if (string.IsNullOrEmpty(FullName) || string.IsNullOrEmpty(Login))
                {
                    DialogFactory.ShowWarning("Заполните обязательные параметры ФИО/Логин.", "Предупреждение");
                    return false;
                }
            }
            else
            {
                if (string.IsNullOrEmpty(FullName) || string.IsNullOrEmpty(Login) || string.IsNullOrEmpty(Password))
                {
                    DialogFactory.ShowWarning("Заполните обязательные параметры ФИО/Логин/Пароль.", "Предупреждение");
                    return false;
                }
            }


            List<string> errors;

            PrepareSave(out errors);

            if (errors.Count > 0)
            {
                // PrepareSave may add an empty string to cancel without a message. For example,
                // errors = [""] gives allErrors = "", so nothing is shown but false is still
                // returned.
                string allErrors = string.Join("\r\n", errors.Where(x => !string.IsNullOrEmpty(x)));

                if (!string.IsNullOrEmpty(allErrors))
                    DialogFactory.ShowError(allErrors, "Ошибка");
                return false;
            }

            bool result = false;

            // The row is written through a separate connection whose user id is the database name
            // plus "_user", so a database named ABC connects as ABC_user with the system password.
            string connString =
            "data source=" + IniSettingsHelper.IniSettings.IPO_Server + ";" +
            "Initial Catalog=" + IniSettingsHelper.IniSettings.IPO_Base + ";" +
            "User id=" + IniSettingsHelper.IniSettings.IPO_Base + "_user;" +
            "Password=" + DatabaseLogic.SystemPassword;

            using (IPOContext db = new IPOContext(connString))
            {
                using (DbContextTransaction transaction = db.Database.BeginTransaction())
                {
                    try
                    {
                        IPO_USER user;
                        bool isCreated = false;

                        if (!_userId.HasValue)
                        {
                            user = new IPO_USER();
                            // Adding the entity lets the first SaveChanges insert it and fill
                            // user.Id.
                            db.IPO_USERS.Add(user);
                            isCreated = true;
                        }
                        else
                        {
                            user = db.IPO_USERS.FirstOrDefault(x => x.Id == _userId.Value);
                        }

                        user.FIO = FullName;
                        user.Department = Department;
                        user.Login = Login;

                        user.IsTechnolog = Mode_SysTech;
                        user.RPSO = Mode_PSO;
                        user.RVOD = Mode_VO;

                        user.PAIS = Mode_SendMark;
                        user.VAIS = Mode_SendThread;

                        // The change log and the server login below need the saved row, so this
                        // runs first; for a new user it also assigns the Id.
                        db.SaveChanges();

                        if (!isCreated)
                            TraceLogger.Instance.Write("Изменён пользователь " + FullName + "/" + Login + "; " +
                                $"Сис.Тех: {Mode_SysTech}; " +
                                $"Режим ПСО: {Mode_PSO}; " +
                                $"Режим ВО: {Mode_VO}; " +
                                $"Перед. в АИС: {Mode_SendMark}; " +
                                $"Взаим. с АИС: {Mode_SendThread}");
                        else
                            TraceLogger.Instance.Write("Создан пользователь " + FullName + "/" + Login + "; " +
                                $"Сис.Тех: {Mode_SysTech}; " +
                                $"Режим ПСО: {Mode_PSO}; " +
                                $"Режим ВО: {Mode_VO}; " +
                                $"Перед. в АИС: {Mode_SendMark}; " +
                                $"Взаим. с АИС: {Mode_SendThread}");

                        // A base named ABC and a new Id of 42 give the server login ABC_42.
                        // ReCreateUser builds the same name from _userId.
                        if (isCreated)
                        {
                            //Создание логина (user.Id будет создан после сохранения)
                            user.ServerLogin = IniSettingsHelper.IniSettings.IPO_Base + "_" + user.Id.ToString();
                            db.SaveChanges();

                            try
                            {
                                // CreateServerLogin takes the database name, the server login, the
                                // application login and the typed password.
                                db.CreateServerLogin(
                                    IniSettingsHelper.IniSettings.IPO_Base,
                                    user.ServerLogin,
                                    user.Login,
                                    Password);
                            }
                            catch(Exception ex)
                            {
                                // Rethrowing sends control to the outer catch, which rolls back
                                // the inserted row, so no user is left without a server login.
                                throw new Exception(
                                    "Пользователь не создан.\r\n" + ex.Message, ex);
                            }
                            
                        }
                        else
                        {
                            // Failures in this block are only shown and not rethrown, so the row
                            // edits are still committed even when the password change fails.
                            try
                            {
                                if (_userId.HasValue)
                                {
                                    // Another user's password is changed through the current
                                    // connection, and only when a new one was entered.
                                    if (DatabaseLogic.CurrentUserId != _userId)
                                    {
                                        if (!string.IsNullOrEmpty(Password))
                                            db.ChangeLoginPassword(
                                                IniSettingsHelper.IniSettings.IPO_Base,
                                                user.Id,
                                                Password);
                                    }
                                    else
                                    {
                                        // When editing one's own account, the login is written to
                                        // the ini file even without a password change.
                                        IniSettingsModel settings = IniSettingsReaderWriter.ReadFromIni();
                                        settings.IPO_Login = Login;
                                        if (!string.IsNullOrEmpty(Password))
                                        {
                                            // The current user's own password is changed through a
                                            // separate context built with the system login and
                                            // password.
                                            using (var adminDb = new IPOContext(DatabaseLogic.BuildConnectionString(
                                                IniSettingsHelper.IniSettings.IPO_Server,
                                                IniSettingsHelper.IniSettings.IPO_Base,
                                                IniSettingsHelper.IniSettings.IPO_SystemLogin,
                                                DatabaseLogic.SystemPassword)))
                                                adminDb.ChangeLoginPassword(IniSettingsHelper.IniSettings.IPO_Base, DatabaseLogic.CurrentUser.Id, Password);

                                            // Later connections must use the new password, so the
                                            // cached connection string is rebuilt from the current
                                            // user's server login.
                                            AppVariables.ActualConnStr =
                                                "data source=" + IniSettingsHelper.IniSettings.IPO_Server + ";" +
                                                "Initial Catalog=" + IniSettingsHelper.IniSettings.IPO_Base + ";" +
                                                "User id=" + DatabaseLogic.CurrentUser.ServerLogin + ";" +
                                                "Password=" + Password;

                                            settings.IPO_Password = Password;
                                        }

                                        // The settings are written before they are reloaded, so
                                        // IniSettingsHelper sees the new login and password.
                                        IniSettingsReaderWriter.WriteToIni(settings, true);
                                        IniSettingsHelper.ReloadSettingsFromIniFile();
                                    }
                                    
                                    

                                }
                            }
                            catch(Exception ex)
                            {
                                DialogFactory.ShowError(
                                    "Пароль пользователя не изменен.\r\n" + ex.Message, "Ошибка");
                            }
                        }

                        // The commit happens before the role grant, so a failed grant does not
                        // undo the saved user.
                        transaction.Commit();

                        //Серверная роль дается после фиксации транзакции (в транзакции sp_addsrvrolemember не выполняется), как в ReCreateUser
                        if (isCreated)
                        {
                            try
                            {
                                db.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction,
                                    "EXEC sys.sp_addsrvrolemember @loginame = @serverLogin, @rolename = N'securityadmin'",
                                    new System.Data.SqlClient.SqlParameter("@serverLogin", user.ServerLogin));
                            }
                            catch (Exception ex)
                            {
                                // The user stays created and result still becomes true; only the
                                // missing role is reported.
                                DialogFactory.ShowError("Пользователю не выдана роль securityadmin.\r\n" + ex.Message, "Ошибка");
                            }
                        }

                        result = true;


                        // Editing one's own account refreshes the in-memory current user and the
                        // main window's mode availability.
                        if (DatabaseLogic.CurrentUser != null && DatabaseLogic.CurrentUser.Id == user.Id)
                        {
                            //Обновляем права при выходе из окна.
                            DatabaseLogic.CurrentUser.FillBy(user);
                            AppMainWindow.Instance?._viewModel.UpdateModesByUserRights();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Undoes the inserted or edited row when any step before the commit
                        // throws.
                        transaction.Rollback();
                        DialogFactory.ShowError(ex.Message, "Ошибка");
                        result = false;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Fills errors with messages that block saving. Each check returns as soon as it finds a
        /// problem, so at most one entry is ever added.
        /// </summary>
        private void PrepareSave(out List<string> errors)
        {
            errors = new List<string>();

            if (IsNew)
            {
                using (IPOContext db = new IPOContext())
                {
                    string loginLower = Login.ToLower();
                    // The comparison lowercases both sides, so "Ivanov" clashes with an existing
                    // "ivanov". Rows marked IsDeleted are also counted, and the message says so.
                    IPO_USER exists = db.IPO_USERS.FirstOrDefault(x => x.Login.ToLower() == loginLower);
                    if (exists != null)
                    {
                        string msg = "Пользователь с именем " + Login + " уже существует";
                        if (exists.IsDeleted)
                            msg += " (логически удален)";
                        errors.Add(msg);
                        return;
                    }
                }
            }

            // Only one user may hold the VAIS flag, so any other holder is looked up.
            if (Mode_SendThread)
            {
                using (IPOContext db = new IPOContext())
                {
                    // A new user has no Id, so 0 is used for the exclusion.
                    int id = _userId ?? 0;
                    IPO_USER exists = db.IPO_USERS.FirstOrDefault(x => x.VAIS && x.Id != id);
                    if (exists != null)
                    {
                        if (DialogFactory.AskYesNo(
                            "Функция обеспечения взаимодействия с веб-сервисом АИС Ведомственный архив уже назначена пользователю " + exists.FIO + " (" + exists.Login + ").\r\n" +
                            "Продолжить создание пользователя без назначения ему функции обеспечения взаимодействия?",
                            "Проверка"))
                        {
                            // Answering yes clears the flag and lets saving go on. Because of the
                            // return below, the service-login check is then skipped.
                            Mode_SendThread = false;
                        }
                        else
                            errors.Add(string.Empty);
                        return;
                    }
                }
            }

            // Rejects the system login and the bare database name as logins; the comparison here
            // is case-sensitive.
            if (Login == IniSettingsModel.GetSystemLogin(IniSettingsHelper.IniSettings.IPO_Base)
                || Login == IniSettingsHelper.IniSettings.IPO_Base)
                errors.Add("Нельзя использовать служебный логин для создания пользователя.\nИзмените логин пользователя.");
        }

        /// <summary>
        /// Drops and recreates the server login and database user with a new password. Every
        /// failing step shows an error and stops before the later steps run.
        /// </summary>
        private void ReCreateUser()
        {
            if (!_userId.HasValue)
            {
                DialogFactory.ShowInfo("Сохраните текущего пользователя, и откройте окно заново (будет дополнено).", "Информация");
            }
            else if(_userId.Value == DatabaseLogic.CurrentUserId )
            {
                DialogFactory.ShowInfo("Нельзя пересоздать текущего пользователя в SQL.", "Информация");
            }
            else
            {
                //Если пользователь сейчас работает в ИПО, пересоздавать его нельзя
                bool isOnline = UserActivitySpy.IsUserOnline(_userId.Value);

                if (isOnline)
                {
                    DialogFactory.ShowInfo("Пересоздание пользователя в SQL в данный момент невозможно, т.к. пользователь сейчас работает в ИПО.", "Информация");
                    return;
                }

                ChangePasswordWindow pwdWindow = new ChangePasswordWindow(Login);
                // Cancelling the password dialog aborts before anything is dropped.
                if (pwdWindow.ShowDialog() == true)
                    Password = pwdWindow.Password;
                else
                    return;



                // This matches the name SaveUser gives a new user's server login, for example
                // ABC_42.
                string serverLogin = IniSettingsHelper.IniSettings.IPO_Base + "_" + _userId.ToString();
                
                // Each drop runs only if the object exists, so a partly missing user can still be
                // rebuilt.
                if (SqlUtils.IsServerLoginExists(serverLogin))
                {
                    try
                    {
                        DatabaseLogic.ExecuteSqlAsAdmin("DROP LOGIN [" + EscapeIdentifier(serverLogin) + "]", false);
                    }
                    catch(Exception ex)
                    {
                        DialogFactory.ShowError("Не удалось удалить логин  " + serverLogin + ":\n "+ ex.Message + ".", "Ошибка");
                        return;
                    }
                }

                // The database user is looked up by the application login, which is also its name.
                if(SqlUtils.IsDBUserExists(Login))
                {
                    try
                    {
                        DatabaseLogic.ExecuteSqlAsAdmin("DROP USER [" + EscapeIdentifier(Login) + "]", false);
                    }
                    catch (Exception ex)
                    {
                        DialogFactory.ShowError("Не удалось удалить пользователя  " + Login + ":\n " + ex.Message + ".", "Ошибка");
                        return;
                    }
                }

                try
                {
                    // Password policy and expiration checks are turned off for the new login.
                    string query = "CREATE LOGIN [" + EscapeIdentifier(serverLogin) + "] " +
                                "WITH PASSWORD = '" + EscapeLiteral(Password) + "', DEFAULT_DATABASE = [" + EscapeIdentifier(IniSettingsHelper.IniSettings.IPO_Base) + "], " +
                                "CHECK_POLICY = OFF, " +
                                "CHECK_EXPIRATION = OFF";
                    DatabaseLogic.ExecuteSqlAsAdmin(query, false);


                    query = "EXEC sys.sp_addsrvrolemember " +
                "@loginame = N'" + EscapeLiteral(serverLogin) + "', " +
                "@rolename = N'securityadmin'";

                    DatabaseLogic.ExecuteSqlAsAdmin(query, true);


                    // The database user is bound to the new login and then given CONTROL on the
                    // database.
                    query = "CREATE USER [" + EscapeIdentifier(Login) + "] FOR LOGIN [" + EscapeIdentifier(serverLogin) + "]";
                    DatabaseLogic.ExecuteSqlAsAdmin(query, false);

                    query = "GRANT CONTROL on DATABASE::[" + EscapeIdentifier(IniSettingsHelper.IniSettings.IPO_Base) + "] to [" + EscapeIdentifier(Login) + "]";
                    DatabaseLogic.ExecuteSqlAsAdmin(query, false);

                }
                catch (Exception ex)
                {
                    DialogFactory.ShowError("Не удалось создать пользователя  " + Login + ":\n " + ex.Message + ".", "Ошибка");
                    return;
                }
                DialogFactory.ShowInfo("Пересоздание пользователя в SQL завершено.", "Информация");
            }
        }

        /// <summary>
        /// Doubles closing brackets so the value stays inside [...] quoting; for example a]b
        /// becomes a]]b. Null is returned as null.
        /// </summary>
        private static string EscapeIdentifier(string value)
        {
            return value?.Replace("]", "]]");
        }

        /// <summary>
        /// Doubles single quotes for use inside '...' literals; for example O'Neil becomes O''Neil.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Only stores the chosen password in Password. The server-side change happens when
        /// SaveUser runs.
        /// </summary>
        private void EditPassword()
        {
            if(CanChangePwd())
            {
                ChangePasswordWindow pwdWindow = new ChangePasswordWindow(Login);
                if (pwdWindow.ShowDialog() == true)
                    Password = pwdWindow.Password;
            }
        } 

        /// <summary>
        /// Refuses for the current user and for another user who is online. An exception during the
        /// check is shown and then falls through to return true.
        /// </summary>
        private bool CanChangePwd()
        {
            //редактируем не текущего-- смотри, работает ли
            try
            {
                if (DatabaseLogic.CurrentUserId != _userId)
                {
                    using (IPOContext db = new IPOContext())
                    {
                        if (_userId.HasValue && UserActivitySpy.IsUserOnline(db, _userId.Value))
                        {
                            DialogFactory.ShowWarning("Пользователь " + FullName + " сейчас работает в ИПО_АИС. Изменение пароля возможно только для пользователя, неработающего в ИПО_АИС.", "Предупреждение");
                            return false;
                        }
                    }
                }
                else
                {
                    DialogFactory.ShowWarning("Нельзя менять пароль текущего пользователя.", "Предупреждение");
                    return false;
                }
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.Message, "Ошибка");
            }

            return true;
        }
    }
}
