/*
 * Holds the INI file paths and the loaded settings, and reloads them while keeping the certificate
 * list in step with the GetOnlyPrivateCerts flag.
 */
namespace MELVILIA.AIS.App;

using System.IO;
using EdCryptoW.CryptAPI.Avest;
using SolteTia.Constants;
using Ookii.Dialogs.Wpf;


/// <summary>
/// Текущие настройки
/// </summary>
internal static class IniSettingsHelper
{
    static IniSettingsHelper()
    {
        // The paths are fixed once, at type initialization: HomeDir if it is set, else the
        // application base directory. Changing HomeDir later does not move them.
        if (string.IsNullOrEmpty(AppFolders.HomeDir))
        {
            IniWorkFilePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SOLTETIA.ini");
            IniBackFilePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "SOLTETIA.ini.bak");
        }
        else
        {
            IniWorkFilePath = Path.Combine(AppFolders.HomeDir, @"SOLTETIA.ini");
            IniBackFilePath = Path.Combine(AppFolders.HomeDir, @"SOLTETIA.ini.bak");
        }
    }

    public static string IniWorkFilePath { get; }
    public static string IniBackFilePath { get; }

    public static IniSettingsModel IniSettings { get; set; }

    /// <summary>
    /// Есть ли INI-файл
    /// </summary>
    public static bool IniFileExists()
    {
        // True if either the working file or its backup exists.
        return File.Exists(IniWorkFilePath) || File.Exists(IniBackFilePath);
    }

    public static void ReloadSettingsFromIniFile()
    {
        IniSettings = IniSettingsModel.LoadFromIniFile();
        // The flag is set before RefreshCertsList so the refreshed list follows the new setting.
        AvCertificates.GetOnlyPrivateCerts = IniSettings.GetOnlyPrivateCerts;
        AvCertificates.RefreshCertsList();
    }
}
