/*
 * Checks or opens the connection to the SED system through the static EosDeloConnectionManager.
 * The check can use the connection settings from the shared INI settings or settings passed in by
 * the caller. Both overloads connect first and then report the manager's shared connection state.
 */
using System;
using System.Threading.Tasks;
using SolteTia.Loggers;

namespace SolteTia
{
    public static class SedConnector
    {
        /// <summary>
        /// Reads the five connection values from IniSettingsHelper.IniSettings on every call, so
        /// changes to the settings take effect on the next check.
        /// </summary>
        public static async Task<bool> CheckConnection()
        {
            string server = IniSettingsHelper.IniSettings.SED_Server;
            string owner = IniSettingsHelper.IniSettings.SED_Owner;
            string login = IniSettingsHelper.IniSettings.SED_Login;
            string password = IniSettingsHelper.IniSettings.SED_Password;
            bool useOfficeINI = IniSettingsHelper.IniSettings.SED_UseOfficeINI;

            bool result = await CheckConnectionInternal(server, owner, login, password, useOfficeINI);

            return result;
        }

        public static async Task<bool> CheckConnection(string server, string owner, string login, string password, bool useOfficeINI)
        {
            bool result = await CheckConnectionInternal(server, owner, login, password, useOfficeINI);

            return result;
        }

        /// <summary>
        /// Ignores the bool that Connect returns and reads the manager's static IsConnected flag.
        /// The result is whatever connection state the manager holds after the attempt.
        /// </summary>
        private static async Task<bool> CheckConnectionInternal(string server, string owner, string login, string password, bool useOfficeINI)
        {
            await Connect(server, owner, login, password, useOfficeINI);

            return SolteTia.TelleNor.EosDeloConnectionManager.IsConnected;
        }

        /// <summary>
        /// Passes straight through to the manager and returns its success flag.
        /// </summary>
        public static async Task<bool> Connect(string server, string owner, string login, string password, bool useOfficeINI)
        {
            bool result = await SolteTia.TelleNor.EosDeloConnectionManager.Connect(server, owner, login, password, useOfficeINI);

            return result;
        }
    }
}
