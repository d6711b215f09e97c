/*
 * Holds the paths of the working settings file and its backup copy in the home folder, fixed once
 * by the static constructor, together with the current settings model, which
 * ReloadSettingsFromFile replaces with a fresh read.
 */
using System;
using System.IO;

using SolteTia.Constants;

namespace SolteTia
{
    static class IniSettingsHelper
    {
        #region Статические методы

        static IniSettingsHelper()
        {
            IniWorkFilePath = Path.Combine(AppFolders.HomeDir, "SOLTETIA.ini");
            IniBackFilePath = Path.Combine(AppFolders.HomeDir, "SOLTETIA.ini.bak");
        }

        #endregion
        #region Статические и публичные свойства

        public static String IniWorkFilePath { get; }
        public static String IniBackFilePath { get; }
        public static IniSettingsModel IniSettings { get; set; }

        #endregion

        #region Публичные методы

        public static Boolean IniFileExists()
        {
            // True if either copy exists, since reading can restore the working file from the
            // backup.
            return File.Exists(IniWorkFilePath) || File.Exists(IniBackFilePath);
        }

        public static void ReloadSettingsFromFile()
        {
            IniSettings = IniSettingsReaderWriter.ReadFromFile();
        }

        #endregion
    }
}
