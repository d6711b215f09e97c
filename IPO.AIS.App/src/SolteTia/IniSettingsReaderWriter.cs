/*
 * Reads and writes the application settings as an ini file through SharpConfig, keeping a working
 * file and an identical backup that are both marked read-only between saves. Reading falls back to
 * the backup and restores the working file from it. On the very first run it asks the user which
 * document-server API to use and saves a new file before loading. Passwords are encrypted on save
 * and decrypted on read, and every read also initialises DeloProviderHolder from the chosen API.
 */
using System;
using System.IO;
using System.Windows;
using EdDelo;
using EdExtensions;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.TelleNor;
using SolteTia.LG;
using SharpConfig;

namespace SolteTia
{
    public static class IniSettingsReaderWriter
    {
        #region Константы

        /// <summary>
        /// Model properties live in the Settings section; SoftwareInfo holds only the version
        /// written on save and is never read back here.
        /// </summary>
        const String s_Settings = "Settings";
        const String s_SoftwareInfo = "SoftwareInfo";

        #endregion

        #region Публичные методы

        public static IniSettingsModel ReadFromFile()
        {
            IniSettingsModel Model = null;
            Configuration config = null;

            // First run: a file is written at once from a default model plus the user's answer, so
            // the load below finds the working file; cancelling the question throws out of this
            // method.
            if (!File.Exists(IniSettingsHelper.IniWorkFilePath) && !File.Exists(IniSettingsHelper.IniBackFilePath))
            {
                //P.S. Если не нашлось файла настроек, то спросим у пользователя, работаем ли мы с СЭД 24.3.
                config = new Configuration();
                Model = new IniSettingsModel();
                Model.SedDbApi = AskToGraf(); //Kludge (Грязный хак)
                SaveToFile(Model, false);
            }

            if (File.Exists(IniSettingsHelper.IniWorkFilePath))
            {
                // The working file wins when both exist; the backup is used only when the working
                // file is missing.
                config = Configuration.LoadFromFile(IniSettingsHelper.IniWorkFilePath);
            }
            else
            {
                if (File.Exists(IniSettingsHelper.IniBackFilePath))
                {
                    config = Configuration.LoadFromFile(IniSettingsHelper.IniBackFilePath);
                    //NOTE: Восстанавливаем основной файл из файла-копии,
                    //в случае, если основной файл был удален по неизвестной причине.
                    File.Copy(IniSettingsHelper.IniBackFilePath, IniSettingsHelper.IniWorkFilePath);
                }
            }

            // Settings keys are mapped onto IniSettingsModel properties; the model built in the
            // first-run branch is replaced by this one read back from disk.
            Model = config[s_Settings].ToObject<IniSettingsModel>();

            #region Учитываем пользователей, которые до этого не сохраняли пароль зашифрованным.

            try
            {
                // Stored passwords are expected to be encrypted; a value that fails to decrypt is
                // reported and cleared, so the user has to enter it again, and the next save
                // stores it encrypted.
                Model.IPO_Password = Encrypter.Decript(Model.IPO_Password);
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.GetRootMessage(), "Ошибка");
                DialogFactory.ShowWarning("Не удалось декодировать пароль пользователя ИПО.", "Предупреждение");
                Model.IPO_Password = String.Empty;
            }

            try
            {
                Model.SED_Password = Encrypter.Decript(Model.SED_Password);
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.GetRootMessage(), "Ошибка");
                DialogFactory.ShowWarning("Не удалось декодировать пароль пользователя СЭД.", "Предупреждение");
                Model.SED_Password = String.Empty;
            }

            #endregion

            //NOTE: Нужно учесть пользователей, которые перешли на ИПО 3.0, но до этого у кого-то были настройки из ИПО 2.0.
            if (Model.SedDbApi == DbApi.None)
            {
                // A missing API choice becomes Rest and is saved at once; SaveToFile starts from
                // an empty configuration and re-encrypts the passwords decrypted above.
                Model.SedDbApi = DbApi.Rest;
                SaveToFile(Model, false);
            }

            #region Установка API

            // DeloProviderHolder must be initialised before any file request to the document server; only Rest
            // selects the Server kind, every other value selects Rx24.
            if (Model.SedDbApi == DbApi.Rest)
                DeloProviderHolder.Init(DeloApiKind.Server);
            else
                DeloProviderHolder.Init(DeloApiKind.Rx24);

            #endregion

            return Model;
        }

        #region AskToGraf

        static DbApi AskToGraf()
        {
            // Yes maps to Rx24 and No to Rest; Cancel, or closing the box, returns
            // MessageBoxResult.Cancel and ends in a plain Exception.
            var result = MessageBox.Show(
                "Для взаимодействия с ИПО используется СЭД \"Электронное ДЕЛО\" версии 24.3 и выше?" +
                "\r\n\r\n" +
                "[Да] - СЭД 24.3 и выше\r\n" +
                "[Нет] - СЭД 22.2 и ниже\r\n" +
                "[Отмена] - Закрыть ИПО",
                "Запрос",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                return DbApi.Rx24;
            }
            else if (result == MessageBoxResult.No)
            {
                return DbApi.Rest;
            }
            else
                throw new Exception();
        }
        #endregion

        /// <summary>
        /// Both files are left read-only after each save, so their attributes are reset to Normal
        /// first or the writes would fail. With needReload the working file is loaded first and
        /// keys not set below keep their values, which requires that file to exist; otherwise any
        /// key outside this list is dropped.
        /// </summary>
        public static void SaveToFile(IniSettingsModel Model, Boolean needReload)
        {
            #region Подготовка
            //NOTE: На случай, если пользователь ребутнул машину.
            if (File.Exists(IniSettingsHelper.IniWorkFilePath))
                File.SetAttributes(IniSettingsHelper.IniWorkFilePath, FileAttributes.Normal);

            if (File.Exists(IniSettingsHelper.IniBackFilePath))
                File.SetAttributes(IniSettingsHelper.IniBackFilePath, FileAttributes.Normal);

            Configuration config;

            if (needReload)
                config = Configuration.LoadFromFile(IniSettingsHelper.IniWorkFilePath);
            else
                config = new Configuration();

            #endregion

            #region Заполнение параметров

            SetValue(config, s_Settings, "IPO_Server", SettingValueType.StringValue, Model.IPO_Server);
            SetValue(config, s_Settings, "IPO_Server", SettingValueType.StringValue, Model.IPO_Server);
            SetValue(config, s_Settings, "IPO_Base", SettingValueType.StringValue, Model.IPO_Base);
            SetValue(config, s_Settings, "IPO_Login", SettingValueType.StringValue, Model.IPO_Login);
            // Passwords are stored encrypted, as string values.
            SetValue(config, s_Settings, "IPO_Password", SettingValueType.StringValue, Encrypter.Encrypt(Model.IPO_Password ?? ""));

            SetValue(config, s_Settings, "MinimizeMainMenu", SettingValueType.BoolValue, Model.MinimizeMainMenu);
            SetValue(config, s_Settings, "NotificationShowTime", SettingValueType.IntValue, Model.NotificationShowTime);

            SetValue(config, s_Settings, "CheckForUpdatesOnStartup", SettingValueType.BoolValue, Model.CheckForUpdatesOnStartup);

            SetValue(config, s_Settings, "SED_Server", SettingValueType.StringValue, Model.SED_Server);
            SetValue(config, s_Settings, "SED_Owner", SettingValueType.StringValue, Model.SED_Owner);
            SetValue(config, s_Settings, "SED_Login", SettingValueType.StringValue, Model.SED_Login);
            // A null password is stored as the encryption of an empty string.
            SetValue(config, s_Settings, "SED_Password", SettingValueType.StringValue, Encrypter.Encrypt(Model.SED_Password ?? ""));
            SetValue(config, s_Settings, "SED_UseOfficeINI", SettingValueType.BoolValue, Model.SED_UseOfficeINI);

            SetValue(config, s_Settings, "FontPath", SettingValueType.StringValue, Model.FontPath);

            // The enum is stored through its ToString text.
            SetValue(config, s_Settings, "SedDbApi", SettingValueType.StringValue, Model.SedDbApi);

            // Records the running application version under SoftwareInfo on every save.
            SetValue(config, s_SoftwareInfo, "Version", SettingValueType.StringValue, AppVariables.SysVersion);

            #endregion

            #region Сохранение

            // The same configuration goes to both paths, so after any save the backup mirrors the
            // working file.
            config.SaveToFile(IniSettingsHelper.IniWorkFilePath);
            config.SaveToFile(IniSettingsHelper.IniBackFilePath);

            //P.S. Вернём защиту от записи.
            if (File.Exists(IniSettingsHelper.IniWorkFilePath))
                File.SetAttributes(IniSettingsHelper.IniWorkFilePath, FileAttributes.ReadOnly);

            if (File.Exists(IniSettingsHelper.IniBackFilePath))
                File.SetAttributes(IniSettingsHelper.IniBackFilePath, FileAttributes.ReadOnly);

            #endregion
        }

        /// <summary>
        /// Creates the section and key when missing, then writes through the typed setter chosen by
        /// valueType. Null becomes an empty string for StringValue; for IntValue and BoolValue the
        /// value must be a boxed Int32 or Boolean, otherwise the unboxing cast throws.
        /// </summary>
        static void SetValue(Configuration config, String section, String settingName, SettingValueType valueType, Object value)
        {
            if (!config.Contains(section)) config.Add(section);
            if (!config[section].Contains(settingName)) config[section].Add(settingName);

            switch (valueType)
            {
                case SettingValueType.StringValue: config[section][settingName].StringValue = value?.ToString() ?? ""; break;
                case SettingValueType.IntValue:    config[section][settingName].IntValue = (Int32)value; break;
                case SettingValueType.BoolValue:   config[section][settingName].BoolValue = (Boolean)value; break;
            }
        }

        #endregion
    }
}
