/*
 * Connects the application to the IPO database and the Delo (SED) system, and holds the signed-in
 * user as static state. ProcessFirstConnections runs the IPO path first: it checks the INI
 * settings, confirms through the system login that the database exists, compares versions once,
 * signs the user in through ReconnectToIpo and reads the fund number. Only after that is the SED
 * connection checked. ReconnectToIpo sets CurrentUser, CurrentUserIsDbOwner and
 * AppVariables.ActualConnStr, which CurrentUserId and IsCurrentUserAuthorized read. Helpers build
 * connection strings, test connections and run SQL under the system login.
 */
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using SolteTia.Database;
using EdDelo;
using EdExtensions;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Constants;
using SolteTia.CommonUI;
using SolteTia.Enums;

namespace MELVILIA.AIS.App
{
    internal static class DatabaseLogic
    {
        #region Fields

        [Obsolete("скрыть")]
        public const string SystemPassword = "<system-password>";

        #endregion

        #region Public Properties

        /// <summary>
        /// Created or refreshed by ReconnectToIpo. It is null when no IPO user row matched, and it
        /// is cleared when ReconnectToIpo gets a blank argument.
        /// </summary>
        public static IpoUserModel CurrentUser { get; private set; }

        /// <summary>
        /// Taken from the first SEDINAIS_ITEMS row by ReadFundNumber, or null when that table is
        /// empty.
        /// </summary>
        public static string FundNumberFromAis { get; set; }

        #endregion

        #region Public Methods
        /// <summary>
        /// Every failed check throws, so a broken IPO setup stops here before the SED check is
        /// reached.
        /// </summary>
        public static void ProcessFirstConnections()
        {
            ProcessFirstConnectionToIPO();
            ProcessFirstConnectionToSED();
        }

        private static void ProcessFirstConnectionToIPO()
        {
            var isIpoServerEmpty = string.IsNullOrEmpty(IniSettingsHelper.IniSettings.IPO_Server);
            var isIpoBaseEmpty = string.IsNullOrEmpty(IniSettingsHelper.IniSettings.IPO_Base);

            // Both flags are computed before any connection is tried. An empty server name or an
            // empty database name aborts with an exception.
            if (isIpoServerEmpty | isIpoBaseEmpty)
                throw new Exception($"Заполните настройки соединения с БД ИПО.");

            var server = IniSettingsHelper.IniSettings.IPO_Server;
            var db = IniSettingsHelper.IniSettings.IPO_Base;
            var adminLogin = IniSettingsHelper.IniSettings.IPO_SystemLogin;

            // The existence and version checks use the system login '<database>_user' with
            // SystemPassword, not the user's own credentials.
            var connSrt = BuildConnectionString(server, db, adminLogin, SystemPassword);
            var baseServerName = $@"{server}\{db}";

            var isExistsDataBase = DatabaseLogic.IsDataBaseExists(connSrt, true);
            if (!isExistsDataBase)
                throw new Exception($"Не удалось проверить наличие базы данных ИПО '{baseServerName}' либо она не существует. Проверьте настройки.");

            DatabaseLogic.CheckDbVersionToAppVersion(connSrt);

            var login = IniSettingsHelper.IniSettings.IPO_Login;
            var password = IniSettingsHelper.IniSettings.IPO_Password;
            // With checkActivity true, a user who is online on any host is refused. With
            // showInformUI false, no status text is set.
            var isConnectIPOSuccess = DatabaseLogic.ReconnectToIpo(true, server, db, login, password, false);

            if (!isConnectIPOSuccess) throw new Exception($"Не удалось подключиться к базе данных ИПО '{baseServerName}' с логином '{login}'. Проверьте настройки.");

            // Reached only after a successful sign-in, since each failure above throws.
            ReadFundNumber();
        }

        private static void ReadFundNumber()
        {
            using (var context = new IPOContext())
            {
                var fund = context.SEDINAIS_ITEMS.FirstOrDefault();
                FundNumberFromAis = fund?.FundNumber;
            }
        }

        private static void ProcessFirstConnectionToSED()
        {
            // Server and password are required only for username-and-password login. When
            // SED_UseOfficeINI is set, an empty server is accepted.
            if (EosLogic.LoginType == LoginKind.ViaUsernameAndPassword)
            {
                var isEmptySEDServer = !IniSettingsHelper.IniSettings.SED_UseOfficeINI && string.IsNullOrEmpty(IniSettingsHelper.IniSettings.SED_Server);
                var isEmptySEDPassword = string.IsNullOrEmpty(IniSettingsHelper.IniSettings.SED_Password);
                if (isEmptySEDServer | isEmptySEDPassword)
                    throw new Exception($"Заполните настройки соединения с БД СЭД ДЕЛО.");
            }

            // Runs for every login kind, including those that skip the settings check above.
            SedConnector.CheckConnection();
        }

        /// <summary>
        /// Returns false when any argument is blank or the user's server login cannot connect, and
        /// throws when the user is already online. Otherwise it returns true, even when no
        /// reconnect happened because no login was resolved. Example: a username equal to the
        /// database name, with a working password, makes the caller the owner; CurrentUserId then
        /// becomes 0 and the reconnect uses the database name as login.
        /// </summary>
        public static bool ReconnectToIpo(bool checkActivity, string server, string database, string username, string password, bool showInformUI)
        {
            var strLogin = "";

            if (!string.IsNullOrWhiteSpace(server) && !string.IsNullOrWhiteSpace(database) && !string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                var sysLogin = IniSettingsModel.GetSystemLogin(database);
                var connStr = BuildConnectionString(server, database, sysLogin, SystemPassword);

                using (var context = new IPOContext(connStr))
                {
                    // Every sign-in first adds the FlagLongNames and FlagOnlyPDF columns to
                    // INNINV_PARAM if they are missing. This runs under the system login, before
                    // the user's own login is tested.
                    var isExistColumn = context.IsColumnExists<INNINV_PARAM>("FlagLongNames");
                    if (!isExistColumn)
                        context.CreateColumn<INNINV_PARAM>("FlagLongNames", "int not null default '0'");


                    var isExistColumnFlagOnlyPDF = context.IsColumnExists<INNINV_PARAM>("FlagOnlyPDF");
                    if (!isExistColumnFlagOnlyPDF)
                        context.CreateColumn<INNINV_PARAM>("FlagOnlyPDF", "BIT not null default '0'");


                    // Only non-deleted rows match. The owner may have no row, so currentUser can
                    // be null.
                    var currentUser = context.IPO_USERS.FirstOrDefault(x => x.Login == username && x.IsDeleted == false);
                    // With checkActivity, any online record blocks the login. Without it, only a
                    // session on another host does, so the same host may reconnect.
                    if (checkActivity)
                    {
                        if (currentUser != null && UserActivitySpy.IsUserOnline(context, currentUser.Id))
                            throw new Exception($"Пользователь '{currentUser.Login}' уже работает в системе. Повторите попытку через 15 секунд.");
                    }
                    else
                    {
                        if (currentUser != null && UserActivitySpy.IsUserOnlineOnAnotherHost(context, currentUser.Id))
                            throw new Exception($"Пользователь '{currentUser.Login}' уже работает в системе. Повторите попытку через 15 секунд.");

                    }

                    // When this test fails, the method returns false and leaves CurrentUser and
                    // the owner flag as they were.
                    var isHasServerLogin = IsUserHasServerLogin(server, database, username, password);
                    if (isHasServerLogin)
                    {
                        if (DatabaseLogic.CurrentUser == null)
                        {
                            if (currentUser != null) DatabaseLogic.CurrentUser = new IpoUserModel(currentUser);
                        }
                        else DatabaseLogic.CurrentUser.FillBy(currentUser);
                    }
                    else return false;

                    // Owner status needs a case-insensitive match of username and database name,
                    // and a connection that opens with those credentials. A failed attempt shows
                    // an error dialog through IsCorrectConnection.
                    CurrentUserIsDbOwner = username.EqualsIgnoreCase(database) && IsCorrectConnection(BuildConnectionString(server, database, username, password), out var errors);

                    if (CurrentUser != null)
                    {
                        // strLogin becomes the SQL Server login used to reconnect: the user's
                        // ServerLogin, or the database name for the owner, which replaces it.
                        strLogin = CurrentUser.ServerLogin;
                        CurrentUser.Password = password;
                    }

                    if (CurrentUserIsDbOwner) strLogin = database;
                }
            }
            else 
            {
                // A blank argument clears the signed-in state.
                CurrentUser = null;
                CurrentUserIsDbOwner = false;
                return false;
            }

            //reconnecting
            if (strLogin != "")
            {
                // From here on, the application's connection string uses the user's own login and
                // password.
                AppVariables.ActualConnStr = BuildConnectionString(server, database, strLogin, password);

                using (var db = new IPOContext())
                {
                    db.Database.Connection.Open();
                    if (!CurrentUserIsDbOwner)
                    {
                        // For a non-owner, the user row is re-read through the user's own
                        // connection, and all of that user's CheckIns rows are deleted through
                        // RemoveUserActions. The owner skips both steps.
                        var currentUser = db.IPO_USERS.FirstOrDefault(x => x.Login == username && x.IsDeleted == false);
                        if (CurrentUser == null)
                            CurrentUser = new IpoUserModel(currentUser);
                        else
                            CurrentUser.FillBy(currentUser);

                        RemoveUserActions(CurrentUserId);
                    }

                    if (showInformUI)
                        AppMainWindow.Instance?.SetStatusText("Активация пользователя ИПО прошла успешно.");

                    AppMainWindow.Instance?._viewModel.UpdateModesByUserRights();

                    // Only the first licence row is read. A notice appears when 0 to 15 days
                    // remain; for example, an end date 10 days after today shows 10. Past end
                    // dates show nothing.
                    var licenceItem = db.LICENCE_ITEMS.FirstOrDefault();
                    if (licenceItem != null)
                    {
                        var timespan = licenceItem.EndDate - DateTime.Today;
                        if (timespan.TotalDays >= 0 && timespan.TotalDays <= 15)
                        {
                            DialogFactory.ShowInfo($"До истечения срока действия лицензии осталось дней: {timespan.TotalDays}", "Информация");
                        }
                    }
                }

                // These are updated only when a reconnect happened.
                AppVariables.IsUserCorrect = IsCurrentUserAuthorized;
                AppVariables.CurrentUserId = CurrentUserId;
            }

            return true;
        }

        /// <summary>
        /// Runs only while NeedCheckDbCompatibleVersion is true. It compares
        /// AppVariables.SysVersion with MajorVer.MinorVer from the first AIS_OWNERS row. When they
        /// differ, DatVersion records the database version and AppVersionIs keeps the comparison
        /// result.
        /// </summary>
        private static void CheckDbVersionToAppVersion(string conStr)
        {
            if (!NeedCheckDbCompatibleVersion)
                return;

            using (var context = new IPOContext(conStr))
            {
                var owner = context.AIS_OWNERS.FirstOrDefault();
                var versionDb = new VersionModel($"{owner.MajorVer}.{owner.MinorVer}");

                var versionApp = new VersionModel(AppVariables.SysVersion);

                AppVersionIs = VersionComparer.TargetVersionIs(versionApp, versionDb);
                if (AppVersionIs != VersionCompareResult.Равна)
                    AppVariables.DatVersion = $"{owner.MajorVer}.{owner.MinorVer}";
                // On equal versions the row is rewritten with the application version and the
                // result stays Равна.
                if (AppVersionIs == VersionCompareResult.Равна)
                {
                    var newVersion = new VersionModel(AppVariables.SysVersion);
                    owner.MajorVer = newVersion.Maj;
                    owner.MinorVer = newVersion.Min;
                    context.SaveChanges();

                    AppVersionIs = VersionCompareResult.Равна;
                }

                // The flag is cleared only after the body completes, so an exception leaves it
                // true and the next call checks again.
                NeedCheckDbCompatibleVersion = false;
            }
        }

        /// <summary>
        /// очищение записей пользователя о подключении к бд
        /// </summary>
        public static void RemoveUserActions(int userId)
        {
            // All of the user's rows are loaded, removed and saved with one SaveChanges. When
            // there are no rows, nothing is deleted.
            using (var context = new IPOContext())
            {
                var userActions = context.CheckIns.Where(x => x.UserId == userId).ToList();
                foreach (var checkIn in userActions)
                    context.CheckIns.Remove(checkIn);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Resolves the SQL Server login for username and tries to open a connection with it and
        /// the given password. The owner logs in with the database name. For any other user,
        /// ServerLogin is read through the system login, and an unknown or deleted user returns
        /// false at once. The final open must succeed, and for a non-owner the user row must be
        /// visible through that connection; any exception there returns false.
        /// </summary>
        public static bool IsUserHasServerLogin(string server, string database, string username, string password)
        {
            var strLogin = String.Empty;
            var strConnection = String.Empty;

            if (database.EqualsIgnoreCase(username))
            {
                strLogin = database;
                strConnection = BuildConnectionString(server, database, strLogin, password);
            }
            else
            {
                var sysLogin = IniSettingsModel.GetSystemLogin(database);
                strConnection = BuildConnectionString(server, database, sysLogin, SystemPassword);
                using (var db = new IPOContext(strConnection))
                {
                    var user = db.IPO_USERS.FirstOrDefault(x => x.Login == username && x.IsDeleted == false);
                    if (user == null) return false;

                    strLogin = user.ServerLogin;
                    strConnection = BuildConnectionString(server, database, strLogin, password);
                }
            }

            using (var db = new IPOContext(strConnection))
            {
                try
                {
                    db.Database.Connection.Open();
                    var user = db.IPO_USERS.FirstOrDefault(x => x.Login == username && x.IsDeleted == false);
                    if (user == null && !database.EqualsIgnoreCase(username)) return false;

                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        [Obsolete]
        public static bool CheckLoginConnected(string login)
        {
            var isConnected = false;

            var connStr = GetCurrentConnectionAsAdmin();

            using (var context = new DbContext(connStr))
            {
                var sql = "select count(session_id) from sys.dm_exec_sessions where is_user_process = 1 and status <> 'Dormant' and original_login_name = @login";
                var num = context.Database.SqlQuery<int>(sql, new SqlParameter("@login", login ?? string.Empty)).FirstOrDefault();
                isConnected = num > 0;
            }
            return isConnected;
        }

        /// <summary>
        /// Returns the ServerLogin of the first row with that Login, with no IsDeleted filter, or
        /// null when no row matches.
        /// </summary>
        public static string GetServerLogin(string user)
        {
            string serverLogin = null;

            var connStr = GetCurrentConnectionAsAdmin();

            using (var context = new IPOContext(connStr))
            {
                serverLogin = context.IPO_USERS.FirstOrDefault(x => x.Login == user)?.ServerLogin;
            }

            return serverLogin;
        }

        [Obsolete]
        public static bool IsUserConnected(string user)
        {
            // Maps an application user to a server login, then checks whether that login has live
            // sessions.
            var login = DatabaseLogic.GetServerLogin(user);
            return DatabaseLogic.CheckLoginConnected(login);
        }

        [Obsolete]
        public static async Task<bool> IsLoginConnected(string login)
        {
            return await Task.Run(() => DatabaseLogic.CheckLoginConnected(login));
        }

        [Obsolete]
        public static async Task<bool> IsUserConnectedAsync(string user)
        {
            var login = await Task.Run(() => DatabaseLogic.GetServerLogin(user));
            return await DatabaseLogic.IsLoginConnected(login);
        }

        /// <summary>
        /// Passes no database, so InitialCatalog stays unset and only the server login and password
        /// are tested.
        /// </summary>
        public static bool IsUserExists(string server, string login, string password)
        {
            return IsCorrectConnection(BuildConnectionString(server, null, login, password), out var errorMessage);
        }

        /// <summary>
        /// Opens and closes a connection to prove the string works. Only SqlException is caught;
        /// its message is shown in an error dialog and returned in errosMessage. Other exceptions
        /// propagate.
        /// </summary>
        public static bool IsCorrectConnection(string connectionString, out string errosMessage)
        {
            errosMessage = null;
            try
            {
                using (var db = new IPOContext(connectionString))
                {
                    db.Database.Connection.Open();
                    db.Database.Connection.Close();
                    return true;
                }
            }
            catch (SqlException e)
            {
                DialogFactory.ShowError(e.Message);
                errosMessage = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Asks EF whether the database exists. A SqlException gives false and, when showMessage is
        /// set, an error dialog.
        /// </summary>
        public static bool IsDataBaseExists(string connectionString, bool showMessage)
        {
            bool exits = false;
            try
            {
                using (var context = new IPOContext(connectionString))
                {
                    exits = context.Database.Exists();
                }
            }
            catch (SqlException e)
            {
                if (showMessage) DialogFactory.ShowError(e.Message);
                exits = false;
            }
            return exits;
        }

        /// <summary>
        /// True for the owner even when CurrentUser is null.
        /// </summary>
        public static bool IsCurrentUserAuthorized => CurrentUserIsDbOwner || CurrentUser != null;

        #endregion

        #region Utilities

        /// <summary>
        /// A null server, login or password becomes an empty string. A null database leaves
        /// InitialCatalog unset, while an empty string sets it to empty.
        /// </summary>
        internal static string BuildConnectionString(string server, string database, string userId, string password)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server ?? string.Empty,
                UserID = userId ?? string.Empty,
                Password = password ?? string.Empty
            };
            if (database != null)
                builder.InitialCatalog = database;
            return builder.ConnectionString;
        }

        /// <summary>
        /// for updaters
        /// </summary>
        public static void ExecuteSqlAsAdmin(string sql, bool doNotEnsureTransaction = false)
        {
            // Runs the SQL under the system login of the configured database.
            var connStr = GetCurrentConnectionAsAdmin();
            ExecuteSql(connStr, sql, doNotEnsureTransaction);
        }

        /// <summary>
        /// run sql command as external user
        /// </summary>
        public static void ExecuteSql(string connString, string sql, bool doNotEnsureTransaction = false)
        {
            using (var context = new DbContext(connString))
            {
                // EF runs ExecuteSqlCommand inside a transaction unless DoNotEnsureTransaction is
                // passed. Statements that SQL Server refuses inside a transaction need that flag.
                if (doNotEnsureTransaction)
                    context.Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction, sql);
                else
                    context.Database.ExecuteSqlCommand(sql);
            }
        }

        #endregion


        public static string GetCurrentConnectionAsAdmin()
        {
            // Because of IPO_Base ?? empty, InitialCatalog is always set here, even when the
            // setting is missing.
            return BuildConnectionString(IniSettingsHelper.IniSettings.IPO_Server, IniSettingsHelper.IniSettings.IPO_Base ?? string.Empty, IniSettingsHelper.IniSettings.IPO_SystemLogin, SystemPassword);
        }

        /// <summary>
        /// Gives 0 for the owner, the user's Id when a user is signed in, and -1 when nobody is.
        /// </summary>
        public static int CurrentUserId => CurrentUserIsDbOwner ? 0 : CurrentUser?.Id ?? -1;

        public static bool CurrentUserIsDbOwner { get; private set; } = false;

        /// <summary>
        /// Setting this to true makes the next CheckDbVersionToAppVersion call compare versions
        /// again.
        /// </summary>
        public static bool NeedCheckDbCompatibleVersion { get; set; } = true;

        /// <summary>
        /// Starts as Равна until the version check runs.
        /// </summary>
        public static VersionCompareResult AppVersionIs { get; set; } = VersionCompareResult.Равна;
    }
}
