using System;
using System.IO;
using System.Threading.Tasks;
using EdDelo.Api;

namespace EdDelo
{
    /// <summary>
    /// Синхронный доступ программы к СЭД через текущий провайдер и API СЭД
    /// </summary>
    public static class EosLogic
    {
        /// <summary>office.ini клиента СЭД (в папке Windows)</summary>
        public static string OfficeIniPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "office.ini");

        /// <summary>Способ входа последнего подключения</summary>
        public static LoginKind LoginType => EapiStatic.OfficeIni?.LoginType ?? LoginKind.ViaUsernameAndPassword;

        /// <summary>
        /// РК через текущий провайдер СЭД
        /// </summary>
        public static EdRcOut GetEdRcOut(int rcIsn)
        {
            if (DeloProviderMgr.Current == null)
                throw new InvalidOperationException("Нет подключения к СЭД.");
            return Task.Run(() => DeloProviderMgr.Current.GetEdRcOutAsync(rcIsn)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Сессия API СЭД, открытая при входе в базу данных СЭД
        /// </summary>
        internal static EApi.Head Session => (DeloProviderMgr.Current as EapiProvider)?.Head ?? throw new EApi.EApiNotAvailableException();

        /// <summary>
        /// РК с файлами (объект API СЭД); не получена - null, причина в журнале
        /// </summary>
        public static dynamic GetRc(int rcIsn)
        {
            try
            {
                return Session.GetRc(rcIsn);
            }
            catch (Exception ex)
            {
                ExternalLogger.Write($"РК {rcIsn} не получена: {ex.Message}", nameof(GetRc));
                return null;
            }
        }

        /// <summary>
        /// Открывает РК в клиенте СЭД (через API СЭД)
        /// </summary>
        public static void ViewRc(int rcIsn)
        {
            Session.ViewRc(rcIsn);
        }
    }

    /// <summary>
    /// Хранимые процедуры СЭД через API СЭД; неудача - false и текст ошибки в LastError
    /// </summary>
    public static class StoredProcs
    {
        public static string LastError { get; private set; }

        public static string GetLastError() => LastError;

        private static bool Run(string procedure, params object[] parameters)
        {
            try
            {
                LastError = null;
                return Convert.ToBoolean(EosLogic.Session.RunProcedure(procedure, parameters));
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>Значение дополнительного реквизита РК через текущий провайдер СЭД (dataType - имя DataTypeKind, иначе строка)</summary>
        public static bool EDIT_AR(int rcIsn, string apiName, string dataType, string value)
        {
            try
            {
                LastError = null;
                Enum.TryParse(dataType, true, out DataTypeKind kind);
                Task.Run(() => DeloProviderMgr.Current.StoredProcedures.EditArAsync(rcIsn, apiName, value, kind)).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        /// <summary>Добавляет файл в РК; isnFile получает ISN нового файла</summary>
        public static bool SAVE_FILE_WF(ref int? isnFile, int rcIsn, int rcKind, string fileName, string description, int security,
            int readOnly, string note, int fileKind, string filePath, int checkName)
        {
            var args = new object[] { isnFile, rcIsn, rcKind, fileName, description, security, readOnly, note, fileKind, filePath, checkName };
            var ok = Run(nameof(SAVE_FILE_WF), args);
            isnFile = args[0] as int?;
            return ok;
        }

        /// <summary>Добавляет подпись (содержимое файла подписи) к файлу РК</summary>
        public static bool IMPORT_FILE_EDS(int fileIsn, string signContent, int? edsKindIsn, string password, DateTime signTime, string note)
            => Run(nameof(IMPORT_FILE_EDS), fileIsn, signContent, edsKindIsn, password, signTime, note);

        /// <summary>Снимает запрет на редактирование файла РК</summary>
        public static bool UnsetFileReadOnly(ref int? fileIsn, int rcIsn, int rcKind, string id, string fileName)
        {
            var args = new object[] { fileIsn, rcIsn, rcKind, id, fileName };
            var ok = Run(nameof(UnsetFileReadOnly), args);
            fileIsn = args[0] as int?;
            return ok;
        }

        /// <summary>Удаляет файл из РК</summary>
        public static bool DeleteFileFromRc(int fileIsn, int rcIsn, int rcKind, string id, string description, int security,
            int readOnly, string note, int fileKind, string filePath, int checkName)
            => Run(nameof(DeleteFileFromRc), fileIsn, rcIsn, rcKind, id, description, security, readOnly, note, fileKind, filePath, checkName);
    }
}
