/*
 * Hosts the main window. It runs startup checks for administrator rights, the database, the
 * license and updates, then shows one user control per menu mode. The constructor does only the
 * synchronous setup. Window_Loaded awaits FirstRunProcessingAsync, which connects to the database,
 * checks versions and the license, builds the menu from user rights, and starts background logging
 * and sending. Each menu selection goes through InitControlBySelectedMode, which checks licensing
 * and leave permission, then caches and shows the control. Closing runs ProcessExitAsync, which
 * stops the sender, disconnects and shuts the application down.
 */
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.Extensions;
using SolteTia.LG;
using SolteTia.Loggers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EdCryptoW.CryptAPI.Avest;
using EdExtensions;

namespace SolteTia
{
    /// <summary>
    /// Checked on a mode control's DataContext; UpdateAsync is called when an already cached
    /// control is shown again.
    /// </summary>
    internal interface IUpdate { Task UpdateAsync(); }
    /// <summary>
    /// Checked on the outgoing mode control's DataContext, so its work is stopped before any switch
    /// is attempted.
    /// </summary>
    public interface IStopTabOperations { void StopOperations(); }
    /// <summary>
    /// Checked on the mode control itself, not on its DataContext, and can veto leaving that mode.
    /// </summary>
    public interface IModeLeaveController
    {
        /// <summary> Позволяет проверить, можно ли переключится на другой режим </summary>
        bool CanSwitchToAnotherMode(out string denyReason);
    }

    public partial class AppMainWindow
    {
        /// <summary>
        /// Caches one control per mode kind, so each control is created once and then only hidden
        /// or shown in mainGrid.
        /// </summary>
        private readonly Dictionary<TargetModeKind, UserControl> _modesControls;
        private UserControl _activeModeUC;
        /// <summary>
        /// Starts as NoMode so that the first real selection never matches it and is never skipped.
        /// </summary>
        private TargetModeKind _previousMode = TargetModeKind.NoMode;
        /// <summary>
        /// Assigned only near the end of FirstRunProcessingAsync, so it stays null until the
        /// database setup has passed.
        /// </summary>
        public static AppMainWindow Instance { get; private set; }

        /// <summary>
        /// Comes from the DataContext when that is an AppMainWindow_ViewModel; otherwise it is
        /// never assigned.
        /// </summary>
        public readonly AppMainWindow_ViewModel _viewModel;

        public AppMainWindow()
        {
            InitializeComponent();
            // The menu and expand button stay hidden until Window_Loaded has finished first-run
            // processing.
            btnExpand.Visibility = Visibility.Hidden;
            menuListView.Visibility = Visibility.Hidden;

            // In database master mode the window only hosts the database creation dialog, then the
            // application shuts down. The return skips all normal setup.
            if (AppVariables.IsInDbMasterMode)
            {
                var wind = new DatabaseCreationWindow();
                wind.ShowDialog();
                Application.Current.Shutdown();
                return;
            }

            // Check for elevated rights
            try { var checkDir = AppDomain.CurrentDomain.BaseDirectory + "\\checkAdminDir"; Directory.CreateDirectory(checkDir); Directory.Delete(checkDir); }
            catch (UnauthorizedAccessException)
            {
                // Creating and deleting a folder in the base directory serves as a test for write
                // rights. Only UnauthorizedAccessException is turned into this message and a
                // shutdown; other IO exceptions leave the constructor.
                DialogFactory.ShowError("Программа должна быть запущена от имени администратора.");
                Application.Current.Shutdown();
                return;
            }

            InitTraceLogs();
            _modesControls = new Dictionary<TargetModeKind, UserControl>();

            if (DataContext is AppMainWindow_ViewModel vm)
            {
                _viewModel = vm;
                _viewModel.InitVM();
            }

            // Settings are reloaded from file here, so later reads such as
            // CheckForUpdatesOnStartup use the current values.
            IniSettingsHelper.ReloadSettingsFromFile();
            if (IniSettingsHelper.IniSettings != null) _viewModel.IsLeftPanelMinimized = IniSettingsHelper.IniSettings.MinimizeMainMenu;
        }

        /// <summary>
        /// Initializes the same five loggers that WriteStartInfoInLogs and CloseTraceLogs later
        /// write to.
        /// </summary>
        private static void InitTraceLogs()
        {
            InnInvLogger.Instance.Init();
            TraceLogger.Instance.Init();
            SenderLogger.Instance.Init();
            PsoLogger.Instance.Init();
            CommandLogger.Instance.Init();
        }

        private static void WriteStartInfoInLogs()
        {
            // Null-conditional access leaves the login and name empty in the message when there is
            // no current user.
            var login = DatabaseLogic.CurrentUser?.Login;
            var user_fio = DatabaseLogic.CurrentUser?.FIO;
            var s = $"Приложение запущено [версия: {AppVariables.SysVersion}] [пользователь: {login}/{user_fio}]";

            InnInvLogger.Instance.Write(s);
            TraceLogger.Instance.Write(s);
            SenderLogger.Instance.Write(s);
            PsoLogger.Instance.Write(s);
            CommandLogger.Instance.Write(s);
        }

        private async Task CheckNewVersionFromWebAsync()
        {
            // Reads IniSettings without a null check and relies on the settings loaded in the
            // constructor.
            if (IniSettingsHelper.IniSettings.CheckForUpdatesOnStartup)
            {
                var ver = Assembly.GetExecutingAssembly().GetName().Version;
                // Passes the running assembly's version. A non-empty result is shown to the user,
                // and an empty one is ignored.
                var info = await EdUpdater.UpdateManagerV2.GetUpdateVersionAsync(EdUpdater.AppForUpdate.IPO, ver, null);
                if (!string.IsNullOrEmpty(info)) EdMessageBox.ShowInfo(info, "Информация");
            }
        }

        private async Task FirstRunProcessingAsync()
        {
            // Started before the wait window appears and without logging, because the loggers get
            // their start line only later.
            AvConnector.Connect(writeToLogs: false);
            var waitWind = new WaitWindow("Инициализация БД ИПО...");
            try
            {
                waitWind.Show();
                // AppVersionIs is read after this call to decide between the plan-usage check, a
                // shutdown and the update check.
                await DatabaseLogic.ProcessFirstConnections();
                waitWind.Close();

                // The plan-usage warning is skipped when the client is older than the database,
                // because the method shuts down below in that case anyway.
                if (DatabaseLogic.AppVersionIs != VersionCompareResult.ClientLowerThenDb)
                {
                    CheckAisPlanUsage();
                }
            }
            catch (DbSchemaException ex)
            {
                // Schema and application version errors are fatal: the error is shown and the
                // application shuts down.
                waitWind.Close();
                DialogFactory.ShowError(ex.GetRootMessage());
                Application.Current.Shutdown();
                return;
            }
            catch (MismatchAppVerException mex)
            {
                waitWind.Close();
                DialogFactory.ShowError(mex.GetRootMessage());
                Application.Current.Shutdown();
                return;
            }
            catch (SedClientDbMismatchVersion mex)
            {
                // A version mismatch of this kind only produces a warning, and startup continues.
                waitWind.Close();
                DialogFactory.ShowWarning(mex.GetRootMessage());
            }
            catch (Exception ex)
            {
                waitWind.Close();
                // Any other failure also continues, but it marks that settings must be opened
                // first, which also skips the license check below.
                _viewModel.NeedGoToSettings = true;
                DialogFactory.ShowWarning(ex.GetRootMessage());
            }

            // This check runs even when no exception occurred, so an older client always stops
            // here.
            if (DatabaseLogic.AppVersionIs == VersionCompareResult.ClientLowerThenDb)
            {
                DialogFactory.ShowError($"Версия клиента ИПО_АИС {AppVariables.SysVersion} ниже версии базы данных ИПО_АИС {AppVariables.DatVersion}." + Environment.NewLine
                    + "Выполните обновление клиента ИПО_АИС.");
                Application.Current.Shutdown();
                return;
            }

            // An invalid license at startup opens the administrator settings mode. False keeps the
            // extra menu-item sentence out of the messages.
            if (!_viewModel.NeedGoToSettings && !IsValidLicense(false))
                InitControlBySelectedMode(TargetModeKind.AdminSettings);

            try
            {
                // The visible modes depend on the current user's rights. A failure here is
                // reported but does not stop startup.
                _viewModel.UpdateModesByUserRights();
                _viewModel.ShowOrHideMenu();
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError($@"Error 219: {ex.GetRootMessage()}");
            }

            Instance = this;

            // Both are stopped again in ProcessExitAsync and StopSenderTask.
            UserActivitySpy.DoLogging();
            PacketAutoSender.Start();

            // The update check and the start line in the logs happen only when the client and
            // database versions match exactly.
            if (DatabaseLogic.AppVersionIs == VersionCompareResult.Ok)
            {
                var waitWind1 = new WaitWindow("Проверка наличия обновлений...");
                try
                {
                    waitWind1.Show();
                    await CheckNewVersionFromWebAsync();
                    waitWind1.Close();
                }
                catch (Exception ex)
                {
                    waitWind1.Close();
                    DialogFactory.ShowError($@"Проверка обновления: {ex.GetRootMessage()}");
                }
                waitWind1.Close();

                WriteStartInfoInLogs();
            }
        }

        /// <summary> Проверка объема пространства и кол-ва файлов согласно тарифному плану </summary>
        private static void CheckAisPlanUsage()
        {
            // The table is expected to hold a single row, and nothing is checked when that row is
            // missing or IsLimit is false.
            using (var cont = new IPOContextA())
            {
                var item = cont.AIS_ITEMS.FirstOrDefault(); // запись всего одна
                if (item != null && item.IsLimit)
                {
                    // Worked example: Plan_FileSize 2 gives 2048 allowed, and IPO_FileSize
                    // 2,000,000,000 gives about 1907.35 used.
                    var allowed_GB = (decimal)item.Plan_FileSize * 1024;
                    var used_GB = (decimal)item.IPO_FileSize / 1024 / 1024;

                    // With the numbers above, 2048 − 1907.35 ≈ 140.65 is below 150, so the warning
                    // appears. It also appears when fewer than 50 files remain, whatever space is
                    // left.
                    if (allowed_GB - used_GB < 150 || item.Plan_FileCount - item.IPO_FileCount < 50)
                    {
                        MessageBox.Show("Заканчивается объем дискового пространства (Гб), предоставленного для использования в АИС 'Ведомственный архив' согласно тарифному плану, или количество файлов, разрешенных к хранению в АИС. Возможны проблемы с передачей пакетов в АИС. Обратитесь к системному технологу ИПО_АИС.", "Предупреждение", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Lets other code collapse or expand the left panel. ShowOrHideMenu applies the new state.
        /// </summary>
        public void SetLeftPanelMinimized(bool value = true)
        {
            _viewModel.IsLeftPanelMinimized = value;
            _viewModel.ShowOrHideMenu();
        }

        /// <summary> Показывает предупреждение о том, что недопустимо запускать данный режим из-за отсутствия лицензии. </summary>
        private bool IsValidLicense(bool errForMenuItem)
        {
            // The extra sentence about the menu item is added only when errForMenuItem is true.
            // The missing-row message never gets it.
            var ErrChoiceMessageEnd = (errForMenuItem) ? $@"{Environment.NewLine}Работа с выбранным пунктом меню невозможна.{Environment.NewLine}Обратитесь к системному технологу ИПО." : "";

            try
            {
                using (var cont = new IPOContextA())
                {
                    var license = cont.LICENCE_ITEMS.FirstOrDefault();
                    if (license == null) // нет лицензии
                    {
                        DialogFactory.ShowWarning("Данный экземпляр ИПО не лицензирован!");
                        return false;
                    }

                    string unp = license.UNP;
                    string key = license.KeyValue;

                    if (string.IsNullOrEmpty(unp) || string.IsNullOrEmpty(key)) //Нет лицензии
                    {
                        DialogFactory.ShowWarning("Данный экземпляр ИПО не лицензирован." + ErrChoiceMessageEnd);
                        return false;
                    }
                    else if (license.EndDate < DateTime.Today) // Прошла дата окончания действия лицензии
                    {
                        DialogFactory.ShowWarning("Лицензия ИПО просрочена." + ErrChoiceMessageEnd);
                        return false;
                    }
                    else    // Возможно, есть лицензия
                    {
                        //Проверка подлинности лицензии
                        if (!LicenseGenerator.CheckLicense(license.UNP,
                                                           license.EndDate, license.MaxUsersCount.ToString(),
                                                           license.KeyValue.Trim()))
                        {
                            DialogFactory.ShowWarning("Лицензия ИПО недействительна." + ErrChoiceMessageEnd);
                            return false;
                        }

                        //Проверка количества пользоваетелей
                        var usersCount = cont.IPO_USERS.Count(x => x.IsDeleted == false);
                        // Deleted users are not counted. With MaxUsersCount 5, five active users
                        // pass and six fail.
                        if (usersCount > license.MaxUsersCount)
                        {
                            DialogFactory.ShowWarning("В ИПО пользователей создано больше, чем разрешено лицензией." +
                                ErrChoiceMessageEnd);
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any database or verification exception counts as an invalid license.
                DialogFactory.ShowError("Ошибка при проверке лицензии: " + ex.GetRootMessage());
                return false;
            }

            return true;
        }

        private void ActivateSelectedModeUC()
        {
            // A cleared selection leaves the current mode as it is.
            if (_viewModel.SelectedMode == null) return;
            InitControlBySelectedMode(_viewModel.SelectedMode.Kind);
        }

        private void InitControlBySelectedMode(TargetModeKind selectedMode)
        {
            // Selecting the current mode again does nothing.
            if (selectedMode == _previousMode) return;

            // Runs before the license and leave checks, so the outgoing control's work stops even
            // when the switch is then refused.
            if (_activeModeUC?.DataContext is IStopTabOperations so) so.StopOperations();

            var needInvalidExit = false;
            var isNeedChechLic = true;
            // Only these five modes require a valid license. Settings, user, dictionary and about
            // modes open without one.
            if (selectedMode == TargetModeKind.Preparation || selectedMode == TargetModeKind.InnerAccounting || selectedMode == TargetModeKind.PsoControlDocs ||
                selectedMode == TargetModeKind.InpAndExp || selectedMode == TargetModeKind.MonitoringTransfer)
            {
                if (!IsValidLicense(true))
                {
                    // Selection falls back to the previous mode, and SelectMode keeps the menu in
                    // step. The leave check is skipped because the window stays in that mode.
                    selectedMode = _previousMode;
                    _viewModel.SelectMode(selectedMode);
                    isNeedChechLic = false;
                    needInvalidExit = true;
                }
            }

            // The current control can refuse the switch and give a reason. The reason is shown,
            // and the selection is reverted the same way as for a license failure.
            if (isNeedChechLic && _activeModeUC is IModeLeaveController)
            {
                if (!((IModeLeaveController)_activeModeUC).CanSwitchToAnotherMode(out string denyReason))
                {
                    DialogFactory.ShowInfo(denyReason);
                    selectedMode = _previousMode;
                    _viewModel.SelectMode(selectedMode);
                    needInvalidExit = true;
                }
            }

            var isInit = false;
            // After a reverted switch, selectedMode is the previous mode, so its cached control is
            // taken from here and shown again.
            if (_modesControls.ContainsKey(selectedMode))
            {
                _activeModeUC = _modesControls[selectedMode];
            }
            else
            {
                var modeType = GetModeType(selectedMode);
                try
                {
                    // Creates the control with its parameterless constructor. If creation fails,
                    // the error is shown and nothing is changed, not even _previousMode.
                    _activeModeUC = (UserControl)Activator.CreateInstance(modeType);
                    isInit = true;
                }
                catch (Exception ex)
                {
                    DialogFactory.ShowError(ex.GetRootMessage(), "Ошибка инициализации режима");
                    return;
                }

                // A new control is cached and added to mainGrid once. Later switches only change
                // its Visibility.
                _modesControls.Add(selectedMode, _activeModeUC);
                mainGrid.Children.Add(_activeModeUC);
            }

            // All cached controls are hidden first, so exactly the active one ends up visible.
            foreach (var currMode in _modesControls.Values) currMode.Visibility = Visibility.Hidden;
            _activeModeUC.Visibility = Visibility.Visible;

            _previousMode = selectedMode;

            ClearStatusText();
            // Refreshes only controls that are reused and not newly created, and only when the
            // switch was not reverted.
            if (!needInvalidExit && _activeModeUC.DataContext is IUpdate) if (!isInit) ((IUpdate)_activeModeUC.DataContext).UpdateAsync();
        }

        /// <summary>
        /// Maps each mode to its control type. An unhandled mode throws with the mode name in the
        /// message.
        /// </summary>
        private Type GetModeType(TargetModeKind selectedMode)
        {
            switch (selectedMode)
            {
                case TargetModeKind.AboutApp: return typeof(Tab000_AboutApplicationUC);
                case TargetModeKind.Settings: return typeof(Tab010_ApplicationSettingsUC);
                case TargetModeKind.Preparation: return typeof(Tab020_PreparationOfCasesUC);
                case TargetModeKind.InnerAccounting: return typeof(Tab030_InnerInventoriesUC);
                case TargetModeKind.PsoControlDocs: return typeof(Tab040_PsoManagementUC);
                case TargetModeKind.InpAndExp: return typeof(Tab050_TransferingToAisUC);
                case TargetModeKind.MonitoringTransfer: return typeof(Tab060_TransferMonitoringUC);
                case TargetModeKind.AdminSettings: return typeof(Tab070_SystemParametersUC);
                case TargetModeKind.UsersAdmin: return typeof(Tab080_UserManagementUC);
                case TargetModeKind.Dictionaries: return typeof(Tab090_DictionariesUC);
                default: throw new Exception($@"Отсутствует обработка для '{selectedMode}'.");
            }
        }

        #region Status

        public void ClearStatusText()
        {
            // Called on every mode switch, so status text never carries over between modes.
            statusLabel.Content = null;
        }

        public void SetStatusText(string msg)
        {
            statusLabel.Content = msg;
        }

        #endregion Status

        private void menuListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ActivateSelectedModeUC();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The close is not cancelled; ProcessExitAsync runs the shutdown sequence itself.
            ProcessExitAsync();
        }

        /// <summary>
        /// Order matters: user actions and activity logging stop first, and the sender is stopped
        /// on a worker thread while the wait window stays responsive. Then the connections close,
        /// the closing line is logged and the application shuts down.
        /// </summary>
        public async void ProcessExitAsync()
        {
            if (DatabaseLogic.IsCurrentUserAuthorized) DatabaseLogic.RemoveUserActions(DatabaseLogic.CurrentUserId); //Удаление предыдущих действий пользователя с объектом
            UserActivitySpy.StopLogging();

            // Выключение сенсера
            var waitWind = new WaitWindow("Завершение работы ИПО АИС...");
            waitWind.Show();
            await Task.Run(() => StopSenderTask());
            waitWind.Close();

            AvConnector.Disconnect();
            await DeloProviderHolder.CurrentProvider.DisconnectAsync();
            CloseTraceLogs();

            Application.Current.Shutdown();
        }

        private static void CloseTraceLogs()
        {
            InnInvLogger.Instance.Write("Завершение работы ИПО_АИС");
            TraceLogger.Instance.Write("Завершение работы ИПО_АИС");
            SenderLogger.Instance.Write("Завершение работы ИПО_АИС");
            PsoLogger.Instance.Write("Завершение работы ИПО_АИС");
            CommandLogger.Instance.Write("Завершение работы ИПО_АИС");
        }

        /// <summary>
        /// Requests the stop, then loops until IsWorking turns false, so the exit sequence waits
        /// for the sender to finish.
        /// </summary>
        private void StopSenderTask()
        {
            try
            {
                PacketAutoSender.Stop();
                while (PacketAutoSender.IsWorking) { }
            }
            catch (Exception e)
            {
                DialogFactory.ShowError(e.GetRootMessage());
            }
        }

        private void Label_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the logs folder through the shell when the label is clicked.
            Process.Start(AppFolders.Folder_LOGS);
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from first-run processing is shown by its message. The menu is
                // made visible afterwards in every case.
                await FirstRunProcessingAsync();
            }
            catch (Exception ex)
            {
                EdMessageBox.ShowError(ex.Message);
            }
            btnExpand.Visibility = Visibility.Visible;
            menuListView.Visibility = Visibility.Visible;
        }
    }
}
