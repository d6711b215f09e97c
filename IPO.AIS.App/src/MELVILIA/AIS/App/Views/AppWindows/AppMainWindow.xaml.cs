using MELVILIA.AIS.App.Views.AppControls.TabsControls;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.LG;
using SolteTia.Loggers;
using SolteTia.CommonUI;
using IpoUpdater;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MELVILIA.AIS.App.Views.AppWindows
{
  /// <summary>
  /// Главное окно.
  /// </summary>
  public partial class AppMainWindow : Window
  {
    #region Свойства

    /// <summary>
    /// Текущий экземпляр объекта класса <see cref="AppMainWindow"/>.
    /// </summary>
    public static AppMainWindow Instance { get; private set; }

    /// <summary>
    /// Коллекция пользовательских контролов. Каждый пользовательский контрол выступает в роли режима.
    /// Ключ - режим системы.
    /// Значение - этой экземпляр пользовательского контрола.
    /// </summary>
    private readonly Dictionary<TargetModeKind, UserControl> _modesControls;

    /// <summary>
    ///  Пользовательский контрол, являющийся активным режимом системы, т.е. главной вкладкой главного окна системы.
    /// </summary>
    private UserControl _activeModeUC;

    /// <summary>
    /// Предыдущий выбранный режим.
    /// </summary>
    private TargetModeKind _previousMode = TargetModeKind.mode_null;

    /// <summary>
    /// ViewModel окна.
    /// </summary>
    public readonly AppMainWindow_ViewModel _viewModel;

    #endregion

    #region Конструктор

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="AppMainWindow"/>.
    /// </summary>
    public AppMainWindow()
    {
      // The menu button and list stay hidden until Window_Loaded finishes first-run processing, so
      // no mode can be chosen before licence and version checks have run.
      InitializeComponent();

      btnExpand.Visibility = Visibility.Hidden;
      menuListView.Visibility = Visibility.Hidden;

      // In master-database mode the window only hosts the database creation dialog and then ends
      // the application; nothing below runs, so _modesControls and _viewModel stay unset.
      if (AppVariables.IsInDbMasterMode)
      {
        // Вызов XAML-окна, формирующего запрос на создание мастер-БД.
        DatabaseCreationWindow win = new DatabaseCreationWindow();
        win.ShowDialog();

        // Закрытие приложения.
        Application.Current.Shutdown();
        return;
      }

      // Проверка возможности записи в папку, из которой запущено приложение.
      try
      {
        // Создать временную папку.
        string testPath = AppDomain.CurrentDomain.BaseDirectory + @"\checkAdminDir";
        // Creating and deleting a scratch folder next to the executable is the write test; only
        // UnauthorizedAccessException is caught, so other IO errors propagate out of the
        // constructor.
        System.IO.Directory.CreateDirectory(testPath);
        // Удалить временную папку.
        System.IO.Directory.Delete(testPath);
      }
      catch (UnauthorizedAccessException)
      {
        DialogFactory.ShowError("Программа должна быть запущена от имени администратора.");

        // Shutdown does not stop the constructor by itself, so the return is required to skip
        // logger and view model setup.
        Application.Current.Shutdown();
        return;
      }

      InitTraceLogs();

      _modesControls = new Dictionary<TargetModeKind, UserControl>();

      // _viewModel is assigned only when the XAML has already set a DataContext of this type;
      // otherwise it stays null and the later uses of _viewModel would throw.
      if (DataContext is AppMainWindow_ViewModel prevDataContext)
      {
        _viewModel = prevDataContext;
        _viewModel.InitVM();
      }

      // Settings must be loaded before IsLeftPanelMinimized is read from them below.
      IniSettingsHelper.ReloadSettingsFromIniFile();

      // Т.к. считывание из файла настроек происходит в конструкторе, то нужна проверка для недопущения ошибки в Rider IDE
      // при открытии в дизайнером открытия данного окна.
      if (IniSettingsHelper.IniSettings != null)
        _viewModel.IsLeftPanelMinimized = IniSettingsHelper.IniSettings.MinimizeMainMenu;
    }

    #endregion

    #region Реализация инициализации окна и режимов системы

    /// <summary>
    /// Инициализирует журнально-регистрационные файлы.
    /// </summary>
    private static void InitTraceLogs()
    {
      InnInvLogger.Instance.Init();
      TraceLogger.Instance.Init();
      SenderLogger.Instance.Init();
      PsoLogger.Instance.Init();
      CommandLogger.Instance.Init();
    }

    /// <summary>
    /// Запись информации о запуске приложения в журнально-регистрационных файлах.
    /// </summary>
    private static void WriteStartInfoInLogs()
    {
      // Current user fields use null-conditional access because this may run when no user is
      // authorized; the log line then shows an empty login and FIO.
      string appVer = AppVariables.SysVersion;
      string userLogin = DatabaseLogic.CurrentUser?.Login;
      string userFio = DatabaseLogic.CurrentUser?.FIO;

      InnInvLogger.Instance.Write($"Приложение запущено [версия: {appVer}] [пользователь: {userLogin}/{userFio}]");
      TraceLogger.Instance.Write($"Приложение запущено [версия: {appVer}] [пользователь: {userLogin}/{userFio}]");
      SenderLogger.Instance.Write($"Приложение запущено [версия: {appVer}] [пользователь: {userLogin}/{userFio}]");
      PsoLogger.Instance.Write($"Приложение запущено [версия: {appVer}] [пользователь: {userLogin}/{userFio}]");
      CommandLogger.Instance.Write($"Приложение запущено [версия: {appVer}] [пользователь: {userLogin}/{userFio}]");
    }

    /// <summary>
    /// Выполнить поиск новой версии приложения с помощью интернет-сервиса IpoUpdater.
    /// </summary>
    private void CheckNewVersionFromWeb()
    {
      // Updates are checked only when the settings enable it; IniSettings must already be loaded,
      // which the constructor does.
      if (!IniSettingsHelper.IniSettings.CheckForUpdatesOnStartup)
        return;

      // В случае обнаружения новой версии будет произведен запуск утилиты IpoUpdater.exe,
      // которая выполнит сравнение текущей версии с более новой.
      // В случае выявления расхождения автовыполнится обновление клиентской части ИПО АИС.
      using (var updateManager = new UpdateManager(
        AppForUpdate.ClientSolteTia, // Имя обновляемого приложения - клиент ИПО_АИС.
        Assembly.GetExecutingAssembly(), //  Текущая сборка.
        informClosed: true))
      {
        updateManager.InformIfUpdateAvailable();
      }
    }

    /// <summary>
    /// Инициализация приложения при первом запуске.
    /// </summary>
    /// <returns></returns>
    private async Task FirstRunProcessingAsync()
    {
      // Попытка определения версии Дело_2.5.кх.
      try
      {
        // Registry.GetValue returns null when the key or value is absent; Split then throws
        // NullReferenceException, which the catch below reports as a missing registry entry. A
        // value such as "2.5.1" gives main version 2.
        EosDeloVariables.DeloClientFullVersion = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\EOS\Delo", "Version", null);
        EosDeloVariables.DeloClientMainVersion = Convert.ToInt32(EosDeloVariables.DeloClientFullVersion.Split('.')[0]);
      }
      catch (Exception ex)
      {
        DialogFactory.ShowError($"Не удалось найти запись СЭД ДЕЛО в реестре.\r\nОшибка: {ex.Message}");

        Application.Current.Shutdown();
        return;
      }

      // Соединение с криптопровайдером.
      EdCryptoW.CryptAPI.Avest.AvConnector.Connect();


      // Показывается окно ожидания. 
      WaitWindow waitWind = new WaitWindow("Инициализация БД ИПО...");
      try
      {
        waitWind.Show();
        // Database first-connection work runs off the UI thread so the wait window keeps
        // repainting; its exceptions are rethrown here by await and sorted by the catches below.
        await Task.Run(() => DatabaseLogic.ProcessFirstConnections());

        waitWind.Close();

        // The plan usage warning is skipped when the client is older than the database, because
        // that case ends the application just after.
        if (DatabaseLogic.AppVersionIs != VersionCompareResult.Ниже) // Версия клиента актуальна (возможно, выше версии базы данных).
          CheckAisPlanUsage();

      }
      catch (DbSchemaException ex)
      {
        waitWind.Close();

        DialogFactory.ShowError(ex.Message);

        Application.Current.Shutdown();
        return;
      }
      catch (MismatchAppVerException mex)
      {
        waitWind.Close();

        DialogFactory.ShowError(mex.Message);

        Application.Current.Shutdown();
        return;
      }
      catch (SedClientDbMismatchVersion mex)
      {
        waitWind.Close();

        // Вывод сообщения и запуск процесса работы, несмотря на предупреждения.
        DialogFactory.ShowWarning(mex.Message);
      }
      catch (Exception ex)
      {
        // Any other failure still lets the user work, but sets NeedGoToSettings so the licence
        // check below is skipped and the user is expected to fix settings.
        waitWind.Close();

        // Либо нет записи в таблице POINT_ITEMS, либо у точки подключения тип IPO, либо невозможность соединения с

        // ЛЮБЫМ (даже параметры сервера СЭД ДЕЛО неверные или пустые).
        // СУБД СЭД ДЕЛО для синхронизации пользователей даже в этом случае должны позволить работать с ИПО,
        // но при этом выводятся предупреждения о доработках.

        _viewModel.NeedGoToSettings = true;

        DialogFactory.ShowWarning(ex.Message);
      }

      // Если текущая версия клиента ниже версии БД ИПО.
      if (DatabaseLogic.AppVersionIs == VersionCompareResult.Ниже)
      {
        // This check sits after the try so it also applies when a warning-only exception was
        // caught above.
        DialogFactory.ShowError(
          $"Версия клиента ИПО_АИС {AppVariables.SysVersion} ниже версии базы данных ИПО_АИС {AppVariables.DatVersion}.\r\n" +
          $"Выполните обновление клиента ИПО_АИС.");

        // Закрытие формы и завершение работы приложения.
        Application.Current.Shutdown();
        return;
      }


      // Проверка наличия и корректности лицензии ТОЛЬКО для рабочего режима программы.
      if (!_viewModel.NeedGoToSettings && !IsValidLicense(false))
        InitControlBySelectedMode(TargetModeKind.tm_070_SYSPR);

      try
      {
        _viewModel.UpdateModesByUserRights();

        _viewModel.ShowOrHideMenu();
      }
      catch (Exception ex)
      {
        // A failure here is shown but does not stop startup; the menu may then not reflect user
        // rights.
        DialogFactory.ShowError($"Error 219: {ex.Message}");
      }

      // Сохранение ссылки на главное окно в статическом поле для использования другими классами и методами.
      Instance = this;


      // Запуск логгера для записи информации о работе пользователя в ИС.
      UserActivitySpy.DoLogging();

      // Запуск механизма автоотправки пакетов.
      PacketAutoSender.Start();

      // Update check and start-up log entries run only when versions match exactly, not when the
      // client is newer than the database.
      if (DatabaseLogic.AppVersionIs == VersionCompareResult.Равна)
      {
        #region Проверка наличия новой версии клиентской части ИПО АИС из настроек.

        try
        {
          CheckNewVersionFromWeb();
        }
        catch (Exception ex)
        {
          DialogFactory.ShowError($"Error 237: {ex.Message}");
        }

        #endregion

        // Запись информации о запуске приложения в журнально-регистрационных файлах.
        WriteStartInfoInLogs();
      }
    }

    /// <summary>
    /// Warns when the archive tariff plan is nearly used up; only the first AIS_ITEMS row is read
    /// and nothing is shown when there is none or it has no limit.
    /// </summary>
    private static void CheckAisPlanUsage()
    {
      using (var ctx = new IPOContext())
      {
        var conf = ctx.AIS_ITEMS.FirstOrDefault();

        if (conf != null && conf.IsLimit)
        {
          // Plan_FileSize is multiplied by 1024 and IPO_FileSize divided by 1024 twice, so both
          // end in one unit; e.g. a plan of 2 gives 2048 and 2147483648 used gives 2048, leaving 0
          // below the 150 threshold.
          decimal maxSizeOfAllFilesInGb = (decimal)conf.Plan_FileSize * 1024.0M;
          decimal sizeOfIpoFilesInGb = conf.IPO_FileSize / 1024.0M / 1024.0M;

          // Either condition alone triggers the warning: less than 150 units of space left or
          // fewer than 50 files left.
          if ((maxSizeOfAllFilesInGb - sizeOfIpoFilesInGb < 150.0M) || ((conf.Plan_FileCount - conf.IPO_FileCount) < 50))
          {
            MessageBox.Show("Заканчивается объем дискового пространства (Гб), предоставленного для использования в АИС 'Ведомственный архив' согласно тарифному плану, или количество файлов, разрешенных к хранению в АИС. Возможны проблемы с передачей пакетов в АИС. Обратитесь к системному технологу ИПО_АИС.",
              "Предупреждение",
              MessageBoxButton.OK,
              MessageBoxImage.Warning);
          }
        }
      }
    }

    public void SetLeftPanelMinimized(bool value = true)
    {
      _viewModel.IsLeftPanelMinimized = value;

      _viewModel.ShowOrHideMenu();
    }

    /// <summary>
    /// Проверка корректности лицензии с заодно проверкой наличия ошибок в модуле проверки.
    /// </summary>
    /// <param name="errForMenuItem">Признак ошибки при попытке вызвать пункт меню программы.</param>
    /// <returns>True, если лицензия подлинная; иначе - false.</returns>
    private bool IsValidLicense(bool errForMenuItem)
    {
      // The extra text is appended only when the check was triggered by choosing a menu item,
      // telling the user that item cannot be used.
      string menuMsg = errForMenuItem ?
        "\r\nРабота с выбранным пунктом меню невозможна.\r\nОбратитесь к системному технологу ИПО." :
        "";

      try
      {
        using (IPOContext ctx = new IPOContext())
        {
          LICENSE_ITEM row = ctx.LICENCE_ITEMS.FirstOrDefault();
          if (row == null)
          {
            DialogFactory.ShowWarning("Данный экземпляр ИПО не лицензирован!");

            return false;
          }

          // Empty UNP or key is rejected before calling CheckLicense, which would otherwise
          // receive them and Trim a null key.
          string UNP = row.UNP;
          string key = row.KeyValue;
          if (string.IsNullOrEmpty(UNP) || string.IsNullOrEmpty(key))
          {
            DialogFactory.ShowWarning("Данный экземпляр ИПО не лицензирован." + menuMsg);

            return false;
          }

          if (row.EndDate < DateTime.Today)
          {
            DialogFactory.ShowWarning("Лицензия ИПО просрочена." + menuMsg);

            return false;
          }

          // Only the key is trimmed; UNP, end date and the user limit as a string are passed
          // unchanged.
          bool isLicenseValid = LicenseGenerator.CheckLicense(row.UNP, row.EndDate, row.MaxUsersCount.ToString(), row.KeyValue.Trim());

          if (!isLicenseValid)
          {
            DialogFactory.ShowWarning("Лицензия ИПО недействительна." + menuMsg);

            return false;
          }

          // Проверка количества созданных пользователей.
          int usersCount = ctx.IPO_USERS.Count(x => x.IsDeleted == false);
          // Only users not marked deleted count against the licence limit; equal to the limit is
          // allowed.
          if (usersCount > row.MaxUsersCount)
          {
            DialogFactory.ShowWarning("В ИПО пользователей создано больше, чем разрешено лицензией." + menuMsg);
            return false;
          }
        }
      }
      catch(Exception ex)
      {
        // Any database or check failure counts as an invalid licence.
        DialogFactory.ShowError($"Ошибка при проверке лицензии: {ex.Message}");

        return false;
      }

      return true;
    }

    /// <summary>
    /// Активация отображения выбранного в магнитном меню пункта посредством добавления/передачи в него на/пользовательского контрола с настройками и обработкой показа.
    /// </summary>
    private void ActivateSelectedModeUC()
    {
      if (_viewModel.SelectedMode != null)
        InitControlBySelectedMode(_viewModel.SelectedMode.Kind);
    }

    /// <summary>
    /// Производит инициализацию выбранного режима.
    /// </summary>
    /// <param name="selectedMode">Выбранный с помощью магнитного меню режим.</param>
    private void InitControlBySelectedMode(TargetModeKind selectedMode)
    {
      // Если пытаются выбрать тот же режим - ничего не делаем.
      if (selectedMode == _previousMode)
        return;

      // Останавливаем все операции в текущей вкладке, если в ней есть такая функциональность.
      if (_activeModeUC?.DataContext is IStopTabOperations vm)
        vm.StopOperations();

      // hasError suppresses the data refresh at the end; hasSelected skips the leave check when
      // the licence check already rolled back the selection.
      bool hasError = false;
      bool hasSelected = true;
      // Проверка корректности лицензии только на нужных режимах работы программы.
      if (selectedMode == TargetModeKind.tm_020_DELOS ||
          selectedMode == TargetModeKind.tm_030_VNOPS ||
          selectedMode == TargetModeKind.tm_040_PSOPS ||
          selectedMode == TargetModeKind.tm_050_UPLOD ||
          selectedMode == TargetModeKind.tm_060_HISTR
        )
      {
        if (!IsValidLicense(true))
        {
          // Reverting to _previousMode and reselecting it in the view model keeps the menu and the
          // shown tab in sync; if _previousMode is Unknown, GetModeType later throws.
          selectedMode = _previousMode;
          _viewModel.SelectMode(selectedMode);
          hasSelected = false;
          hasError = true;
        }
      }

      // Запрет перехода на новую вкладку, если текущий режим не позволяет его покинуть.
      if (hasSelected && _activeModeUC is IModeLeaveController ic2)
      {
        if (!ic2.CanSwitchToAnotherMode(out string msg))
        {
          DialogFactory.ShowInfo(msg, "Информация");

          selectedMode = _previousMode;
          _viewModel.SelectMode(selectedMode);
          hasError = true;
        }
      }

      // Признак создания экземпляра режима при текущем вызове.
      bool isNewModeCreated = false;

      // Показ контрола.
      if (_modesControls.ContainsKey(selectedMode))
      // Если выбранный режим уже был инициализирован ранее.
      {
        _activeModeUC = _modesControls[selectedMode];
      }
      else
      // Если выбранный режим был выбран в текущем сеансе работы первый раз.
      {
        // Получить тип, соответствующий выбранному режиму.
        Type modeType = GetModeType(selectedMode);

        // Создания экземпляра требуемого режима (вкладки).
        try
        {
          // Mode controls are created once and cached in _modesControls; later selections reuse
          // the same instance and its state.
          _activeModeUC = (UserControl)Activator.CreateInstance(modeType);
          isNewModeCreated = true;
        }
        catch (Exception ex)
        {
          DialogFactory.ShowError(ex.Message, "Ошибка инициализации режима");
          // Returning here leaves _previousMode unchanged, so selecting the same mode again
          // retries creation.
          return;
        }


        // Добавление его в коллекцию.
        _modesControls.Add(selectedMode, _activeModeUC);

        // Добавление его в область работы с режимом - в mainGrid.
        mainGrid.Children.Add(_activeModeUC);
      }

      // Цикл по коллекции пользовательских контролов, представляющих собойе вкладки, и скрытие всех их режимов.
      foreach (var uc in _modesControls.Values)
        uc.Visibility = Visibility.Hidden;

      // Установка видимости для выбранного контрола.
      _activeModeUC.Visibility = Visibility.Visible;

      // Сохранение выбранного режима как предыдущего режима.
      _previousMode = selectedMode;

      // Очищаем статусную строку.
      ClearStatusText();

      // Обновление данных в ранее созданном режиме.
      if (!hasError && _activeModeUC.DataContext is IUpdate vm1)
        if (!isNewModeCreated) vm1.Update();
    }

    /// <summary>
    /// Получает тип (класс), соответствующий выбранному режиму.
    /// </summary>
    /// <returns></returns>
    private Type GetModeType(TargetModeKind selectedMode)
    {
      switch (selectedMode)
      {
        case TargetModeKind.tm_000_INFOR:
          return typeof(Tab000_AboutApplicationUC);
        case TargetModeKind.tm_010_NASTR:
          return typeof(Tab010_ApplicationSettingsUC);
        case TargetModeKind.tm_020_DELOS:
          return typeof(Tab020_PreparationOfCasesUC);
        case TargetModeKind.tm_030_VNOPS:
          return typeof(Tab030_InnerInventoriesUC);
        case TargetModeKind.tm_040_PSOPS:
          return typeof(Tab040_PsoManagementUC);
        case TargetModeKind.tm_050_UPLOD:
          return typeof(Tab050_TransferingToAisUC);
        case TargetModeKind.tm_060_HISTR:
          return typeof(Tab060_TransferMonitoringUC);
        case TargetModeKind.tm_070_SYSPR:
          return typeof(Tab070_SystemParametersUC);
        case TargetModeKind.tm_080_USERS:
          return typeof(Tab080_UserManagementUC);
        case TargetModeKind.tm_090_SPRAV:
          return typeof(Tab090_DictionariesUC);
        default:
          // Every TargetModeKind that can be selected must have a case here, otherwise creating
          // its tab throws.
          throw new Exception($"Отсутствует обработка для '{selectedMode}'.");
      }
    }

    /// <summary>
    /// Очистка в статус-строке информации о количестве записей, с которыми работает пользователь.
    /// </summary>
    public void ClearStatusText()
    {
      statusLabel.Content = null;
    }

    /// <summary>
    /// Изменение статусной информации в окне.
    /// </summary>
    /// <param name="msg">Статусное сообщение.</param>
    public void SetStatusText(string msg)
    {
      statusLabel.Content = msg;
    }

    #endregion

    #region Обработчики событий

    /// <summary>
    /// Обработчик события, которое возникает при изменения выделения в ListView с указанием пунктов магнитного меню.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void menuListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Selection changes made by SelectMode during rollback also reach here; the equal-mode check
      // in InitControlBySelectedMode stops the repeat.
      ActivateSelectedModeUC();
    }

    /// <summary>
    /// Обработка события закрытия формы - уничтожение объектов и закрытие соединений с внешними ресурсами.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Window_Closing(object sender, CancelEventArgs e)
    {
      // The async method is not awaited, so closing is not cancelled or delayed; shutdown happens
      // when ProcessExitAsync reaches its end.
      ProcessExitAsync();
    }

    /// <summary>
    /// Процесс завершения работы при закрытии приложения.
    /// </summary>
    private async void ProcessExitAsync()
    {
      // Удаление записи о подключении пользователя к БД как только закрывается приложение.
      if (DatabaseLogic.IsCurrentUserAuthorized)
        DatabaseLogic.RemoveUserActions(DatabaseLogic.CurrentUserId);

      // Остановка логгера для записи информации о работе пользователя в ИС.
      UserActivitySpy.StopLogging();

      WaitWindow waitWind = new WaitWindow("Завершение работы ИПО АИС...");
      waitWind.Show();

      // StopSenderTask busy-waits for the sender to finish, so it runs on a worker thread to keep
      // the wait window responsive.
      await Task.Run(() => StopSenderTask());

      waitWind.Close();

      // The crypto provider is disconnected only after the sender has stopped, since sending may
      // still need it.
      EdCryptoW.CryptAPI.Avest.AvConnector.Disconnect();

      // Закрытие журнально-регистрационных файлов.
      CloseTraceLogs();

      // Закрытие приложения.
      Application.Current.Shutdown();
    }

    /// <summary>
    /// Закрытие журнально-регистрационных файлов.
    /// </summary>
    private static void CloseTraceLogs()
    {
      // Запись информации в файлы о завершении работы приложения.
      InnInvLogger.Instance.Write($"Завершение работы ИПО_АИС");
      TraceLogger.Instance.Write($"Завершение работы ИПО_АИС");
      SenderLogger.Instance.Write($"Завершение работы ИПО_АИС");
      PsoLogger.Instance.Write($"Завершение работы ИПО_АИС");
      CommandLogger.Instance.Write($"Завершение работы ИПО_АИС");
    }

    /// <summary>
    /// The loop spins until PacketAutoSender.IsWorking turns false and never gives up, so exit
    /// waits as long as the last packet takes.
    /// </summary>
    private void StopSenderTask()
    {
      try
      {
        // Остановка потока, в котором выполняется обработка пакетов.
        PacketAutoSender.Stop();

        // Ждем, пока таск не перестанет быть работоспособной (те дойдет исполнение до конца).
        while (PacketAutoSender.IsWorking) { }
      }
      catch (Exception ex)
      {
        DialogFactory.ShowError(ex.Message);
      }
    }

    /// <summary>
    /// Обработка события однократного нажатия левой кнопки мыши по элементу TextBlock в подвале окна; открывает папку журналов.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Label_MouseUp(object sender, MouseButtonEventArgs e)
    {
      // Opens the log folder in the shell; Process.Start throws if the folder does not exist.
      Process.Start(AppFolders.Folder_LOGS);
    }

    /// <summary>
    /// Обработчик события, которое срабатывает при загрузке окна. 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // The menu is shown only after first-run processing returns, including when it returned
      // early after requesting shutdown.
      await FirstRunProcessingAsync();

      btnExpand.Visibility = Visibility.Visible;
      menuListView.Visibility = Visibility.Visible;
    }

    #endregion

  }
}
