/*
 * Maps IniSettingsModel to and from the Settings section of the working INI file. Reading uses
 * only the working file and decrypts the three password fields. Writing encrypts them, adds a
 * version under SoftwareInfo, refreshes the certificate list, saves the same content to the
 * working and backup files, and marks both read-only. SetValue creates missing sections and keys
 * before assigning typed values.
 */
namespace MELVILIA.AIS.App;

using System.IO;
using EdCryptoW.CryptAPI.Avest;
using SolteTia.Constants;
using SolteTia.LG;
using SharpConfig;

/// <summary>
/// Reads and writes the INI through SharpConfig, storing the passwords encrypted.
/// </summary>
public static class IniSettingsReaderWriter
{
    private const string s_Settings = "Settings";
    private const string s_SoftwareInfo = "SoftwareInfo";

    public static IniSettingsModel ReadFromIni()
    {
        var cfg = SharpConfig.Configuration.LoadFromFile(IniSettingsHelper.IniWorkFilePath);
        var res = cfg[s_Settings].ToObject<IniSettingsModel>();
        // A failing decryption skips the ones after it: if IPO_Password cannot be decrypted, the
        // SED passwords stay in their stored form.
        try
        {
            res.IPO_Password = Encrypter.Decript(res.IPO_Password);
            res.SED_Password = Encrypter.Decript(res.SED_Password);
            // A file without the web user's password keeps the plain default.
            res.SED_WebUserPassword = Encrypter.Decript(res.SED_WebUserPassword);
        }
        catch
        {
            // ignored
        }
        return res;
    }

    public static void WriteToIni(IniSettingsModel Model, bool needReload)
    {
        // Both files are made writable first, because the end of this method marks them read-only
        // and saving over a read-only file would fail.
        if (File.Exists(IniSettingsHelper.IniWorkFilePath))
            File.SetAttributes(IniSettingsHelper.IniWorkFilePath, FileAttributes.Normal);
        if (File.Exists(IniSettingsHelper.IniBackFilePath))
            File.SetAttributes(IniSettingsHelper.IniBackFilePath, FileAttributes.Normal);

        SharpConfig.Configuration cfg;

        // Reloading keeps other keys and sections already in the working file; a new configuration
        // holds only what is set below.
        if (needReload)
            cfg = SharpConfig.Configuration.LoadFromFile(IniSettingsHelper.IniWorkFilePath);
        else
            cfg = new SharpConfig.Configuration();

        SetValue(cfg, s_Settings, nameof(IniSettingsModel.IPO_Server), SettingValueType.StringValue, Model.IPO_Server);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.IPO_Server), SettingValueType.StringValue, Model.IPO_Server);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.IPO_Base), SettingValueType.StringValue, Model.IPO_Base);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.IPO_Login), SettingValueType.StringValue, Model.IPO_Login);
        // A null password is encrypted as an empty string.
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.IPO_Password), SettingValueType.StringValue,
            Encrypter.Encrypt(Model.IPO_Password == null ? "" : Model.IPO_Password));
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.MinimizeMainMenu), SettingValueType.BoolValue,
            Model.MinimizeMainMenu);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.NotificationShowTime), SettingValueType.IntValue,
            Model.NotificationShowTime);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.CheckForUpdatesOnStartup), SettingValueType.BoolValue,
            Model.CheckForUpdatesOnStartup);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.GetOnlyPrivateCerts), SettingValueType.BoolValue,
            Model.GetOnlyPrivateCerts);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.SED_Server), SettingValueType.StringValue, Model.SED_Server);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.SED_Owner), SettingValueType.StringValue, Model.SED_Owner);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.SED_Login), SettingValueType.StringValue, Model.SED_Login);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.SED_Password), SettingValueType.StringValue,
            Encrypter.Encrypt(Model.SED_Password == null ? "" : Model.SED_Password));
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.SED_UseOfficeINI), SettingValueType.BoolValue,
            Model.SED_UseOfficeINI);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.FontPath), SettingValueType.StringValue,
            Model.FontPath);
        SetValue(cfg, s_Settings, nameof(IniSettingsModel.SED_WebUserPassword), SettingValueType.StringValue,
            Encrypter.Encrypt(Model.SED_WebUserPassword == null ? "" : Model.SED_WebUserPassword));

        // Version goes in its own section, so ToObject in ReadFromIni never sees it.
        SetValue(cfg, s_SoftwareInfo, "Version", SettingValueType.StringValue,
            AppVariables.SysVersion);

        // The certificate list is refreshed before saving, so it follows the new flag even if a
        // save below throws.
        AvCertificates.GetOnlyPrivateCerts = Model.GetOnlyPrivateCerts;
        AvCertificates.RefreshCertsList();

        cfg.SaveToFile(IniSettingsHelper.IniWorkFilePath);
        // The backup gets the same content as the working file.
        cfg.SaveToFile(IniSettingsHelper.IniBackFilePath);

        // Read-only after saving; the next WriteToIni clears the attribute again.
        if (File.Exists(IniSettingsHelper.IniWorkFilePath))
            File.SetAttributes(IniSettingsHelper.IniWorkFilePath, FileAttributes.ReadOnly);
        if (File.Exists(IniSettingsHelper.IniBackFilePath))
            File.SetAttributes(IniSettingsHelper.IniBackFilePath, FileAttributes.ReadOnly);
    }

    private static void SetValue(SharpConfig.Configuration config, string section, string settingName,
        SettingValueType valueType, object value)
    {
        // Missing sections and keys are created, so a fresh configuration, or an older file
        // without a newer setting, can still be written.
        if (!config.Contains(section))
            config.Add(section);
        if (!config[section].Contains(settingName))
            config[section].Add(settingName);

        switch (valueType)
        {
            case SettingValueType.StringValue:
                // Null values are written as empty strings.
                config[section][settingName].StringValue = value?.ToString() ?? "";
                break;
            case SettingValueType.IntValue:
                // Unboxing needs a boxed int or bool; another type throws InvalidCastException and
                // null throws NullReferenceException.
                config[section][settingName].IntValue = (int)value;
                break;
            case SettingValueType.BoolValue:
                config[section][settingName].BoolValue = (bool)value;
                break;
        }
    }
}
