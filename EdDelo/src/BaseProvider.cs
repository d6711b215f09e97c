/*
 * Shared base for SED providers: holds connection and user details set by derived classes, checks
 * the database version, decodes card permission strings, converts query results, and builds
 * department entries from either DataTable rows or dynamic JSON items. Derived classes supply the
 * query and department lookup methods; the nested department vocabulary calls those through the
 * owning provider to load tree levels or search results sorted by weight. The version helpers
 * parse DB_VERSION anew each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EdDelo
{
    /// <summary>
    /// Общая часть провайдеров СЭД
    /// </summary>
    public abstract class BaseProvider
    {
        protected BaseProvider()
        {
            // Runs before the derived constructor body; the vocabulary only stores the reference,
            // so the abstract lookups are reached later, when it is used.
            Vocabularies = new DeloVocabularies(this);
        }

        public AuthKindEnum AuthKind { get; protected set; }
        public string DB_SERVER { get; protected set; }
        public string DB_OWNER { get; protected set; }
        public string DB_VERSION { get; protected set; }
        public bool IsDBVerGreaterThan15_3 => IsDBVerIsGreaterThan15_3(DB_VERSION);
        public DeloUser ActiveUser { get; protected set; }
        public IEnumerable<CardModel> AvailableCards { get; protected set; } = new CardModel[0];
        public IEnumerable<CardFullModel> CardsForRegistration { get; protected set; } = new CardFullModel[0];
        /// <summary>Группы документов упорядочиваются по весу из СЭД</summary>
        public bool SortDocGroupsBySedWeight { get; } = true;
        public IStoredProcedures StoredProcedures { get; protected set; }
        public IVocabularies Vocabularies { get; }

        /// <summary>ISN основного кабинета основной картотеки текущего пользователя</summary>
        public int IsnOfMainCabinetOfMainCardOfCurrentUser { get; set; }

        public abstract Task<T> ExecuteScalarAsync<T>(string query);
        public abstract Task<dynamic> ExecuteDynamicAsync(string query);
        public abstract Task<Department_CL[]> GetDepartmentChildsAsync(int isn);
        /// <summary>Подразделения и должностные лица, наименование которых содержит строку</summary>
        internal abstract Task<Department_CL[]> FindDepartmentsAsync(string filter);

        /// <summary>
        /// Версия БД 15.3 и выше ("15.3", "15.3.2" и т.п.); неизвестная версия - false
        /// </summary>
        public static bool IsDBVerIsGreaterThan15_3(string dbVersion)
        {
            var version = ParseVersion(dbVersion);
            // "15.3" and "15.3.2" both pass because Version(15,3) has an undefined build that
            // compares below 2; "15.2" and unparseable text give false.
            return version != null && version >= new Version(15, 3);
        }

        /// <summary>
        /// Поддерживаются БД СЭД версии 15 и выше; неизвестная версия не проверяется
        /// </summary>
        public void CheckVersions()
        {
            var version = ParseVersion(DB_VERSION);
            // A version that cannot be parsed passes silently; "14.2" throws
            // NotSupportedException.
            if (version != null && version.Major < 15)
                throw new NotSupportedException($"Версия БД СЭД ДЕЛО {DB_VERSION} не поддерживается (требуется 15 и выше).");
        }

        private static Version ParseVersion(string text)
        {
            // At least one dot is required, so a bare "15" yields null; the first match inside
            // text such as "v15.3.1 build" is used, and a component beyond Int32 range makes
            // Version.Parse throw.
            var match = Regex.Match(text ?? string.Empty, @"\d+(\.\d+){1,3}");
            return match.Success ? Version.Parse(match.Value) : null;
        }

        /// <summary>
        /// Права картотеки из строки функций: символ '1' в позиции значения CardPermission
        /// </summary>
        internal static CardPermission[] ParseFuncList(string funcList)
        {
            var result = new List<CardPermission>();
            // Each permission's position in the string is its enum value, 0 to 22 in declaration
            // order; e.g. "01" yields only Journal, and positions past the string's end or a null
            // string add nothing.
            foreach (CardPermission permission in Enum.GetValues(typeof(CardPermission)))
            {
                int index = (int)permission;
                if (funcList != null && index < funcList.Length && funcList[index] == '1')
                    result.Add(permission);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Приводит значение ответа (ячейку DataTable или значение JSON) к типу T; null и DBNull - default(T)
        /// </summary>
        internal static T ConvertScalar<T>(object value)
        {
            if (value == null || value is DBNull)
                return default(T);
            if (value is T typed)
                return typed;
            // Nullable targets convert to their underlying type: a long 5 with T = int? becomes
            // int 5 and is boxed back. Conversion uses invariant culture, so a double 1.5 becomes
            // "1.5" for string, and an incompatible value throws from Convert.ChangeType.
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target == typeof(string))
                return (T)(object)Convert.ToString(value, CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        internal static Department_CL ToDepartment(DataRow row)
        {
            // Each column name must exist in the row or the indexer throws; a DBNull WEIGHT
            // becomes 0.
            return new Department_CL
            {
                Isn = Convert.ToInt32(row["ISN_NODE"]),
                DCode = Convert.ToString(row["DUE"]),
                Name = Convert.ToString(row["CLASSIF_NAME"]),
                IsNode = Convert.ToInt32(row["IS_NODE"]) == 1,
                Ves = row["WEIGHT"] is DBNull ? 0 : Convert.ToInt32(row["WEIGHT"])
            };
        }

        internal static Department_CL ToDepartment(dynamic item)
        {
            // Member names are resolved at run time on the dynamic item; a null weight becomes 0,
            // and other fields go through Convert.
            return new Department_CL
            {
                Isn = Convert.ToInt32(item.isnNode),
                DCode = Convert.ToString(item.due),
                Name = Convert.ToString(item.classifName),
                IsNode = Convert.ToInt32(item.isNode) == 1,
                Ves = item.weight == null ? 0 : Convert.ToInt32(item.weight)
            };
        }

        /// <summary>
        /// Справочник подразделений СЭД, выбор через диалог
        /// </summary>
        private sealed class DeloVocabularies : IVocabularies, IGrafClassifRepo
        {
            private readonly BaseProvider _owner;

            public DeloVocabularies(BaseProvider owner)
            {
                _owner = owner;
            }

            public Department_CL[] Department_Select(ClassifSelectorOptions options)
            {
                var dialog = new GrafClassifSelectorDialog(this, options);
                // Any result other than true, whether false or no result, gives an empty array.
                if (dialog.ShowDialog() != true)
                    return new Department_CL[0];
                // Only Department_CL items from the dialog's result are kept; other classifier
                // types are dropped.
                return dialog.Get().OfType<Department_CL>().ToArray();
            }

            public async Task<IClassif[]> GetAsync(ClassifSelectorOptions options)
            {
                // A non-empty filter switches to a name search; otherwise the root level under ISN
                // "0" is loaded.
                if (!string.IsNullOrEmpty(options?.Filter))
                    return (await _owner.FindDepartmentsAsync(options.Filter)).OrderBy(x => x.Ves).ToArray<IClassif>();
                // Корень справочника подразделений
                return await GetAsync("0", options);
            }

            public async Task<IClassif[]> GetAsync(string parentIsn, ClassifSelectorOptions options)
            {
                // parentIsn must be an integer string in invariant form, or int.Parse throws
                // FormatException.
                var childs = await _owner.GetDepartmentChildsAsync(int.Parse(parentIsn, CultureInfo.InvariantCulture));
                return childs.OrderBy(x => x.Ves).ToArray<IClassif>();
            }
        }
    }
}
