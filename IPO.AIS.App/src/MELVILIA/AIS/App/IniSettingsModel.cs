/*
 * Holds the application's INI settings for the IPO database, the Delo (SED) connection and UI
 * options, and loads them through SharpConfig. LoadFromIniFile reads the Settings section of the
 * work file; if that is missing, it reads the backup file and copies it to the work path. When
 * neither file exists, a default model is written first. Stored passwords are decrypted after
 * mapping; a password that fails to decrypt is blanked after dialogs. Loading also initialises the
 * Delo provider and passes the web user password to NomenclChanger.
 */
using System;
using System.IO;
using EdDelo;
using MELVILIA.AIS.App.ViewModels;
using SharpConfig;
using SolteTia.LG;
using SolteTia.CommonUI;
using SolteTia.TelleNor;

namespace MELVILIA.AIS.App
{
    public sealed class IniSettingsModel : BaseViewModel
    {
        private string _IPO_Base;
        private string _ipoPassword;
        private string _sedPassword;

        /// <summary>
        /// These are the defaults of a new model, and they are what gets written when no INI file
        /// exists yet.
        /// </summary>
        public IniSettingsModel()
        {
            NotificationShowTime = 1;
            CheckForUpdatesOnStartup = false;
            FontPath = @"C:\Windows\Fonts\times.ttf";
            SED_WebUserPassword = "web_user";
        }

        public string IPO_Server { get; set; }

        public string IPO_Base
        {
            get => this._IPO_Base;
            // Set directly, without SetPropertyCustom, unlike the password properties.
            set => _IPO_Base = value;
        }

        public string IPO_Login { get; set; }

        public string IPO_Password
        {
            get => this._ipoPassword;
            set => SetPropertyCustom(ref _ipoPassword, value);
        }

        public bool MinimizeMainMenu { get; set; }

        public bool GetOnlyPrivateCerts { get; set; }

        /// <summary>
        /// Same value as IPO_Base. The owner's login is the database name, which matches the owner
        /// check in DatabaseLogic.
        /// </summary>
        public string IPO_DBOwnerName { get => IPO_Base; }
        
        public string SED_Server { get; set; }

        public string SED_Owner { get; set; }

        public string SED_Login { get; set; }

        public string SED_Password
        {
            get => this._sedPassword;
            set => SetPropertyCustom(ref _sedPassword, value);
        }

        public int NotificationShowTime { get; set; }

        public bool SED_UseOfficeINI { get; set; }

        /// <summary>
        /// Password of the owner's web user, through which a case is closed or opened directly in the Delo database.
        /// </summary>
        public string SED_WebUserPassword { get; set; }

        public bool CheckForUpdatesOnStartup { get; set; }

        public string FontPath { get; set; }

        public static IniSettingsModel LoadFromIniFile()
        {
            IniSettingsModel settings = null;
            Configuration configuration = null;

            // When neither file is present, default settings are written before anything is read.
            if (!File.Exists(IniSettingsHelper.IniWorkFilePath) && !File.Exists(IniSettingsHelper.IniBackFilePath))
            {
                configuration = new Configuration();
                settings = new IniSettingsModel();
                IniSettingsReaderWriter.WriteToIni(settings, false);
            }

            if (File.Exists(IniSettingsHelper.IniWorkFilePath))
            {
                configuration = Configuration.LoadFromFile(IniSettingsHelper.IniWorkFilePath);
            }
            else
            {
                if (File.Exists(IniSettingsHelper.IniBackFilePath))
                {
                    configuration = Configuration.LoadFromFile(IniSettingsHelper.IniBackFilePath);
                    // Recreates the work file from the backup, so later loads read the work file.
                    File.Copy(IniSettingsHelper.IniBackFilePath, IniSettingsHelper.IniWorkFilePath);
                }
            }

            // Fields are mapped from the Settings section. Passwords arrive as stored and are
            // decrypted in place below.
            settings = configuration["Settings"].ToObject<IniSettingsModel>();
            try
            {
                settings.IPO_Password = Encrypter.Decript(settings.IPO_Password);
            }
            catch (Exception e)
            {
                // On failure, the exception text is shown, then a warning, and the password is
                // blanked so loading continues.
                DialogFactory.ShowError(e.Message);
                DialogFactory.ShowWarning("Не удалось декодировать пароль пользователя ИПО.");
                settings.IPO_Password = string.Empty;
            }

            try
            {
                settings.SED_Password = Encrypter.Decript(settings.SED_Password);
            }
            catch (Exception e) 
            {
                DialogFactory.ShowError(e.Message);
                DialogFactory.ShowWarning("Не удалось декодировать пароль пользователя СЭД.");
                settings.SED_Password = string.Empty;
            }

            try
            {
                settings.SED_WebUserPassword = Encrypter.Decript(settings.SED_WebUserPassword);
            }
            catch
            {
                // A file without the web user's password keeps the plain default.
            }

            // The Delo provider is made here, before the first connections. The login these settings
            // describe (server and owner or office.ini, Standard/AD) is the Delo database through its API.
            DeloProviderHolder.Init(DeloApiKind.Eapi);
            NomenclChanger.WebUserPassword = settings.SED_WebUserPassword;

            return settings;
        }

        #region Utilities

        /// <summary>
        /// Example: 'IPO' gives 'IPO_user'; null or empty gives null.
        /// </summary>
        public static string GetSystemLogin(string dbName) => string.IsNullOrEmpty(dbName) ? null : $"{dbName}_user";


        #endregion

        #region Computes 

        /// <summary>
        /// DatabaseLogic uses this login with SystemPassword for existence checks, version checks
        /// and admin SQL.
        /// </summary>
        public string IPO_SystemLogin => GetSystemLogin(IPO_Base);

        #endregion
    }
}
