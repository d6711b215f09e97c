using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace EdDelo
{
    /// <summary>
    /// Доступ к СЭД "Дело": запросы, пользователь, картотеки, справочники, РК.
    /// Реализации: GrafProvider (сервер СЭД, GraphQL) и EapiProvider (API СЭД и SQL к ее базе данных).
    /// </summary>
    public interface IDeloProvider
    {
        AuthKindEnum AuthKind { get; }
        string DB_SERVER { get; }
        string DB_OWNER { get; }
        /// <summary>Версия БД СЭД; null - не определена</summary>
        string DB_VERSION { get; }
        bool IsDBVerGreaterThan15_3 { get; }
        DeloUser ActiveUser { get; }
        IEnumerable<CardModel> AvailableCards { get; }
        IEnumerable<CardFullModel> CardsForRegistration { get; }
        bool SortDocGroupsBySedWeight { get; }
        IStoredProcedures StoredProcedures { get; }
        IVocabularies Vocabularies { get; }

        /// <summary>Вход через API СЭД или базу данных (useIni - параметры из office.ini)</summary>
        Task LoginAsync(string useIni, string server, string owner, string user, string password);
        /// <summary>Вход на сервер СЭД</summary>
        Task LoginAsync(string server, string user, string password);
        void CheckVersions();
        Task UpdateCacheAsync();

        Task<T> ExecuteScalarAsync<T>(string query);
        /// <summary>Результат запроса: DataTable (SQL) или объект JSON-ответа (GraphQL)</summary>
        Task<dynamic> ExecuteDynamicAsync(string query);
        Task<DataTable> ExecuteSelectQueryAsync(string query, CommandBehavior behavior);
        /// <summary>Объект JSON-ответа GraphQL; getSource - узел с псевдонимом "source"</summary>
        Task<object> GetObjectByQueryGrafAsync(string query, bool getSource);

        Task<EdRcOut> GetEdRcOutAsync(int rcIsn);
        Task<Department_CL> GetDepartmentByDueAsync(string due);
        Task<Department_CL[]> GetDepartmentChildsAsync(int isn);
        Task<bool> IsnDocGroupRequiredWhomAsync(int docGroupIsn);
        Task<int> GetRightForwardRecord(int docGroupIsn);
        /// <summary>Объект API СЭД (для макросов отчетов)</summary>
        object GetEapiHead();
    }

    /// <summary>
    /// Справочники СЭД с выбором из диалога
    /// </summary>
    public interface IVocabularies
    {
        Department_CL[] Department_Select(ClassifSelectorOptions options);
    }

    /// <summary>
    /// Процедуры изменения данных СЭД
    /// </summary>
    public interface IStoredProcedures
    {
        /// <summary>Запись значения дополнительного реквизита РК</summary>
        Task EditArAsync(int rcIsn, string apiName, string value, DataTypeKind dataType);
    }

    /// <summary>
    /// Пользователь СЭД
    /// </summary>
    public sealed class DeloUser
    {
        public DeloUser(int isn, string name)
        {
            Isn = isn;
            Name = name;
        }

        public int Isn { get; }
        public string Name { get; }
    }
}
