using System;
using System.IO;
using System.Linq;
using System.Text;
using EdDelo;
using SolteTia.TelleNor;

namespace MELVILIA.AIS.App
{
    /// <summary>
    /// Static entry point for connecting to the document-management service; server and owner end
    /// up in EosDeloVariables, read either from office.ini or from the app settings.
    /// </summary>
    public static class SedConnector
    {
        /// <summary>
        /// Проверить подключение с параметрами из настроек
        /// </summary>
        public static bool CheckConnection()
        {
            var server = IniSettingsHelper.IniSettings.SED_Server;
            var owner = IniSettingsHelper.IniSettings.SED_Owner;
            var login = IniSettingsHelper.IniSettings.SED_Login;
            var password = IniSettingsHelper.IniSettings.SED_Password;
            var officeIni = IniSettingsHelper.IniSettings.SED_UseOfficeINI;
            return CheckConnectionInternal(server, owner, login, password, officeIni);
        }

        /// <summary>
        /// Проверить подключение с для переданными параметрами
        /// </summary>
        public static bool CheckConnection(string server, string owner, string login, string password, bool useOfficeINI)
        {
            return CheckConnectionInternal(server, owner, login, password, useOfficeINI);
        }

        private static bool CheckConnectionInternal(string server, string owner, string login, string password, bool useOfficeINI)
        {
            // Runs before Connect; when office.ini is used it must exist and be readable, else
            // this throws and no connection is attempted.
            ParseOfficeIni(server, owner, useOfficeINI);
            Connect(server, owner, login, password, useOfficeINI);
            return EosDeloConnectionManager.IsConnected;
        }

        /// <summary>
        /// Returns the connection manager's result and refreshes server and owner only when
        /// connecting succeeded.
        /// </summary>
        public static bool Connect(string server, string owner, string login, string password, bool useOfficeINI)
        {
            var result = System.Threading.Tasks.Task.Run(() => EosDeloConnectionManager.Connect(server, owner, login, password, useOfficeINI)).GetAwaiter().GetResult();
            if (result)
                ParseOfficeIni(server, owner, useOfficeINI);
            return result;
        }

        private static void ParseOfficeIni(string server, string owner, bool useOfficeINI)
        {
            // если используется данные из office.ini, парсим их
            if (useOfficeINI)
            {
                // Read in full only when office.ini is used, so a missing file throws only here.
                string[] ofLines = File.ReadAllLines(EosLogic.OfficeIniPath, Encoding.Default);
                // First throws if no line starts with "servername=", and Split('=')[1] keeps only
                // the text up to the next '=' in the value.
                EosDeloVariables.DeloSrv = ofLines.First(x => x.ToLower().StartsWith("servername=")).Split('=')[1];
                EosDeloVariables.DeloDbs = ofLines.First(x => x.ToLower().StartsWith("owner=")).Split('=')[1];
            }
            // иначе считываем данные с ini файла
            else
            {
                EosDeloVariables.DeloSrv = server;
                EosDeloVariables.DeloDbs = owner;
            }
        }
    }
}
