/*
 * Validates login fields for the current authentication kind and connects through
 * DeloProviderHolder, keeping a static connected flag. NotEmptyParams reads the provider's
 * AuthKind, so DeloProviderHolder.Init must run first. Connect sets the flag only when the login
 * itself does not throw.
 */
using EdDelo;
using SolteTia.CommonUI;
using SolteTia.Extensions;
using SolteTia.Loggers;
using System.Threading.Tasks;

namespace SolteTia.TelleNor
{
    public static class EosDeloConnectionManager
    {
        private static bool connected = false;

        public static bool IsConnected
        {
            get { return connected; }
        }

        public static bool NotEmptyParams(string server, string owner, string login, string password, bool useOfficeINI)
        {
            // emty receives the missing field labels from IsNotFilled and is inserted into the
            // warning text.
            bool hasEmpty = false;
            string emty = string.Empty;
            if(DeloProviderHolder.CurrentProvider.AuthKind == AuthKindEnum.UTP)
            {
                // For UTP the server, login and password are checked.
                hasEmpty = StringExtensions.IsNotFilled(
                    new string[] { server, login, password },
                    new string[] { "Сервер", "Логин", "Пароль" }, out emty);
            }
            else
            {
                // With the INI flag, server and owner are not checked: Standard auth requires
                // login and password, and AD requires nothing.
                if (useOfficeINI)
                {
                    if(DeloProviderHolder.CurrentProvider.AuthKind == AuthKindEnum.Standard) 
                        hasEmpty = StringExtensions.IsNotFilled(
                        new string[] { login, password },
                        new string[] { "Логин", "Пароль" }, out emty);
                }
                else
                {
                    // Without the INI flag, Standard auth needs all four fields and AD needs
                    // server and owner. Any other kind needs none.
                    if (DeloProviderHolder.CurrentProvider.AuthKind == AuthKindEnum.Standard) 
                        hasEmpty = StringExtensions.IsNotFilled(
                        new string[] { server, owner, login, password }, 
                        new string[] { "Сервер", "Владелец", "Логин", "Пароль" }, out emty);
                    if (DeloProviderHolder.CurrentProvider.AuthKind == AuthKindEnum.AD) 
                        hasEmpty = StringExtensions.IsNotFilled(
                        new string[] { server, owner }, 
                        new string[] { "Сервер", "Владелец" }, out emty);
                }
            }

            if (hasEmpty) 
                DialogFactory.ShowWarning("Для соединения с базой данных СЭД введите значения параметров: " + emty + ".", "Предупреждение");
            // True means nothing is missing; the warning has already been shown before false is
            // returned.
            return !hasEmpty;
        }

        public static async Task<bool> Connect(string server, string owner, string login, string password, bool useOfficeINI)
        {
            // owner is passed as the database argument of CheckConnectionAsync. Property-lookup
            // and version errors are shown as dialogs inside that call and do not stop connected
            // from becoming true.
            await DeloProviderHolder.CheckConnectionAsync(useOfficeINI, server, owner, login, password);
            connected = true;
            return IsConnected;
        }
    }
}
