using System;
using System.Windows;
using EdExtensions;
using EdUpdater;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Loggers;
using System.Reflection;
using System.Windows.Markup;
using System.Globalization;
using System.Threading;

namespace SolteTia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Именованный мьютекс.
        /// </summary>
        private System.Threading.Mutex _mutex;

        /// <summary>
        /// The culture is set before base.OnStartup, so the Startup handler and the main window
        /// already use ru-RU.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            CultureInfo ci = new CultureInfo("ru-RU");
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
            // The defaults also give threads created later the ru-RU culture, not only the UI
            // thread.
            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
            // WPF bindings format by the element Language, not the thread culture, so this makes
            // dates and numbers in the UI follow ru-RU. Metadata may be overridden only once per
            // process.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            base.OnStartup(e);
        }

        /// <summary>
        /// Метод обработки события на запуск приложения.
        /// </summary>
        private void App_Startup(Object sender, StartupEventArgs e)
        {
            // Despite its name, the check returns true when this is the first copy, so the warning
            // shows only for a second copy.
            if (!IsAnotherCopyRunning())
            {
                DialogFactory.ShowWarning("ИПО «Электронное ДЕЛО – АИС Ведомственный архив» уже запущено. Повторный запуск приложения невозможен.", "Предупреждение");
                Application.Current.Shutdown();
                return;
            }
            LogManager.SetEnableTraceLog(true); // включим TraceLogger
            // HomeDir is set before the arguments are read, so -homedir can override it.
            AppFolders.HomeDir = AppDomain.CurrentDomain.BaseDirectory; // Определяем начальный путь, установленного приложения.

            // Arguments run before the folders are set up and the settings are read, so -homedir
            // and the modes take effect there.
            ParseArguments(e.Args); // Разбор аргументов запуска приложения.
            AppFolders.UpdateDirectories();
            AppFolders.ClearTemp();
            IniSettingsReaderWriter.ReadFromFile();  // Чтение конфигурационных настроек приолжения и их применение.
            // Регистрация события на полную обработку возможных ошибок приложения.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(App_UnhandledException);
            SetVersion(); // Получение версии приложения.
        }
        /// <summary>
        /// Метод обработки аргументов запуска приложения.
        /// </summary>
        /// <param name="appArgs"></param>
        private void ParseArguments(string[] appArgs)
        {
            // Arguments are handled in order; -dbmaster stops the scan, so anything after it is
            // ignored.
            Prog.IsRun = true;
            foreach (var arg in appArgs)
            {
                if (arg.EqualsIgnoreCase("-dbmaster"))  // Модуль запущен с компьютера администратора БД.
                {
                    AppVariables.IsInDbMasterMode = true;
                    break;
                }
                if (arg.EqualsIgnoreCase("-update"))
                {
                    // -update exits the process in every case, so the main window never opens.
                    try { ProcessUpdate(); }
                    catch (Exception ex) { EdMessageBox.ShowError(ex.Message, "Ошибка"); }
                    Environment.Exit(0);
                    break;
                }
                if (arg.EqualsIgnoreCase("-devMode")) // Модули запущен в режиме для разработчиков.
                {
                    AppVariables.IsDevMode = true;
                    continue;
                }
                // A case-sensitive substring match; a missing '=' or a non-number value throws.
                if (arg.Contains("-aisTimeOutSec")) // время, после которого  Веб-сервер кабинета сбрасывает соединение с бд в случае бездействия.
                {
                    string[] args = arg.Split('=');
                    AppVariables.AisTimeOutSec = int.Parse(args[1]);
                    continue;
                }
                if (arg.ContainsIgnoreCase("-homedir")) // Установить начальный каталог работы приложения.
                {
                    string[] args = arg.Split('=');
                    // A path with no '=', an extra '=', or a missing folder is silently ignored.
                    if (args.Length == 2 && System.IO.Directory.Exists(args[1]))
                    {
                        AppFolders.HomeDir = args[1];
                    }
                    continue;
                }
            }
        }
        /// <summary>
        /// Обновление модуля.
        /// </summary>
        private void ProcessUpdate()
        {
            UpdateManager updateManager = new UpdateManager(AppForUpdate.Ais, Assembly.GetExecutingAssembly(), true, null);
            if (!updateManager.IsUpdateAvail)
            {
                EdMessageBox.ShowInfo("У вас актуальная версия ИПО АИС.", "Информация");
                return;
            }
            // When the download returns false, no message is shown.
            if (updateManager.DownloadUpdate()) // Обновление успешно завершено
            {
                EdMessageBox.ShowInfo("Обновление успешно завершено. Перезапустите модуль.", "Информация");
            }
        }
        /// <summary>
        /// Устанавливает версию приложения. 
        /// </summary>
        private void SetVersion()
        {
            // The version is read from the running executable file; only the major and minor parts
            // are kept, e.g. 2.5.
            string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.FriendlyName);
            System.Diagnostics.FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
            string version = $"{versionInfo.ProductMajorPart}.{versionInfo.ProductMinorPart}";
            AppVariables.SysVersion = version;
        }
        /// <summary>
        /// Возвращает true, если другая копия приложения ещё не запущена (именованный мьютекс создан впервые).
        /// </summary>
        /// <returns></returns>
        private bool IsAnotherCopyRunning()
        {
            // The mutex name comes from the current directory, so copies started from different
            // directories do not block each other.
            string appKey = Environment.CurrentDirectory.Replace("\\", "0");
            // имя именованный мьютекса должно начинаться с заглавной
            appKey = appKey.Substring(0, 1).ToUpper() + appKey.Substring(1, appKey.Length - 1);
            bool doesItExist;
            // The mutex is kept in a field so it stays owned while the application runs.
            _mutex = new Mutex(true, appKey, out doesItExist);
            return doesItExist;
        }

        private void App_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception error = e.ExceptionObject as Exception;
            // Non-Exception objects are ignored; the process still ends after the handler runs.
            if (error != null)
            {
                TraceLogger.Instance.Write(error, "App_UnhandledException");
                DialogFactory.ShowUnhandledException(error, "Исключение");
            }
        }
    }
}
