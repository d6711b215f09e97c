/*
 * A settings tab view model that edits the application's ini settings for the IPO database and the
 * SED connection, along with the user's focus department and year. It holds an IniSettingsModel
 * that its wrapper properties read and write. ReloadAsync refills it from file and from the
 * database. SaveApplicationSettingsAsync checks both connections before writing the file, then
 * pushes the department choice to the user record and to every department instance.
 * RollbackSettingsAsync rereads the file. CanLeaveTab blocks leaving the tab while bound values
 * differ from the loaded global settings or from the stored user focus.
 */
using System.Linq;
using EdExtensions;

namespace SolteTia
{
    /// <summary>
    /// The department, department name, department ISN and year used below are not declared here,
    /// so they come from the DepartmentContainerVM base. ITabLogic supplies CanLeaveTab and IUpdate
    /// supplies UpdateAsync.
    /// </summary>
    internal sealed class Tab010_ApplicationSettingsUC_ViewModel : DepartmentContainerVM, ITabLogic, IUpdate
    {
        #region Свойства

        #region Внутренние переменные
        /// <summary>
        /// Starts at the enum default, Visible, until ReloadAsync or a save sets it from whether
        /// the ini file exists.
        /// </summary>
        private System.Windows.Visibility _btCreateDBVisible;
        private bool _UseGraf;                // флаг необходимости скрыть некоторые параметры
        private System.Windows.Visibility _VisByEapi;// видимость некоторых параметров
        private int _mainTabSelectedIndex = 0;
        /// <summary>
        /// Cleared while long operations run (initial load, SED activation) so bound controls are
        /// disabled until they finish.
        /// </summary>
        private bool _IsEnabled = true;
        private bool _ipoCanChangePassword = false;
        private bool _isDepSelectEnabled = true;
        #endregion

        /// <summary>
        /// Backing store for nearly every bound setting. ReloadAsync and RollbackSettingsAsync
        /// replace the whole instance from file, so setters that dereference it without a null
        /// check need one of those to have run first.
        /// </summary>
        public IniSettingsModel IniModel { get; set; }

        /// <summary>
        /// Raised by ReloadAsync right after IniModel is replaced, before the department and the
        /// other bound state are refreshed.
        /// </summary>
        public event System.EventHandler OnReloaded;
        /// <summary>
        /// Raised at the end of RollbackSettingsAsync, after the reread settings have been applied
        /// and the IPO user reactivated.
        /// </summary>
        public event System.EventHandler OnRolledBack;

        #region Команды

        public System.Windows.Input.ICommand ActivateIpoUserCommand { get; }

        public System.Windows.Input.ICommand ActivateSedUserCommand { get; }

        public System.Windows.Input.ICommand SaveApplicationSettingsCommand { get; }

        public System.Windows.Input.ICommand RollbackSettingsCommand { get; }

        #endregion

        #region MRU

        /// <summary>
        /// Recent IPO server names, refilled by LoadIpoServersMru and extended after a successful
        /// IPO activation.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> IpoServersMru { get; set; }

        #endregion

        #endregion







        public Tab010_ApplicationSettingsUC_ViewModel() : base(nameof(Tab010_ApplicationSettingsUC_ViewModel))
        {
            // When the program is not running, the commands and the MRU collection stay null.
            if (!Prog.IsRun) return;

            // The activation commands are enabled only when their Can* properties report complete
            // parameters. Save and rollback have no condition.
            ActivateIpoUserCommand = new EdWpfPack.EdRelayCommand(async x => await ActivateIpoUserAsync(), x => CanActivateIpoUser);
            ActivateSedUserCommand = new EdWpfPack.EdRelayCommand(async x => await ActivateSedUserAsync(), x => CanActivateSEDUser);
            SaveApplicationSettingsCommand = new EdWpfPack.EdRelayCommand(async x => await SaveApplicationSettingsAsync());
            RollbackSettingsCommand = new EdWpfPack.EdRelayCommand(async x => await RollbackSettingsAsync());

            IpoServersMru = new System.Collections.ObjectModel.ObservableCollection<string>();
        }









        #region Команды и условия выполнения

        #region SedAuthTypeStr
        /// <summary>
        /// Plain auto-properties with no change notification. ReloadAsync raises PropertyChanged
        /// for them explicitly after assigning them.
        /// </summary>
        public string SedAuthTypeStr { get; set; }

        public bool IsSedClassicAuthEnabled { get; set; }
        #endregion

        /// <summary>
        /// True only when IPO server, base, login and password are all non-empty, reading through
        /// the IniModel wrappers.
        /// </summary>
        private bool CanActivateIpoUser
        {
            get
            {
                return !string.IsNullOrEmpty(IPO_Server) &&
                       !string.IsNullOrEmpty(IPO_Base) &&
                       !string.IsNullOrEmpty(IPO_Login) &&
                       !string.IsNullOrEmpty(IPO_Password);
            }
        }

        /// <summary>
        /// Requires different fields depending on the SED API kind and on the login type in the
        /// office ini file.
        /// </summary>
        private bool CanActivateSEDUser
        {
            get
            {
                var can = false;
                // The Micro API needs only a server name, and the office ini file is not parsed in
                // that case.
                if (EosDelo.DeloProviderHolder.ApiKind == EdDelo.DeloApiKind.Micro)
                    can = !string.IsNullOrEmpty(SED_Server);

                else
                {
                    // Each evaluation reparses the office ini and overwrites the shared
                    // EapiStatic.OfficeIni, so other code reading it sees the latest parse.
                    EdDelo.EapiStatic.OfficeIni = EdDelo.OfficeIniParser.Parse(null);


                    // When the office ini supplies the connection, standard login needs only login
                    // and password, and OS authentication needs nothing. Any other login type
                    // leaves the result false.
                    if (SED_UseOfficeINI)
                    {
                        if (EdDelo.EapiStatic.OfficeIni.LoginType == EdDelo.LoginKind.Standart)
                            can = !string.IsNullOrEmpty(SED_Login) && !string.IsNullOrEmpty(SED_Password);

                        if (EdDelo.EapiStatic.OfficeIni.LoginType == EdDelo.LoginKind.UseOsAuth)
                        {
                            can = true;
                        }
                    }
                    else
                    {
                        // Without the office ini, server and owner are always required. Standard
                        // login also needs login and password.
                        if (EdDelo.EapiStatic.OfficeIni.LoginType == EdDelo.LoginKind.Standart)
                            can = !string.IsNullOrEmpty(SED_Server) && !string.IsNullOrEmpty(SED_Owner) && !string.IsNullOrEmpty(SED_Login) && !string.IsNullOrEmpty(SED_Password);

                        if (EdDelo.EapiStatic.OfficeIni.LoginType == EdDelo.LoginKind.UseOsAuth)
                            can = !string.IsNullOrEmpty(SED_Server) && !string.IsNullOrEmpty(SED_Owner);
                    }


                }

                return can;
            }
        }

        #endregion











        #region Public methods

        /// <summary>
        /// Disables the tab for the duration of the first reload and re-enables it afterwards. A
        /// reload exception skips the re-enable.
        /// </summary>
        public async System.Threading.Tasks.Task InitVMAsync()
        {
            IsEnabled = false;
            await ReloadAsync();
            IsEnabled = true;
        }

        #endregion

        #region Свойства

        #region MainTab

        /// <summary>
        /// Every assignment clears the status text before switching tabs. The save failure paths
        /// therefore set the index first and write their status message after it, so the message
        /// survives.
        /// </summary>
        public int MainTabSelectedIndex
        {
            get => _mainTabSelectedIndex;
            set
            {
                AppMainWindow.Instance?.SetStatusText("");// убираю сообщение в логере
                SetPropertyCustom(ref _mainTabSelectedIndex, value);
            }
        }

        #endregion

        #endregion

        #region Вспомогательные методы

        /// <summary>
        /// Refreshes everything the tab shows. It loads the MRU list, rereads the ini file, sets
        /// the SED auth hint, loads the focus department from the database, and sets the password
        /// and create-DB flags and the registration info. It ends with a refresh of all bindings.
        /// </summary>
        private async System.Threading.Tasks.Task ReloadAsync()
        {
            LoadIpoServersMru();

            IniModel = IniSettingsReaderWriter.ReadFromFile();
            OnReloaded?.Invoke(this, null);


            // Only OS authentication disables the classic login fields and shows an explanatory
            // hint. Undefined, standard and no-password all keep them enabled with an empty hint.
            // Any other value leaves both properties unchanged.
            switch (EosDelo.DeloProviderHolder.CurrentProvider.AuthKind)
            {
                case EdDelo.AuthKindEnum.Undefined: SedAuthTypeStr = ""; IsSedClassicAuthEnabled = true; OnPropertyChanged(nameof(SedAuthTypeStr)); OnPropertyChanged(nameof(IsSedClassicAuthEnabled)); break;
                case EdDelo.AuthKindEnum.Standart: SedAuthTypeStr = ""; IsSedClassicAuthEnabled = true; OnPropertyChanged(nameof(SedAuthTypeStr)); OnPropertyChanged(nameof(IsSedClassicAuthEnabled)); break;
                case EdDelo.AuthKindEnum.UseOsAuth: SedAuthTypeStr = "Office.ini использует аутентификацию ОС"; IsSedClassicAuthEnabled = false; OnPropertyChanged(nameof(SedAuthTypeStr)); OnPropertyChanged(nameof(IsSedClassicAuthEnabled)); break;
                case EdDelo.AuthKindEnum.NotPassword: SedAuthTypeStr = ""; IsSedClassicAuthEnabled = true; OnPropertyChanged(nameof(SedAuthTypeStr)); OnPropertyChanged(nameof(IsSedClassicAuthEnabled)); break;
            }


            try
            {
                // The department is loaded only when there is an IPO connection string and the SED
                // connection is up, because the department is fetched through the SED queries.
                if (!string.IsNullOrEmpty(Constants.AppVariables.ActualConnStr) && EosDelo.EosDeloConnectionManager.IsConnected)
                {
                    using (var db = new Database.IPOContextA())
                    {
                        var usr = db.IPO_USERS.FirstOrDefault(x => x.Id == DatabaseLogic.CurrentUserId);
                        if (usr != null)
                        {
                            var dep = await EosDelo.SqlQueriesCustom.GetDepartmentByIsnAsync(usr.FocusDepISN, false);
                            Department = dep;

                            // A missing stored year falls back to the year before the current one,
                            // so in year N it shows N-1.
                            SelectedDepYear = usr.FocusDepYear == null ? System.DateTime.Now.Year - 1 : usr.FocusDepYear.Value;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                CommonUI.DialogFactory.ShowError("Возникла ошибка при обновлении департамента на вкладке настроек: " + ex.GetRootMessage(), "Ошибка");
            }

            IPOCanChangePassword = DatabaseLogic.IsCurrentUserAuthorized;

            // The create-database button is hidden once an ini file exists and shown while there
            // is none.
            if (IniSettingsHelper.IniFileExists())
                BtCreateDBVisible = System.Windows.Visibility.Collapsed;
            else
                BtCreateDBVisible = System.Windows.Visibility.Visible;

            GetOrgRegInfo();

            UseGraf = IniModel.SedDbApi == EdDelo.DbApi.Graf;
            // An empty property name makes WPF re-read every binding, which covers the wrappers
            // whose setters raise no notification.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Replaces the collection's contents in place rather than creating a new collection, so
        /// controls bound to IpoServersMru keep the same instance.
        /// </summary>
        public void LoadIpoServersMru()
        {
            IpoServersMru.Clear();
            var items = MruHelper.ReadItems(Enums.MruKind.IpoServer);
            foreach (var item in items)
                IpoServersMru.Add(item);
        }

        /// <summary>
        /// Reads only the first SEDINAIS_ITEMS row. When there is no row, no connection string, or
        /// an exception, which is swallowed, the registration properties keep their previous
        /// values.
        /// </summary>
        private void GetOrgRegInfo()
        {
            try
            {
                if (!string.IsNullOrEmpty(Constants.AppVariables.ActualConnStr))
                {
                    using (var db = new Database.IPOContextA())
                    {
                        var regRow = db.SEDINAIS_ITEMS.FirstOrDefault();
                        if (regRow != null)
                        {
                            SedIdFromIpo = regRow.SedIdFromIpo;
                            SedIdFromAis = regRow.SedIdFromAis;
                            FundNumber = regRow.FundNumber;
                            RegResponseTs = regRow.RegResponseTs;
                        }
                    }
                }
            }
            catch { }
        }

        #endregion

































        #region Команды и условия выполнения

        /// <summary>
        /// Returns true only after the file is written and the UI is updated. Each failed check
        /// returns false, switches to the tab holding the bad setting (0 for IPO, 1 for SED) and
        /// usually writes a status message.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SaveApplicationSettingsAsync()
        {
            // The file is written only after every check below has passed, so a rejected save
            // leaves it as it was.
            AppMainWindow.Instance?.ClearStatusText();

            if (string.IsNullOrEmpty(IniModel.IPO_Server) ||
                string.IsNullOrEmpty(IniModel.IPO_Base) ||
                string.IsNullOrEmpty(IniModel.IPO_Login) ||
                string.IsNullOrEmpty(IniModel.IPO_Password))
            {
                CommonUI.DialogFactory.ShowWarning("Введите значения всех параметров для соединения с базой данных ИПО!");
                MainTabSelectedIndex = 0;
                AppMainWindow.Instance?.SetStatusText("Настройки не сохранены. Введены не все обязательные параметры соединения с БД ИПО.");
                return false;
            }

            // The existence check connects with the system login from the ini model, not with the
            // user's credentials.
            var tempStr = $"data source={IniModel.IPO_Server};" + $"Initial Catalog={IniModel.IPO_Base};" + $"User id={IniModel.IPO_SystemLogin};" + "Password=<db-system-password>";
            if (!DatabaseLogic.IsDataBaseExists(tempStr, false))
            {
                CommonUI.DialogFactory.ShowWarning("Вкладка \"ИПО\": Базы данных с таким именем на указанном сервере не существует.");
                MainTabSelectedIndex = 0;
                AppMainWindow.Instance?.SetStatusText("Настройки не сохранены. Некорректное имя сервера или БД ИПО.");
                return false;
            }

            if (!DatabaseLogic.IsUserHasServerLogin(IniModel.IPO_Server, IniModel.IPO_Base, IniModel.IPO_Login, IniModel.IPO_Password))
            {
                // When base and login are equal the login is treated as the database owner, so the
                // warning names the owner's credentials instead of a missing user.
                if (IniModel.IPO_Base == IniModel.IPO_Login)
                    CommonUI.DialogFactory.ShowWarning("Вкладка \"ИПО\": Неверный логин или пароль владельца БД. Сохранение настроек невозможно.");
                else
                    CommonUI.DialogFactory.ShowWarning("Вкладка \"ИПО\": Пользователь с таким логином и паролем в указанной базе данных ИПО не существует. Сохранение настроек невозможно.");

                MainTabSelectedIndex = 0;
                AppMainWindow.Instance?.SetStatusText("Настройки не сохранены. Некорректное имя пользователя или пароль.");
                return false;
            }

            // This failure path sets no status text and shows no dialog here.
            if (!EosDelo.EosDeloConnectionManager.NotEmptyParams(IniModel.SED_Server, IniModel.SED_Owner, IniModel.SED_Login, IniModel.SED_Password, IniModel.SED_UseOfficeINI))
            {
                MainTabSelectedIndex = 1;
                return false;
            }

            // SED - check connection
            try
            {
                if (!await SedConnector.CheckConnection(IniModel.SED_Server, IniModel.SED_Owner, IniModel.SED_Login, IniModel.SED_Password, IniModel.SED_UseOfficeINI))
                {
                    MainTabSelectedIndex = 1;
                    AppMainWindow.Instance?.SetStatusText("Настройки не сохранены. Неверные настройки соединения с базой данных СЭД.");
                    return false;
                }
            }
            catch (EosDelo.SedClientDbMismatchVersion mex)
            {
                CommonUI.DialogFactory.ShowWarning(mex.GetRootMessage());
            }
            catch (System.Exception ex)
            {
                CommonUI.DialogFactory.ShowError(ex.GetRootMessage(), "Ошибка");
                MainTabSelectedIndex = 1;
                AppMainWindow.Instance?.SetStatusText("Настройки не сохранены. Неверные настройки соединения с базой данных СЭД.");
                return false;
            }


            // Once the file is written, the global settings are reloaded from it. CanLeaveTab
            // compares against those, so the tab counts as unchanged afterwards.
            IniSettingsReaderWriter.SaveToFile(IniModel, true);

            IniSettingsHelper.ReloadSettingsFromFile();

            // Silent activation hides the success UI but still reports errors. Activation calls
            // back into this method when no ini file exists, and by this point the file has just
            // been written.
            await ActivateIpoUserSilentAsync();

            if (!string.IsNullOrEmpty(Constants.AppVariables.ActualConnStr))
            {
                using (var db = new Database.IPOContextA())
                {
                    var usr = db.IPO_USERS.FirstOrDefault(x => x.Id == DatabaseLogic.CurrentUserId);
                    if (usr != null)
                    {
                        // No selected department is stored as ISN 0.
                        usr.FocusDepISN = Department != null ? Department.ISN_NODE : 0;
                        usr.FocusDepName = DepName;
                        usr.FocusDepYear = SelectedDepYear;
                        db.SaveChanges();
                    }
                }
            }

            // Подключено временно ради того, чтобы в случае отстуствия доступа к базе ИПО обновить переменные
            // владельца. На постоянной основе это работать не будет, т.к. переключить пользователя из под владельца
            // можно только после переподключения к серверу, когда будет обновлён список пользователей.
            // (но так проще и пусть работает так)
            if (!DatabaseLogic.CurrentUserIsDbOwner && DatabaseLogic.CurrentUser != null)
            {
                DatabaseLogic.CurrentUser.FocusDepName = DepName;
                DatabaseLogic.CurrentUser.FocusDepISN = Department != null ? Department.ISN_NODE : 0;
                DatabaseLogic.CurrentUser.FocusDepYear = SelectedDepYear;
            }



            // Every registered department view model gets the same department and year, then a
            // full binding refresh.
            foreach (var item in DepartmentLogic.DepartamentInstances)
            {
                item.Value.Department = Department;
                item.Value.SelectedDepYear = SelectedDepYear;
                item.Value.OnPropertyChanged(string.Empty);
            }

            AppMainWindow.Instance?.SetLeftPanelMinimized(IniModel.MinimizeMainMenu);

            IPOCanChangePassword = true;

            BtCreateDBVisible = System.Windows.Visibility.Collapsed;

            // Recomputes the available modes for the possibly changed user and then switches to
            // the Tab1100 mode.
            AppMainWindow.Instance._viewModel.UpdateModesByUserRights();
            AppMainWindow.Instance._viewModel.SelectMode(Enums.TargetModeKind.Tab1100);


            AppMainWindow.Instance?.SetStatusText("Настройки сохранены.");

            return true;
        }

        /// <summary>
        /// The three wrappers differ only in feedback. The normal one shows success and errors, the
        /// silent one shows errors only, and the fully silent one shows neither, apart from the
        /// failed-connection info dialog, which is always shown.
        /// </summary>
        private async System.Threading.Tasks.Task ActivateIpoUserAsync()
            => await ActivateIpoUserInternalAsync(true, true);
        private async System.Threading.Tasks.Task ActivateIpoUserSilentAsync()
            => await ActivateIpoUserInternalAsync(false, true);
        private async System.Threading.Tasks.Task ActivateIpoUserFullSilentAsync()
            => await ActivateIpoUserInternalAsync(false, false);
        private async System.Threading.Tasks.Task ActivateIpoUserInternalAsync(bool showSuccessUI, bool showError)
        {
            try
            {
                // Without an ini file the full save runs first, with all its checks and dialogs,
                // before reconnecting.
                if (!IniSettingsHelper.IniFileExists()) await SaveApplicationSettingsAsync();

                var connected = DatabaseLogic.ReconnectToIpo(false, IniModel.IPO_Server, IniModel.IPO_Base, IniModel.IPO_Login, IniModel.IPO_Password, showSuccessUI);


                // A failed reconnect shows an info dialog whatever showError is, logs the login
                // and stops here, so the MRU list and the packet sender stay as they were.
                if (!connected)
                {
                    CommonUI.DialogFactory.ShowInfo("Не удалось активировать пользователя ИПО.");
                    Loggers.TraceLogger.Instance.Write("Не активирован пользователь '" + IniModel.IPO_Login + "'");
                    return;
                }

                // The packet auto sender is stopped when the base name equals the login, compared
                // case-insensitively, and started below in the opposite case. For base "X" and
                // login "x" it stops, and for login "y" it starts.
                if (PacketAutoSender.IsWorking && IniModel.IPO_Base.EqualsIgnoreCase(IniModel.IPO_Login))
                    PacketAutoSender.Stop();
                OnPropertyChanged(string.Empty);


                if (connected) MruHelper.AddItem(Enums.MruKind.IpoServer, IpoServersMru, IniModel.IPO_Server);

                Loggers.TraceLogger.Instance.Write("Активирован пользователь '" + IniModel.IPO_Login + "'");


                if (!PacketAutoSender.IsWorking && !IniModel.IPO_Base.EqualsIgnoreCase(IniModel.IPO_Login))
                    PacketAutoSender.Start();
            }
            catch (System.Exception ex)
            {
                if (showError)
                    CommonUI.DialogFactory.ShowError("Не удалось активировать пользователя ИПО: " + ex.GetRootMessage(), "Ошибка");
            }
        }

        /// <summary>
        /// Disables the tab, waits five seconds, then connects with a snapshot of the current SED
        /// fields. Connection errors become a warning, and the tab is always re-enabled afterwards.
        /// </summary>
        private async System.Threading.Tasks.Task ActivateSedUserAsync()
        {
            IsEnabled = false;
            await System.Threading.Tasks.Task.Delay(5000);

            var server = SED_Server;
            var owner = SED_Owner;
            var login = SED_Login;
            var password = SED_Password;
            var useOfficeIni = SED_UseOfficeINI;

            // When the parameters are incomplete no connection is attempted and the method only
            // re-enables the tab.
            if (EosDelo.EosDeloConnectionManager.NotEmptyParams(server, owner, login, password, useOfficeIni))
                try
                {
                    EosDelo.DeloProviderHolder.CurrentProvider.AllowShowSuccessConnectionMessage();
                    await SedConnector.Connect(server, owner, login, password, useOfficeIni);
                }
                catch (System.Exception ex) { CommonUI.DialogFactory.ShowWarning(ex.GetRootMessage()); }

            IsEnabled = true;
        }

        /// <summary>
        /// Discards edits by reloading the global settings and the ini model from file. It then
        /// restores the department, reactivates the IPO user without any dialogs and refreshes the
        /// main window modes.
        /// </summary>
        private async System.Threading.Tasks.Task RollbackSettingsAsync()
        {
            AppMainWindow.Instance?.ClearStatusText();
            IniSettingsHelper.ReloadSettingsFromFile();
            IniModel = IniSettingsReaderWriter.ReadFromFile();
            // The department is restored from the in-memory current user only for non-owners with
            // an SED connection. A missing year becomes 2000 here, unlike the previous-year
            // default in ReloadAsync.
            if (!DatabaseLogic.CurrentUserIsDbOwner && DatabaseLogic.CurrentUser != null && EosDelo.EosDeloConnectionManager.IsConnected)
            {
                var dep = await EosDelo.SqlQueriesCustom.GetDepartmentByIsnAsync(DatabaseLogic.CurrentUser.FocusDepISN, false);
                Department = dep;

                SelectedDepYear = DatabaseLogic.CurrentUser.FocusDepYear == null ? 2000 : DatabaseLogic.CurrentUser.FocusDepYear.Value;
            }
            OnPropertyChanged(string.Empty);

            IPOCanChangePassword = true;

            await ActivateIpoUserFullSilentAsync();


            AppMainWindow.Instance?.SetLeftPanelMinimized(IniModel.MinimizeMainMenu);
            AppMainWindow.Instance._viewModel.UpdateModesByUserRights();
            AppMainWindow.Instance._viewModel.SelectMode(Enums.TargetModeKind.Tab1100);

            OnRolledBack?.Invoke(this, null);
            AppMainWindow.Instance?.SetStatusText("Настройки отменены.");
        }

        #endregion

        /// <summary>
        /// False when no model is loaded or when the office ini supplies the connection.
        /// SED_UseOfficeINI raises its change notification.
        /// </summary>
        public bool EnableSEDServer => IniModel != null ? !IniModel.SED_UseOfficeINI : false;

        #region Ini




        /// <summary>
        /// Only this IPO wrapper raises its own change notification. The others rely on the full
        /// refresh in ReloadAsync or on callers.
        /// </summary>
        public string IPO_Server
        {
            get => IniModel?.IPO_Server;
            set
            {
                IniModel.IPO_Server = value;

                OnPropertyChanged(nameof(IPO_Server));
            }
        }
        public string IPO_Base { get => IniModel?.IPO_Base; set => IniModel.IPO_Base = value; }
        /// <summary>
        /// Changing the login always clears the stored password, so a password is never kept for a
        /// different login.
        /// </summary>
        public string IPO_Login
        {
            get => IniModel?.IPO_Login;
            set
            {
                IniModel.IPO_Login = value;
                IPO_Password = "";
                OnPropertyChanged(IPO_Password);
            }
        }





        /// <summary>
        /// Setting UseGraf also sets VisByEapi. True collapses the dependent parameters and false
        /// shows them.
        /// </summary>
        public bool UseGraf
        {
            get => _UseGraf;
            set
            {
                SetPropertyCustom(ref _UseGraf, value);
                VisByEapi = value ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            }
        }
        public bool IsEnabled { get => _IsEnabled; set => SetPropertyCustom(ref _IsEnabled, value); }
        public System.Windows.Visibility VisByEapi { get => _VisByEapi; set => SetPropertyCustom(ref _VisByEapi, value); }




        /// <summary>
        /// Unlike the other getters this one has no null guard on IniModel, so it needs a loaded
        /// model.
        /// </summary>
        public string IPO_Password { get => IniModel.IPO_Password; set { IniModel.IPO_Password = value; } }
        public bool MinimizeMainMenu
        {
            get => IniModel?.MinimizeMainMenu ?? false;
            set
            {
                IniModel.MinimizeMainMenu = value;
                OnPropertyChanged("MinimizeMainMenu");
            }
        }
        public int NotificationShowTime
        {
            get => IniModel != null ? IniModel.NotificationShowTime : 0;
            set => IniModel.NotificationShowTime = value;
        }

        public bool CheckForUpdatesOnStartup
        { get => IniModel != null ? IniModel.CheckForUpdatesOnStartup : false; set => IniModel.CheckForUpdatesOnStartup = value; }



        public string SED_Server { get => IniModel?.SED_Server; set => IniModel.SED_Server = value; }

        public string SED_Owner { get => IniModel?.SED_Owner; set => IniModel.SED_Owner = value; }
        /// <summary>
        /// The password is cleared only when a login was already set. The first login entered on an
        /// empty model keeps the password, while changing "a" to "b" clears it.
        /// </summary>
        public string SED_Login
        {
            get => IniModel?.SED_Login;
            set
            {
                if (!string.IsNullOrEmpty(IniModel?.SED_Login)) SED_Password = "";
                IniModel.SED_Login = value;
            }
        }
        public string SED_Password { get => IniModel.SED_Password; set => IniModel.SED_Password = value; }
        public bool SED_UseOfficeINI { get => IniModel?.SED_UseOfficeINI ?? false; set { IniModel.SED_UseOfficeINI = value; OnPropertyChanged("EnableSEDServer"); } }




        #endregion





        #region SED и реквизиты регистрации в ИПО
        public bool IsDepSelectEnabled { get => _isDepSelectEnabled; set { _isDepSelectEnabled = value; OnPropertyChanged("IsDepSelectEnabled"); } }

        public string SedIdFromIpo { get; private set; }
        public string SedIdFromAis { get; private set; }

        public string FundNumber { get; private set; }

        public System.DateTime? RegResponseTs { get; private set; }



        #endregion






        /// <summary>
        /// Reads false whenever the IPO login is empty, even when the flag is set. Save and
        /// rollback set the flag to true, and ReloadAsync copies it from the current user's
        /// authorization.
        /// </summary>
        public bool IPOCanChangePassword
        {
            get => _ipoCanChangePassword && !string.IsNullOrEmpty(IPO_Login);
            set { _ipoCanChangePassword = value; OnPropertyChanged("IPOCanChangePassword"); }
        }


        public System.Windows.Visibility BtCreateDBVisible
        {
            get => _btCreateDBVisible;
            set
            {
                _btCreateDBVisible = value;
                OnPropertyChanged(nameof(BtCreateDBVisible));
            }
        }








        #region ITabLogic
        /// <summary>
        /// Leaving is allowed only when every edited ini value equals the loaded global settings
        /// and the department choice matches the stored user record. Otherwise the same reason text
        /// is returned with false.
        /// </summary>
        public bool CanLeaveTab(out string reason)
        {
            reason = null;

            if (IPO_Base == IniSettingsHelper.IniSettings.IPO_Base
                && IPO_Login == IniSettingsHelper.IniSettings.IPO_Login
                && IPO_Password == IniSettingsHelper.IniSettings.IPO_Password
                && IPO_Server == IniSettingsHelper.IniSettings.IPO_Server
                && MinimizeMainMenu == IniSettingsHelper.IniSettings.MinimizeMainMenu
                && NotificationShowTime == IniSettingsHelper.IniSettings.NotificationShowTime
                && SED_Login == IniSettingsHelper.IniSettings.SED_Login
                && SED_Owner == IniSettingsHelper.IniSettings.SED_Owner
                && SED_Password == IniSettingsHelper.IniSettings.SED_Password
                && SED_Server == IniSettingsHelper.IniSettings.SED_Server
                && SED_UseOfficeINI == IniSettingsHelper.IniSettings.SED_UseOfficeINI
                && CheckForUpdatesOnStartup == IniSettingsHelper.IniSettings.CheckForUpdatesOnStartup
                )
            {

                if (!string.IsNullOrEmpty(Constants.AppVariables.ActualConnStr))
                {
                    using (var db = new Database.IPOContextA())
                    {
                        var usr = db.IPO_USERS.FirstOrDefault(x => x.Id == DatabaseLogic.CurrentUserId);
                        // The department ISN must always match. A name difference is ignored when
                        // the stored name is null. A year difference is ignored when the stored
                        // year is null or 0, so a user with no saved year never blocks leaving on
                        // the year alone.
                        if (usr != null && (DepIsn != usr.FocusDepISN
                            || DepName != usr.FocusDepName && usr.FocusDepName != null
                            || SelectedDepYear != usr.FocusDepYear && usr.FocusDepYear != null && usr.FocusDepYear != 0))
                        {
                            reason = "Параметры были изменены. Необходимо выполнить сохранение или отмену изменений.";
                            return false;
                        }
                    }
                }


                return true;
            }

            reason = "Параметры были изменены. Необходимо выполнить сохранение или отмену изменений.";
            return false;
        }
        #endregion









        #region IUpdate

        /// <summary>
        /// An external update request runs the same full reload as the first load, but without
        /// disabling the tab.
        /// </summary>
        public async System.Threading.Tasks.Task UpdateAsync()
            => await ReloadAsync();

        #endregion
    }
}
