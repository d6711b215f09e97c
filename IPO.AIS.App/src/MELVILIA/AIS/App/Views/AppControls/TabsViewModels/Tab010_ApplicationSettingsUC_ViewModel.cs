/*
 * View model for the settings tab that edits the IPO and SED connection parameters held in
 * IniModel, validates them, and then saves or discards them. Reload reads the INI file into
 * IniModel, refills the IPO server MRU list, and restores the focus department and year from the
 * current user's row. SaveApplicationSettings writes the INI only after every check passes. It
 * then reactivates the IPO user, stores the focus department, pushes it to every department
 * instance and refreshes the available modes. RollbackSettings rereads the INI and restores the
 * last saved state. CanLeaveTab compares the bound values with the loaded settings so that unsaved
 * edits block leaving the tab.
 */
using EdDelo;
using System.Threading.Tasks;
using EdExtensions;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.Loggers;
using SolteTia.CommonUI;
using SolteTia.Extensions;
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MELVILIA.AIS.App.ViewModels;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    public sealed partial class Tab010_ApplicationSettingsUC_ViewModel : DepartmentContainerVM, ITabLogic, IUpdate
    {
        /// <summary>
        /// Backing store for nearly all bound properties. Reload and RollbackSettings replace it
        /// with a new instance, so any reference taken earlier keeps pointing to the old object.
        /// </summary>
        public IniSettingsModel IniModel { get; set; }
        /// <summary>
        /// Raised by Reload right after IniModel is replaced, before department and auth state are
        /// refreshed.
        /// </summary>
        public event EventHandler OnReloaded;
        /// <summary>
        /// Raised by RollbackSettings after modes are reset, just before the "cancelled" status
        /// text is set.
        /// </summary>
        public event EventHandler OnRolledBack;
        public ICommand ActivateIpoUserCommand { get; }
        public ICommand ActivateSedUserCommand { get; }
        public ICommand SaveApplicationSettingsCommand { get; }
        public ICommand RollbackSettingsCommand { get; }

        /// <summary>
        /// Cleared and refilled from MruHelper on each reload. A server is appended only after a
        /// successful IPO activation.
        /// </summary>
        public ObservableCollection<string> IpoServersMru { get; set; }
        private int _mainTabSelectedIndex = 0;
        private bool _isDepSelectEnabled = true;

        public Tab010_ApplicationSettingsUC_ViewModel() : base(nameof(Tab010_ApplicationSettingsUC_ViewModel))
        {
            // The can-execute predicates are the private properties below, so the activation
            // buttons follow the current field values.
            ActivateIpoUserCommand = new RelayCommand(() => ActivateIpoUser(), x => CanActivateIpoUser);
            ActivateSedUserCommand = new RelayCommand(() => ActivateSedUser(), x => CanActivateSEDUser);
            SaveApplicationSettingsCommand = new RelayCommand(() => SaveApplicationSettings());
            RollbackSettingsCommand = new RelayCommand(() => RollbackSettings());

            IpoServersMru = new ObservableCollection<string>();
        }

        public string SedAuthTypeStr { get; set; }
        public bool IsSedClassicAuthEnabled { get; set; }

        /// <summary>
        /// True only when server, base, login and password are all non-empty. For example, a blank
        /// password disables IPO activation.
        /// </summary>
        private bool CanActivateIpoUser
        {
            get
            {
                return !String.IsNullOrEmpty(IPO_Server) &&
                       !String.IsNullOrEmpty(IPO_Base) &&
                       !String.IsNullOrEmpty(IPO_Login) &&
                       !String.IsNullOrEmpty(IPO_Password);
            }
        }

        /// <summary>
        /// The fields required depend on the login kind. With Office.ini, username/password login
        /// needs only login and password, and OS access is always allowed. Without Office.ini,
        /// server and owner are always needed, plus login and password for username/password login.
        /// Any other login kind yields false.
        /// </summary>
        private bool CanActivateSEDUser
        {
            get
            {
                var result = false;
                if (SED_UseOfficeINI)
                {
                    if (EosLogic.LoginType == LoginKind.ViaUsernameAndPassword)
                        result = !string.IsNullOrEmpty(SED_Login) &&
                                                !string.IsNullOrEmpty(SED_Password);

                    if (EosLogic.LoginType == LoginKind.ViaOsAccess)
                        result = true;
                }
                else
                {
                    if (EosLogic.LoginType == LoginKind.ViaUsernameAndPassword)
                        result = !String.IsNullOrEmpty(SED_Server) &&
                                                !String.IsNullOrEmpty(SED_Owner) &&
                                                !String.IsNullOrEmpty(SED_Login) &&
                                                !String.IsNullOrEmpty(SED_Password);

                    if (EosLogic.LoginType == LoginKind.ViaOsAccess)
                        result = !String.IsNullOrEmpty(SED_Server) &&
                                                !String.IsNullOrEmpty(SED_Owner);
                }

                return result;
            }
        }

        /// <summary>
        /// Loads all state. This must run before any binding writes a property, because the setters
        /// dereference IniModel without a null check.
        /// </summary>
        public void InitVM()
        {
            Reload();
        }

        /// <summary>
        /// The setter clears the status text first. The save error paths therefore change the tab
        /// before setting their message, so the message is not wiped.
        /// </summary>
        public int MainTabSelectedIndex
        {
            get => _mainTabSelectedIndex;
            set
            {
                AppMainWindow.Instance?.SetStatusText("");
                SetPropertyCustom(ref _mainTabSelectedIndex, value);
            }
        }

        /// <summary>
        /// The order matters: the MRU list is filled, IniModel is replaced, and OnReloaded fires,
        /// so listeners see the new model. The final OnPropertyChanged(string.Empty) refreshes
        /// every binding, including properties whose setters raise nothing.
        /// </summary>
        private void Reload()
        {
            LoadIpoServersMru();
            // This instance is overwritten at once by the result of ReadFromIni.
            IniModel = new IniSettingsModel();
            IniModel = IniSettingsReaderWriter.ReadFromIni();

            OnReloaded?.Invoke(this, null);

            // The SED auth label and the enabled state of the classic login fields follow the
            // login kind. Both are notified explicitly because their auto-properties raise
            // nothing.
            if (EosLogic.LoginType == LoginKind.ViaOsAccess)
            {
                SedAuthTypeStr = "Office.ini использует аутентификацию ОС";
                IsSedClassicAuthEnabled = false;
                OnPropertyChanged(nameof(SedAuthTypeStr));
                OnPropertyChanged(nameof(IsSedClassicAuthEnabled));
            }
            else
            {
                SedAuthTypeStr = "";
                IsSedClassicAuthEnabled = true;
                OnPropertyChanged(nameof(SedAuthTypeStr));
                OnPropertyChanged(nameof(IsSedClassicAuthEnabled));
            }

            try
            {
                // The focus department is restored only when a connection string is set and SED is
                // connected. Otherwise Department and SelectedDepYear keep their previous values.
                if (!String.IsNullOrEmpty(AppVariables.ActualConnStr))
                    if (EosDeloConnectionManager.IsConnected)
                        using (var db = new IPOContext())
                        {
                            var currentUser = db.IPO_USERS.FirstOrDefault(x => x.Id == DatabaseLogic.CurrentUserId);
                            if (currentUser != null)
                            {
                                // The async query runs on the thread pool and is waited for
                                // synchronously, so the calling thread blocks until the department
                                // is loaded.
                                var department = Task.Run(() => SqlQueriesCustom.GetDepartmentByIsnAsync(currentUser.FocusDepISN)).GetAwaiter().GetResult();
                                Department = department;
                                // A missing stored year falls back to the previous calendar year,
                                // e.g. current year N gives N - 1.
                                if (currentUser.FocusDepYear == null)
                                    SelectedDepYear = DateTime.Now.Year - 1;
                                else
                                    SelectedDepYear = currentUser.FocusDepYear.Value;

                            }
                        }
            }
            catch (Exception ex)
            {
                // The error is reported, and the reload continues with the remaining steps.
                DialogFactory.ShowError($"Возникла ошибка при обновлении департамента на вкладке настроек: {ex.Message}");
            }

            // Если текущий пользователь - владелец БД ИПО, то запрещаем ему сменять пароль
            IPOCanChangePassword = DatabaseLogic.IsCurrentUserAuthorized;

            // Если файл настроек существует, то кнопку создания БД скрываем
            if (IniSettingsHelper.IniFileExists())
                BtCreateDBVisible = Visibility.Collapsed;
            else
                BtCreateDBVisible = Visibility.Visible;

            // The registration fields have private setters with no notification, so they reach the
            // UI through the string.Empty refresh that follows.
            GetOrgRegInfo();
            OnPropertyChanged(string.Empty);
        }

        public void LoadIpoServersMru()
        {
            // Clearing first keeps repeated reloads from duplicating entries.
            IpoServersMru.Clear();
            var read = MruHelper.ReadItems(MruKind.IPO_SERVER_LIST);
            foreach (var s in read)
            {
                IpoServersMru.Add(s);
            }
        }

        private bool _ipoCanChangePassword;

        /// <summary>
        /// Reads only the first SEDINAIS_ITEMS row. If there is no row or the query fails, the
        /// registration values stay unchanged, because the catch swallows every exception.
        /// </summary>
        private void GetOrgRegInfo()
        {
            try
            {
                if (!string.IsNullOrEmpty(AppVariables.ActualConnStr))
                {
                    using (var db = new IPOContext())
                    {
                        var sedinaisItem = db.SEDINAIS_ITEMS.FirstOrDefault();
                        if (sedinaisItem != null)
                        {
                            SedIdFromIpo = sedinaisItem.SedIdFromIpo;
                            SedIdFromAis = sedinaisItem.SedIdFromAis;
                            FundNumber = sedinaisItem.FundNumber;
                            RegResponseTs = sedinaisItem.RegResponseTs;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes the INI file only once every check has passed, so a rejected save leaves the
        /// file as it was. Each failure jumps to the tab with the bad fields (0 for the archive
        /// database, 1 for the SED server) and then sets a status text.
        /// </summary>
        public bool SaveApplicationSettings()
        {
            AppMainWindow.Instance?.ClearStatusText();
            // The checks read IniModel directly, so they see exactly what will be written.
            if (string.IsNullOrEmpty(IniModel.IPO_Server) || string.IsNullOrEmpty(IniModel.IPO_Base) || string.IsNullOrEmpty(IniModel.IPO_Login) || string.IsNullOrEmpty(IniModel.IPO_Password))
            {
                DialogFactory.ShowWarning("Введите значения всех параметров для соединения с базой данных ИПО!",
                "Предупреждение");
                MainTabSelectedIndex = 0; // Переход на вкладку Администрирования
                AppMainWindow.Instance?.SetStatusText("Настройки не сохранены. Введены не все обязательные параметры соединения с БД ИПО.");
                return false;
            }

            // The existence check connects with the system login and DatabaseLogic.SystemPassword,
            // not the user's credentials. The user's credentials are verified separately below.
            var ipoConnStr = "data source=" + IniModel.IPO_Server +
                                 ";Initial Catalog=" + IniModel.IPO_Base +
                                 ";User id=" + IniModel.IPO_SystemLogin + ";Password=" + DatabaseLogic.SystemPassword;

            if (!DatabaseLogic.IsDataBaseExists(ipoConnStr, false))
            {
                DialogFactory.ShowWarning("Вкладка \"ИПО\": Базы данных с таким именем на указанном сервере не существует.",
                   "Предупреждение");
                MainTabSelectedIndex = 0; // Переход на вкладку Администрирования
                AppMainWindow.Instance?.SetStatusText("Настройки не сохранены. Некорректное имя сервера или БД ИПО.");
                return false;
            }

            // When the base name equals the login, the entered account is treated as the database
            // owner, and the warning text changes accordingly.
            if (!DatabaseLogic.IsUserHasServerLogin(IniModel.IPO_Server, IniModel.IPO_Base, IniModel.IPO_Login, IniModel.IPO_Password))
            {
                if (IniModel.IPO_Base == IniModel.IPO_Login)
                    DialogFactory.ShowWarning("Вкладка \"ИПО\": Неверный логин или пароль владельца БД. Сохранение настроек невозможно.",
                        "Предупреждение");
                else
                    DialogFactory.ShowWarning("Вкладка \"ИПО\": Пользователь с таким логином и паролем в указанной базе данных ИПО не существует. Сохранение настроек невозможно.",
                       "Предупреждение");
                MainTabSelectedIndex = 0; // Переход на вкладку Администрирования
                AppMainWindow.Instance?.SetStatusText("Настройки не сохранены. Некорректное имя пользователя или пароль.");
                return false;
            }

            // This path switches to the SED tab but sets no status text of its own.
            if (!EosDeloConnectionManager.NotEmptyParams(IniModel.SED_Server, IniModel.SED_Owner, IniModel.SED_Login,
                IniModel.SED_Password, IniModel.SED_UseOfficeINI))
            {
                MainTabSelectedIndex = 1; // Переход на вкладку Сервера СЭД
                return false;
            }

            try
            {
                if (!SedConnector.CheckConnection(IniModel.SED_Server, IniModel.SED_Owner, IniModel.SED_Login, IniModel.SED_Password, IniModel.SED_UseOfficeINI))
                {
                    MainTabSelectedIndex = 1; // Переход на вкладку Сервера СЭД
                    AppMainWindow.Instance?.SetStatusText("Настройки не сохранены. Неверные настройки соединения с базой данных СЭД.");
                    return false;
                }
            }
            catch (SedClientDbMismatchVersion mismatchVersionException)
            {
                // A version mismatch only warns. Execution then falls through to writing the INI,
                // so the save still succeeds.
                DialogFactory.ShowWarning(mismatchVersionException.Message, "Предупреждение");
            }
            catch (Exception ex)
            {
                // Any other failure aborts the save before the INI is touched.
                DialogFactory.ShowError(ex.Message);
                MainTabSelectedIndex = 1; // Переход на вкладку Сервера СЭД
                AppMainWindow.Instance?.SetStatusText("Настройки не сохранены. Неверные настройки соединения с базой данных СЭД.");
                return false;
            }

            // 1. Запись настроек в INI-файл с перезаписью старых настроек
            IniSettingsReaderWriter.WriteToIni(IniModel, needReload: true);

            // В случае если файл INI был создан заново, то IniSettings - пуст
            // Проверяется корректность введенных значений и далее происходит обновление IniSettings и ListOfSettings
            IniSettingsHelper.ReloadSettingsFromIniFile();

            // 2. "Активация" текущего пользователя ИПО 
            ActivateIpoUserSilent();

            // The focus department is persisted on the user's row. No selected department is
            // stored as ISN 0.
            if (!string.IsNullOrEmpty(AppVariables.ActualConnStr))
                using (var db = new IPOContext())
                {
                    var currentUser = db.IPO_USERS.FirstOrDefault(x => x.Id == DatabaseLogic.CurrentUserId);
                    if (currentUser != null)
                    {
                        currentUser.FocusDepISN = Department?.ISN_NODE ?? 0;
                        currentUser.FocusDepName = DepName;
                        currentUser.FocusDepYear = SelectedDepYear;
                        db.SaveChanges();
                    }
                }

            // The cached current user is updated too, except for the database owner, so later
            // comparisons see the new focus without a reload.
            if (!DatabaseLogic.CurrentUserIsDbOwner && DatabaseLogic.CurrentUser != null)
            {
                DatabaseLogic.CurrentUser.FocusDepName = DepName;
                DatabaseLogic.CurrentUser.FocusDepISN = Department?.ISN_NODE ?? 0;
                DatabaseLogic.CurrentUser.FocusDepYear = SelectedDepYear;
            }

            // Every department instance receives the new department and year. A full property
            // refresh is raised on each one.
            foreach (var pair in DepartmentLogic.DepartamentInstances)
            {
                pair.Value.Department = Department;
                pair.Value.SelectedDepYear = SelectedDepYear;
                pair.Value.OnPropertyChanged(string.Empty);
            }

            AppMainWindow.Instance?.SetLeftPanelMinimized(IniModel.MinimizeMainMenu);


            // Once the INI exists, the create-database button is hidden and password change is
            // allowed again. The getter still requires a non-empty login.
            IPOCanChangePassword = true;
            BtCreateDBVisible = Visibility.Collapsed;

            // 4. Настройка доступных режимов 
            AppMainWindow.Instance._viewModel.UpdateModesByUserRights();
            // Case preparation only when this user may open it; otherwise the settings stay shown.
            if (AppMainWindow.Instance._viewModel.ModesMenu.Any(x => x.Kind == TargetModeKind.tm_020_DELOS && x.IsAvailable))
                AppMainWindow.Instance._viewModel.SelectMode(TargetModeKind.tm_020_DELOS);

            // The success text is set last, after any mode switch.
            AppMainWindow.Instance?.SetStatusText("Настройки сохранены.");
            return true;
        }

        /// <summary>
        /// The three wrappers differ only in the flags. This one shows success UI and errors, the
        /// silent one shows errors only, and the fully silent one shows neither.
        /// </summary>
        private void ActivateIpoUser()
        {
            ActivateIpoUserInternal(true, true);
        }

        private void ActivateIpoUserSilent()
        {
            ActivateIpoUserInternal(false, true);
        }
        private void ActivateIpoUserFullSilent()
        {
            ActivateIpoUserInternal(false, false);
        }

        /// <summary>
        /// If no INI file exists, a full save runs first and its result is ignored. Reconnection is
        /// then attempted with the current IniModel either way.
        /// </summary>
        private void ActivateIpoUserInternal(bool showSuccessUI, bool showError)
        {
            try
            {
                if (!IniSettingsHelper.IniFileExists())
                    SaveApplicationSettings();

                var success = DatabaseLogic.ReconnectToIpo(false, IniModel.IPO_Server,
                            IniModel.IPO_Base, IniModel.IPO_Login, IniModel.IPO_Password, showSuccessUI);

                // On failure, an info dialog appears whatever the flags are. The flags only affect
                // the reconnect's own UI and the exception dialog.
                if (!success)
                {
                    DialogFactory.ShowInfo("Не удалось активировать пользователя ИПО.", "Информация");
                    TraceLogger.Instance.Write($"Не активирован пользователь '{IniModel.IPO_Login}'");
                    return;
                }

                // The packet sender is stopped when the base name equals the login, ignoring case.
                // For example, base "X" with login "x" stops it, and the later start is skipped.
                if (PacketAutoSender.IsWorking)
                    if (IniModel.IPO_Base.EqualsIgnoreCase(IniModel.IPO_Login))
                        PacketAutoSender.Stop();

                OnPropertyChanged(string.Empty);
                if (success)
                    MruHelper.AddItem(MruKind.IPO_SERVER_LIST, IpoServersMru, IniModel.IPO_Server);

                TraceLogger.Instance.Write($"Активирован пользователь '{IniModel.IPO_Login}'");

                // For any other login, the sender is started if it is not already running.
                if (!PacketAutoSender.IsWorking)
                    if (!IniModel.IPO_Base.EqualsIgnoreCase(IniModel.IPO_Login))
                        PacketAutoSender.Start();
            }
            catch (Exception ex)
            {
                // Exceptions are hidden entirely on the fully silent path used by
                // RollbackSettings.
                if (showError)
                    DialogFactory.ShowError($"Не удалось активировать пользователя ИПО: {ex.Message}");
            }
        }

        /// <summary>
        /// Values are read into locals once, so the emptiness check and the connection use the same
        /// snapshot. Connection errors appear as warnings, and nothing happens when parameters are
        /// empty.
        /// </summary>
        private void ActivateSedUser()
        {
            var login = SED_Login;
            var password = SED_Password;
            var server = SED_Server;
            var owner = SED_Owner;
            var officeIni = SED_UseOfficeINI;

            if (EosDeloConnectionManager.NotEmptyParams(server, owner, login, password, officeIni))
                try
                {
                    // Создает дополнительно соединение, чтобы получить структуру дерева
                    if (SedConnector.Connect(server, owner, login, password, officeIni))
                        ShowSedConnectedUserInfo();
                }
                catch (Exception ex)
                {
                    DialogFactory.ShowWarning(ex.Message, "Предупреждение");
                }
        }

        /// <summary>
        /// Показывает в строке состояния, к какому серверу и базе СЭД подключен пользователь
        /// </summary>
        private void ShowSedConnectedUserInfo()
        {
            AppMainWindow.Instance?.SetStatusText($"Подключено к СЭД: сервер {EosDeloVariables.DeloSrv}, база {EosDeloVariables.DeloDbs}, пользователь {SED_Login}");
        }

        /// <summary>
        /// Rereads the shared INI settings first and then IniModel from the file. Unsaved edits are
        /// lost, because the properties read through the new model.
        /// </summary>
        private void RollbackSettings()
        {
            AppMainWindow.Instance?.ClearStatusText();
            // Заново прочитать параметры подключения к ИПО
            IniSettingsHelper.ReloadSettingsFromIniFile();
            IniModel = IniSettingsReaderWriter.ReadFromIni();

            // Обновление департамента
            if (!DatabaseLogic.CurrentUserIsDbOwner)
            {
                // Unlike Reload, the department is restored from the cached current user, not the
                // database row. A missing year falls back to DepartmentLogic.MinDepartmentYear
                // instead of the previous year.
                if (DatabaseLogic.CurrentUser != null)
                {
                    if (EosDeloConnectionManager.IsConnected)
                    {
                        var department = Task.Run(() => SqlQueriesCustom.GetDepartmentByIsnAsync(DatabaseLogic.CurrentUser.FocusDepISN)).GetAwaiter().GetResult();
                        Department = department;
                        if (DatabaseLogic.CurrentUser.FocusDepYear == null)
                            SelectedDepYear = DepartmentLogic.MinDepartmentYear;
                        else
                            SelectedDepYear = DatabaseLogic.CurrentUser.FocusDepYear.Value;

                    }
                }
            }
            OnPropertyChanged(string.Empty);

            IPOCanChangePassword = true;
            // Reactivation is fully silent, so neither success UI nor exception dialogs appear
            // during a rollback.
            ActivateIpoUserFullSilent();

            AppMainWindow.Instance?.SetLeftPanelMinimized(IniModel.MinimizeMainMenu);

            // Сброс доступных режимов
            AppMainWindow.Instance._viewModel.UpdateModesByUserRights();
            // As after a save, case preparation is selected only if the user's rights make that
            // mode available.
            if (AppMainWindow.Instance._viewModel.ModesMenu.Any(x => x.Kind == TargetModeKind.tm_020_DELOS && x.IsAvailable))
                AppMainWindow.Instance._viewModel.SelectMode(TargetModeKind.tm_020_DELOS);
            OnRolledBack?.Invoke(this, null);
            AppMainWindow.Instance?.SetStatusText("Настройки отменены.");
        }

        /// <summary>
        /// False while IniModel is unloaded or Office.ini is used. The SED_UseOfficeINI setter
        /// raises its change notification.
        /// </summary>
        public bool EnableSEDServer => IniModel != null && !IniModel.SED_UseOfficeINI;

        #region Properties

        /// <summary>
        /// Getters here return null or default when IniModel is null, while setters require it to
        /// be loaded.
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

        /// <summary>
        /// The setter raises no notification. The UI sees programmatic changes only through a full
        /// refresh.
        /// </summary>
        public string IPO_Base
        {
            get => IniModel?.IPO_Base;
            set => IniModel.IPO_Base = value;
        }
        /// <summary>
        /// Changing the login clears the stored password, so the password typed for a previous
        /// login is not kept.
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
        /// Unlike most getters, this one dereferences IniModel directly, so it needs a loaded
        /// model.
        /// </summary>
        public string IPO_Password
        {
            get => IniModel.IPO_Password;
            set
            {
                IniModel.IPO_Password = value;
            }
        }

        public bool MinimizeMainMenu
        {
            get => IniModel?.MinimizeMainMenu ?? false;
            set
            {
                IniModel.MinimizeMainMenu = value;
                OnPropertyChanged(nameof(MinimizeMainMenu));
            }
        }

        public int NotificationShowTime
        {
            get => IniModel?.NotificationShowTime ?? 0;
            set => IniModel.NotificationShowTime = value;
        }

        public bool CheckForUpdatesOnStartup
        {
            get => IniModel?.CheckForUpdatesOnStartup ?? false;
            set => IniModel.CheckForUpdatesOnStartup = value;
        }

        public bool GetOnlyPrivateCerts
        {
            get => IniModel?.GetOnlyPrivateCerts ?? false;
            set => IniModel.GetOnlyPrivateCerts = value;
        }

        public string SED_Server
        {
            get => IniModel?.SED_Server;
            set => IniModel.SED_Server = value;
        }

        public string SED_Owner
        {
            get => IniModel?.SED_Owner;
            set => IniModel.SED_Owner = value;
        }

        /// <summary>
        /// The password is cleared only when a login was already set. For example, typing into an
        /// empty login keeps the password, while replacing "a" with "b" clears it.
        /// </summary>
        public string SED_Login
        {
            get => IniModel?.SED_Login;
            set
            {
                if (!string.IsNullOrEmpty(IniModel?.SED_Login))
                    SED_Password = "";

                IniModel.SED_Login = value;
            }
        }

        /// <summary>
        /// Like IPO_Password, the getter dereferences IniModel without a null check.
        /// </summary>
        public string SED_Password
        {
            get => IniModel.SED_Password;
            set => IniModel.SED_Password = value;
        }

        public bool SED_UseOfficeINI
        {
            get => IniModel?.SED_UseOfficeINI ?? false;
            set
            {
                IniModel.SED_UseOfficeINI = value;
                OnPropertyChanged(nameof(EnableSEDServer));
            }
        }

        public bool IsDepSelectEnabled
        {
            get => _isDepSelectEnabled;
            set
            {
                _isDepSelectEnabled = value;
                OnPropertyChanged(nameof(IsDepSelectEnabled));
            }
        }

        /// <summary>
        /// These values are set only by GetOrgRegInfo and shown through the full refresh at the end
        /// of Reload.
        /// </summary>
        public string SedIdFromIpo { get; private set; }
        public string SedIdFromAis { get; private set; }
        public DateTime? RegResponseTs { get; private set; }

        public string FundNumber { get; private set; }

         /// <summary>
         /// Combines the stored flag with a non-empty login. For example, the flag set to true with
         /// an empty login still yields false.
         /// </summary>
         public bool IPOCanChangePassword
        {
            get => _ipoCanChangePassword && ! String.IsNullOrEmpty(IPO_Login);
            set
            {
                _ipoCanChangePassword = value;
                OnPropertyChanged(nameof(IPOCanChangePassword));
            }
        }

        private Visibility _btCreateDBVisible;

        /// <summary>
        /// Reload sets this from whether the INI file exists, and a successful save collapses it.
        /// </summary>
        public Visibility BtCreateDBVisible
        {
            get => _btCreateDBVisible;
            set
            {
                _btCreateDBVisible = value;
                OnPropertyChanged(nameof(BtCreateDBVisible));
            }
        }
        #endregion

        /// <summary>
        /// Leaving is refused when any of the 13 bound settings differs from the loaded
        /// IniSettings, or when the focus department differs from the user's stored row.
        /// </summary>
        public bool CanLeaveTab(out string reason)
        {
            reason = null;
            if (IPO_Base != IniSettingsHelper.IniSettings.IPO_Base
                   || IPO_Login != IniSettingsHelper.IniSettings.IPO_Login
                   || IPO_Password != IniSettingsHelper.IniSettings.IPO_Password
                   || IPO_Server != IniSettingsHelper.IniSettings.IPO_Server
                   || MinimizeMainMenu != IniSettingsHelper.IniSettings.MinimizeMainMenu
                   || NotificationShowTime != IniSettingsHelper.IniSettings.NotificationShowTime
                   || SED_Login != IniSettingsHelper.IniSettings.SED_Login
                   || SED_Owner != IniSettingsHelper.IniSettings.SED_Owner
                   || SED_Password != IniSettingsHelper.IniSettings.SED_Password
                   || SED_Server != IniSettingsHelper.IniSettings.SED_Server
                   || SED_UseOfficeINI != IniSettingsHelper.IniSettings.SED_UseOfficeINI
                   || CheckForUpdatesOnStartup != IniSettingsHelper.IniSettings.CheckForUpdatesOnStartup
                   || GetOnlyPrivateCerts != IniSettingsHelper.IniSettings.GetOnlyPrivateCerts)
            {
                reason = "Параметры были изменены. Необходимо выполнить сохранение или отмену изменений.";
                return false;
            }

            if (!String.IsNullOrEmpty(AppVariables.ActualConnStr))
                using (var db = new IPOContext())
                {
                    var currentUser = db.IPO_USERS.FirstOrDefault(x => x.Id == DatabaseLogic.CurrentUserId);
                    if (currentUser != null)
                    {
                        // Because && binds tighter than ||, any ISN difference counts. The name
                        // counts only when the stored name is non-null, and the year only when the
                        // stored year is neither null nor 0. For example, a stored null year never
                        // blocks leaving.
                        if (DepIsn != currentUser.FocusDepISN
                                || DepName != currentUser.FocusDepName && currentUser.FocusDepName != null
                                || SelectedDepYear != currentUser.FocusDepYear && currentUser.FocusDepYear != null && currentUser.FocusDepYear != 0)
                        {
                            reason = "Параметры были изменены. Необходимо выполнить сохранение или отмену изменений.";
                            return false;
                        }
                    }
                }
            return true;
        }

        /// <summary>
        /// The refresh hook performs the same full reload as InitVM.
        /// </summary>
        public void Update()
        {
            Reload();
        }
    }
}
