/*
 * Prepares and runs the start of the WPF application. OnStartup runs first: it sets the ru-RU
 * culture and picks the home folder, which can be changed with -homedir. It then sets the log
 * folder for NLog and deletes the temporary folders. Only after that does it call base.OnStartup,
 * which raises Startup. App_Startup has the Startup handler signature and does four things: it
 * stops a second instance through the named mutex held in _mutex, registers the
 * unhandled-exception dialog, handles -aisTimeOutSec, -dbmaster and -update, and stores the
 * product version. Both methods read the same e.Args, and each one only acts on its own options.
 */
using EdExtensions;
using SolteTia.Constants;

namespace MELVILIA.AIS.App
{
    /// ------------------------------------------------------------------------------------
    /// <summary>
    /// Приложение.
    /// </summary>
    /// ------------------------------------------------------------------------------------
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Holds the named mutex created in CheckSingleInstanceApp with initial ownership, so the
        /// name stays taken while this App object keeps the reference.
        /// </summary>
        private System.Threading.Mutex _mutex;

        /// ------------------------------------------------------------------------------------
        /// <summary>
        /// Событие возникает при запуске приложения.
        /// </summary>
        /// <param name="sender">Объект, инициировавший данное событие.</param>
        /// <param name="e">Параметры обработки события.</param>
        /// ------------------------------------------------------------------------------------
        private void App_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            // If a mutex with this name already exists, createNew came back false and this process
            // closes. The return below keeps the argument loop and SetVersion from running in the
            // instance being shut down.
            if (!CheckSingleInstanceApp())
            {
                SolteTia.CommonUI.DialogFactory.ShowWarning("ИПО «Электронное ДЕЛО – АИС Ведомственный архив» уже запущено. " +
                    "Повторный запуск приложения невозможен.", "Предупреждение");
                System.Windows.Application.Current.Shutdown();
                return;
            }
            // Registered only after the single-instance check passes. It shows a dialog for
            // unhandled exceptions on any thread of the domain.
            System.AppDomain.CurrentDomain.UnhandledException += AppDomCurDom_UnhandledException;

            // Each argument is handled inside its own try. A bad value shows a message box and the
            // loop moves on to the next argument.
            foreach (string opt in e.Args)
            {
                try
                {
                    // This is a case-sensitive substring match. For "-aisTimeOutSec=30", parts is
                    // {"-aisTimeOutSec", "30"}, so the value is 30. With no '=', parts[1] throws;
                    // with a non-number, int.Parse throws. Both errors are caught below.
                    if (opt.Contains("-aisTimeOutSec"))
                    {
                        string[] parts = opt.Split('=');

                        AppVariables.AisTimeOutSec = int.Parse(parts[1]);
                        continue;
                    }
                    if (opt.EqualsIgnoreCase("-dbmaster"))
                    {
                        AppVariables.IsInDbMasterMode = true;
                        continue;
                    }
                    if (opt.EqualsIgnoreCase("-update"))
                    {
                        // If ProcessUpdate returns true, the process ends at once with code 0 and
                        // the rest of startup is skipped. Otherwise startup goes on.
                        using (var updMan = new IpoUpdater.UpdateManager(IpoUpdater.AppForUpdate.ClientSolteTia, System.Reflection.Assembly.GetExecutingAssembly()))
                        {
                            if (updMan.ProcessUpdate())
                                System.Environment.Exit(0);
                        }
                        continue;
                    }
                } catch(System.Exception exc)
                {
                    System.Windows.MessageBox.Show(
                        "Ошибка обработки параметра коммандной строки " + opt + " (" + exc.Message + ").",
                        "Обработка параметров",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Hand);
                }
            }

            SetVersion();
        }
        
        /// ------------------------------------------------------------------------------------
        private void SetVersion ()
        {
            // Builds the path from the base folder and the domain's friendly name, so it relies on
            // that name being the executable's file name.
            var filename = System.IO.Path.Combine(
                System.AppDomain.CurrentDomain.BaseDirectory, System.AppDomain.CurrentDomain.FriendlyName);

            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(filename);

            var version = string.Format("{0}.{1}", info.ProductMajorPart, info.ProductMinorPart);
            AppVariables.SysVersion = version;
        }

        /// ------------------------------------------------------------------------------------
        /// <summary>
        /// Проверяет запуск ИПО, используя Mutex.
        /// </summary>
        /// ------------------------------------------------------------------------------------
        private bool CheckSingleInstanceApp()
        {
            // The key comes from the current working directory, so copies started from different
            // folders get different names and can run side by side. Backslashes are replaced
            // because Windows treats '\' in kernel object names as a namespace separator. Example:
            // "c:\apps\ais" becomes "c:0apps0ais", and the next line makes it "C:0apps0ais".
            var singleInstanceKey = System.Environment.CurrentDirectory.Replace("\\", "0");
            singleInstanceKey = singleInstanceKey.Substring(0, 1).ToUpper() + singleInstanceKey.Substring(1, singleInstanceKey.Length - 1);

            bool createNew;
            // Passing true requests initial ownership. createNew is false when another process
            // already created a mutex with this name.
            _mutex = new System.Threading.Mutex(true, singleInstanceKey, out createNew);
            return createNew;
        }

        /// ------------------------------------------------------------------------------------
        /// <summary>
        /// Разбор параметров запуска
        /// </summary>
        /// ------------------------------------------------------------------------------------
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {
            // The culture is set for this thread and as the default for new threads before any
            // window or formatting code runs.
            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo("ru-RU");
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = ci;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = ci;
            // Without this metadata override, WPF bindings format with en-US whatever the thread
            // culture is. This makes them use ru-RU.
            System.Windows.FrameworkElement.LanguageProperty.OverrideMetadata(typeof(System.Windows.FrameworkElement), new System.Windows.FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
            // The program's folder is the home folder unless -homedir= names another one.
            AppFolders.HomeDir = System.AppDomain.CurrentDomain.BaseDirectory;

            foreach (string opt in e.Args)
            {
                if (opt.EqualsIgnoreCase("-devMode"))
                {
                    AppVariables.IsDevMode = true;
                }

                else if (opt.ContainsIgnoreCase("-homedir"))
                {
                    // Expects "-homedir=path". A path that contains another '=' gives more than
                    // two parts and is ignored, as is a folder that does not exist. When several
                    // valid options are given, the last one wins.
                    string[] ar = opt.Split('=');
                    if (ar.Length == 2 && System.IO.Directory.Exists(ar[1]))
                    {
                        AppFolders.HomeDir = ar[1];
                    }
                }
            }
            // Must run after HomeDir has its final value and before the lines below, which read
            // the folders it derives.
            AppFolders.UpdateDirectories();
            // The loggers write their files under this LOGS folder (NLog.config), where ReportWindow
            // reads them.
            NLog.GlobalDiagnosticsContext.Set("LOGS", AppFolders.Folder_LOGS);
            // Both folders are cleared on every start and any error is swallowed. If deleting TEMP
            // throws, for example because it is missing or a file is in use, RCFILES is not
            // deleted on this start.
            try
            {
                System.IO.Directory.Delete(AppFolders.Folder_TEMP, true);
                System.IO.Directory.Delete(AppFolders.Folder_RCFILES, true);
            }
            catch(System.Exception)
            {
            }
            // Raises the Startup event, so everything above runs before App_Startup.
            base.OnStartup(e);
        }

        /// ------------------------------------------------------------------------------------
        private void AppDomCurDom_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object. A thrown object that is not an Exception shows
            // no dialog.
            var exception = e.ExceptionObject as System.Exception;
            if (exception != null)
                SolteTia.CommonUI.DialogFactory.ShowUnhandledException(exception, "Исключение.");
        }
    }
}
