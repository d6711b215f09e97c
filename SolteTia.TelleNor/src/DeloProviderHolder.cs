/*
 * Holds the single process-wide provider for the Delo system and runs the login sequence. Init
 * must be called first; it fixes the API kind and provider once. CheckConnectionAsync logs in,
 * then resolves additional-property names and checks versions. Failures after login are shown as
 * dialogs instead of being thrown. At the end it records the result of
 * BaseProvider.IsDBVerIsGreaterThan15_3 in AppVariables.
 */
using System;
using System.Threading.Tasks;
using EdDelo;
using EdDelo.Api;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Loggers;

namespace SolteTia.TelleNor
{
    public static class DeloProviderHolder
    {
        /// <summary>
        /// Set to true by the first Init call and checked on every later one.
        /// </summary>
        internal static bool _initialized;

        private static DeloApiKind _ApiKind;
        public static DeloApiKind ApiKind
        { get => _ApiKind; }

        private static IDeloProvider _CurrentProvider;
        public static IDeloProvider CurrentProvider
        { get => _CurrentProvider; }

        public static void Init(DeloApiKind api)
        {
            // Later calls, even with a different kind, have no effect, so the API kind cannot
            // change while _initialized stays true.
            if (!_initialized)
            {
                LoggerBase<TraceLogger>.Instance.Write("Инициализация провайдера СЭД ДЕЛО...", nameof(Init));
                _ApiKind = api;
                _CurrentProvider = DeloProviderMgr.GetProvider(ApiKind, AppTag.SolteTia);
                _initialized = true;
                LoggerBase<TraceLogger>.Instance.Write("ОК", nameof(Init));
            }
        }

        
        /// <summary>
        /// Requires Init; before it CurrentProvider is null, and the login call throws
        /// NullReferenceException.
        /// </summary>
        public static async Task CheckConnectionAsync(bool useIni, string srv, string db, string usr, string pwd)
        {
            LoggerBase<TraceLogger>.Instance.Write("LoginAsync...", nameof(CheckConnectionAsync));
            CustomStorageFlags.HideSedVersionIncompatibility = true;
            // The Eapi login takes the INI flag as the text "True" or "False", plus the database
            // name. The other API uses only server, user and password.
            if (ApiKind == DeloApiKind.Eapi)
            {
                await CurrentProvider.LoginAsync(useIni.ToString(), srv, db, usr, pwd);
            }
            else
            {
                await CurrentProvider.LoginAsync(srv,  usr, pwd);
            }
            LoggerBase<TraceLogger>.Instance.Write("LoginAsync OK", nameof(CheckConnectionAsync));

            // Login exceptions are raised above this try and reach the caller; only the steps
            // below are caught and shown as dialogs.
            try
            {
                LoggerBase<TraceLogger>.Instance.Write("Проверка наличия допов....", nameof(CheckConnectionAsync));
                await AddPropsUtils.FillPropsAfterSuccessLoginAsync();
                LoggerBase<TraceLogger>.Instance.Write("CheckVersions...", nameof(CheckConnectionAsync));
                // Skipped when the property lookup throws, because it follows that lookup in the
                // same try.
                CurrentProvider.CheckVersions();
                LoggerBase<TraceLogger>.Instance.Write("CheckVersions OK", nameof(CheckConnectionAsync));
            }
            catch (ArNotFoundException anfe)
            {
                DialogFactory.ShowWarning(anfe.Message, "Предупреждение");
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.Message);
            }
            // Runs even when the steps above failed and were only shown as dialogs.
            AppVariables.IsSedDbVerGreatThan15_3 = BaseProvider.IsDBVerIsGreaterThan15_3(CurrentProvider.DB_VERSION);
        }
    }
}
