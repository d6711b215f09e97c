/*
 * Connects to a document management system both through its SQL Server database and through its
 * API session, then answers queries about users, cards, departments, document groups and
 * registration records with direct SQL. LoginAsync must run first: it stores the connection string
 * that SelectAsync needs, opens the API Head and fills the cache through UpdateCacheAsync. Every
 * query method funnels through SelectAsync, which opens a fresh connection per call and returns a
 * fully loaded DataTable. Registration-record reading is split: GetEdRcOutAsync goes through the
 * API session, while GetFlatRcSqlAsync and GetRcAddrsAsync read tables directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace EdDelo
{
    /// <summary>
    /// Database provider via its API.
    /// </summary>
    public sealed partial class EapiProvider : BaseProvider, IDeloProvider
    {
        /// <summary>
        /// Set only after a test connection succeeds; while it is null, SelectAsync refuses to run,
        /// so every query method fails before login.
        /// </summary>
        private string _connectionString;

        /// <summary>
        /// Сессия API СЭД, открытая при входе
        /// </summary>
        internal EApi.Head Head { get; private set; }

        public EapiProvider()
        {
            // The stored-procedure helper gets a back reference to this provider.
            StoredProcedures = new EapiStoredProcedures { Owner = this };
        }

        #region IDeloProvider: вход и кэш

        /// <summary>
        /// Вход в базу данных СЭД (SQL Server) owner + "_DB" и в API СЭД: server - сервер, owner - владелец
        /// (при useIni - из office.ini); без логина - учетная запись Windows
        /// </summary>
        public async Task LoginAsync(string useIni, string server, string owner, string user, string password)
        {
            // Only a parsable "True" reads office.ini, and only if the file exists; otherwise the
            // passed server and owner are used as given.
            if (bool.TryParse(useIni, out bool useOfficeIni) && useOfficeIni && File.Exists(EosLogic.OfficeIniPath))
            {
                string[] lines = File.ReadAllLines(EosLogic.OfficeIniPath, Encoding.Default);
                // Keys match case-insensitively and the value is the text after the first '=', so
                // "ServerName=SRV01" gives "SRV01"; a missing key keeps the argument.
                server = lines.FirstOrDefault(x => x.ToLower().StartsWith("servername="))?.Split('=')[1] ?? server;
                owner = lines.FirstOrDefault(x => x.ToLower().StartsWith("owner="))?.Split('=')[1] ?? owner;
            }
            // When useIni was not "True", useOfficeIni is false, so the second message is chosen;
            // the first also appears when the file is absent.
            if (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(owner))
                throw new InvalidOperationException(useOfficeIni
                    ? "Параметры подключения из office.ini не получены: укажите сервер и владельца БД СЭД."
                    : "Не указаны сервер и владелец БД СЭД.");

            // The database name is the owner plus "_DB", so owner "DELO" connects to catalog
            // "DELO_DB".
            var builder = new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = owner + "_DB" };
            // No user name selects Windows authentication; a user name selects SQL login with the
            // given password.
            if (string.IsNullOrEmpty(user))
            {
                builder.IntegratedSecurity = true;
                AuthKind = AuthKindEnum.AD;
            }
            else
            {
                builder.UserID = user;
                builder.Password = password;
                AuthKind = AuthKindEnum.Standard;
            }

            // Opening and disposing a connection checks the credentials before any state is
            // stored; a failure throws and leaves the provider logged out.
            using (var connection = new SqlConnection(builder.ConnectionString))
                await connection.OpenAsync();

            // Must precede UpdateCacheAsync, whose queries go through SelectAsync and need this
            // string.
            _connectionString = builder.ConnectionString;
            Variables.q_dbKind = (int)DatabaseKind.MSSQL;
            Variables.q_serv = server;
            Variables.q_base = owner;
            // Credentials are turned into SecureString values for the API; null user or password
            // becomes an empty string.
            Variables.q_user = new NetworkCredential(string.Empty, user ?? string.Empty).SecurePassword;
            Variables.q_pass = new NetworkCredential(string.Empty, password ?? string.Empty).SecurePassword;
            var head = new EApi.Head();
            // The API session opens with the same server, owner and credentials as the SQL
            // connection.
            head.Open(Variables.q_dbKind, Variables.q_serv, Variables.q_base, Variables.q_user, Variables.q_pass);
            Head = head;
            DB_SERVER = server;
            DB_OWNER = owner;
            EapiStatic.OfficeIni = new ParsedOfficeIni
            {
                DBMSType = DatabaseKind.MSSQL,
                LoginType = AuthKind == AuthKindEnum.AD ? LoginKind.ViaOsAccess : LoginKind.ViaUsernameAndPassword
            };
            // Runs last, once both the SQL connection string and the API session exist.
            await UpdateCacheAsync();
        }

        /// <summary>
        /// Вход без владельца БД невозможен: вход через базу данных требует сервер и владельца
        /// </summary>
        public Task LoginAsync(string server, string user, string password)
            => LoginAsync(false.ToString(), server, null, user, password);

        /// <summary>
        /// Пользователь (по логину БД), его картотеки и группы документов для регистрации
        /// </summary>
        public async Task UpdateCacheAsync()
        {
            // Matches the current SQL login name, compared case-insensitively, against ORACLE_ID;
            // only the first matching row is used.
            DataTable user = await SelectAsync("SELECT ISN_LCLASSIF, SURNAME_PATRON FROM USER_CL WHERE UPPER(ORACLE_ID) = UPPER(SUSER_SNAME())");
            if (user.Rows.Count == 0)
                throw new UnauthorizedAccessException("Пользователь БД не найден в справочнике пользователей СЭД.");
            ActiveUser = new DeloUser(Convert.ToInt32(user.Rows[0]["ISN_LCLASSIF"]), Convert.ToString(user.Rows[0]["SURNAME_PATRON"]));

            // Lists the cards assigned to the user, each joined with its department for the name
            // and code.
            DataTable cards = await SelectAsync(
                "SELECT D.ISN_NODE, D.DUE, D.CLASSIF_NAME, UC.FUNCLIST, UC.HOME_CARD FROM USER_CARD UC JOIN DEPARTMENT D ON D.DUE = UC.DUE WHERE UC.ISN_LCLASSIF = @user",
                new SqlParameter("@user", ActiveUser.Isn));
            var cardList = new List<CardModel>();
            var mainCards = new HashSet<int>();
            foreach (DataRow row in cards.Rows)
            {
                var card = new CardModel
                {
                    Isn = Convert.ToInt32(row["ISN_NODE"]),
                    DCode = Convert.ToString(row["DUE"]),
                    Name = Convert.ToString(row["CLASSIF_NAME"]),
                    Permissions = ParseFuncList(Convert.ToString(row["FUNCLIST"]))
                };
                cardList.Add(card);
                // A null HOME_CARD counts as not main; only the value 1 marks a main card.
                if (!(row["HOME_CARD"] is DBNull) && Convert.ToInt32(row["HOME_CARD"]) == 1)
                    mainCards.Add(card.Isn);
            }
            AvailableCards = cardList;

            // Only rows with IS_NODE = 1 become document groups.
            DataTable groups = await SelectAsync("SELECT * FROM DOCGROUP_CL WHERE IS_NODE = 1");
            var docGroups = groups.Rows.Cast<DataRow>().Select(row => new EdDocGroupModel
            {
                Isn = Convert.ToInt32(row["ISN_NODE"]),
                Name = Convert.ToString(row["CLASSIF_NAME"]),
                RcKind = (RcType)Convert.ToInt32(row["RC_TYPE"]),
                Pattern = Convert.ToString(row["SHABLON"]),
                EDocument = groups.Columns.Contains("E_DOCUMENT") && !(row["E_DOCUMENT"] is DBNull) ? Convert.ToInt32(row["E_DOCUMENT"]) : 0,
                Weight = row["WEIGHT"] is DBNull ? 0 : Convert.ToInt32(row["WEIGHT"]),
                Hidden = Convert.ToInt32(row["DELETED"]) == 1
            }).ToList();
            // Only cards allowing own registration are offered; each shares the same document
            // group list instance.
            CardsForRegistration = cardList.Where(x => x.Permissions.Contains(CardPermission.RegisterOwn))
                .Select(x => new CardFullModel { Card = x, IsMain = mainCards.Contains(x.Isn), DocGroups = docGroups }).ToList();
        }

        #endregion

        #region IDeloProvider: SQL-запросы

        /// <summary>
        /// A new connection is opened per call and the result is fully loaded before the reader and
        /// connection close, so the table stays usable afterwards.
        /// </summary>
        internal async Task<DataTable> SelectAsync(string sql, params SqlParameter[] parameters)
        {
            if (_connectionString == null)
                throw new InvalidOperationException("Нет подключения к БД СЭД.");
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                command.Parameters.AddRange(parameters);
                await connection.OpenAsync();
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var table = new DataTable();
                    table.Load(reader);
                    return table;
                }
            }
        }

        public override async Task<T> ExecuteScalarAsync<T>(string query)
        {
            DataTable table = await SelectAsync(query);
            // No rows or no columns passes null to the conversion; otherwise the first cell of the
            // first row is converted.
            return ConvertScalar<T>(table.Rows.Count == 0 || table.Columns.Count == 0 ? null : table.Rows[0][0]);
        }

        /// <summary>
        /// Результат запроса (DataTable)
        /// </summary>
        public override async Task<dynamic> ExecuteDynamicAsync(string query) => await SelectAsync(query);

        public Task<DataTable> ExecuteSelectQueryAsync(string query, CommandBehavior behavior) => SelectAsync(query);

        public Task<object> GetObjectByQueryGrafAsync(string query, bool getSource)
            => throw new NotSupportedException("Запросы GraphQL выполняются только через сервер СЭД.");

        #endregion

        #region IDeloProvider: РК и справочники

        private const string _depColumns = "SELECT ISN_NODE, DUE, CLASSIF_NAME, IS_NODE, WEIGHT FROM DEPARTMENT";

        public async Task<Department_CL> GetDepartmentByDueAsync(string due)
        {
            // A null code is sent as an empty string; no matching department returns null.
            DataTable table = await SelectAsync(_depColumns + " WHERE DUE = @due", new SqlParameter("@due", due ?? string.Empty));
            return table.Rows.Count == 0 ? null : ToDepartment(table.Rows[0]);
        }

        public override async Task<Department_CL[]> GetDepartmentChildsAsync(int isn)
        {
            DataTable table = await SelectAsync(_depColumns + " WHERE ISN_HIGH_NODE = @isn", new SqlParameter("@isn", isn));
            return table.Rows.Cast<DataRow>().Select(ToDepartment).ToArray();
        }

        internal override async Task<Department_CL[]> FindDepartmentsAsync(string filter)
        {
            // Case-insensitive substring match on non-deleted departments; a null or empty filter
            // yields '%%', matching every non-deleted department.
            DataTable table = await SelectAsync(_depColumns + " WHERE DELETED = 0 AND UPPER(CLASSIF_NAME) LIKE '%' + UPPER(@filter) + '%'", new SqlParameter("@filter", filter ?? string.Empty));
            return table.Rows.Cast<DataRow>().Select(ToDepartment).ToArray();
        }

        private async Task<string> GetDocGroupDefaultValueAsync(int docGroupIsn, string defaultId)
        {
            // Reads one named default of a document group; no row returns null, which callers
            // treat as not "1".
            DataTable table = await SelectAsync("SELECT VALUE FROM DOC_DEFAULT_VALUE WHERE ISN_DOCGROUP = @dg AND DEFAULT_ID = @id",
                new SqlParameter("@dg", docGroupIsn), new SqlParameter("@id", defaultId));
            return table.Rows.Count == 0 ? null : Convert.ToString(table.Rows[0][0]);
        }

        public async Task<bool> IsnDocGroupRequiredWhomAsync(int docGroupIsn)
            => await GetDocGroupDefaultValueAsync(docGroupIsn, "PERSONS_REQUIRED") == "1";

        public async Task<int> GetRightForwardRecord(int docGroupIsn)
            => await GetDocGroupDefaultValueAsync(docGroupIsn, "ISN_CARD_REG_FORWARD_W") == "1" ? 1 : 0;

        /// <summary>
        /// РК с файлами читается через API СЭД
        /// </summary>
        public Task<EdRcOut> GetEdRcOutAsync(int rcIsn)
            => Task.Run(() => (EdRcOut)EdRcOut.FromEapi(EosLogic.Session.GetRc(rcIsn)));

        public object GetEapiHead() => Head;

        #endregion
        public async Task<DpFlatRc> GetFlatRcSqlAsync(int rcIsn)
        {
            // The row indexes below follow this select list: 0 document, 1 card code, 2 kind, 3
            // number, 4 date, 5 plan date, 6 contents, 7 collective, 8 anonymous, 9 group, 10 fact
            // date, 11 note.
            DataTable table = await ExecuteDynamicAsync(@" select  DOC_RC.ISN_DOC,  DEPARTMENT.DUE,  DOC_RC.KIND_DOC,  DOC_RC.FREE_NUM,  DOC_RC.DOC_DATE,  DOC_RC.PLAN_DATE,  DOC_RC.ANNOTAT,  DOC_RC.ISCOLLECTIVE,  DOC_RC.ANONIM,  DOCGROUP_CL.ISN_NODE,  DOC_RC.FACT_DATE,  DOC_RC.NOTE from DOC_RC join DEPARTMENT  on DEPARTMENT.ISN_NODE = DOC_RC.ISN_CARD_REG  join DOCGROUP_CL on DOCGROUP_CL.DUE     = DOC_RC.DUE_DOCGROUP  where DOC_RC.ISN_DOC = " + rcIsn.ToString());
            // An unknown record number returns null.
            if (table.Rows.Count == 0) return null;
            int cardRegIsn = Convert.ToInt32(table.Rows[0][0]);
            int rckind = Convert.ToInt32(table.Rows[0][2]);
            var result = new DpFlatRc(rcIsn, rckind);
            result.CardRegDue = Convert.ToString(table.Rows[0][1]);
            result.RegNumber = Convert.ToString(table.Rows[0][3]);
            result.RegDate = Convert.ToDateTime(table.Rows[0][4]);
            try
            {
                dynamic date = table.Rows[0][5];
                // A null plan date arrives as DBNull, which is not a DateTime, so PlanDate keeps
                // its default.
                if (date != null && date is DateTime)
                {
                    DateTime dead = (DateTime)date;
                    result.PlanDate = dead;
                }
            }
            catch
            {
                // ignored
            }
            result.Contents = Convert.ToString(table.Rows[0][6]);
            // Collective and anonymous flags are read only for kinds other than outgoing; null
            // values leave the defaults.
            if (result.Kind != RcType.Исходящий)
            {
                try
                {
                    dynamic collective = table.Rows[0][7];
                    if (!(collective is DBNull))
                        result.IsCollective = Convert.ToBoolean(collective);
                }
                catch
                {
                    // ignored
                }
                try
                {
                    dynamic anonim = table.Rows[0][8];
                    if (!(anonim is DBNull))
                        result.IsAnonim = Convert.ToBoolean(anonim);
                }
                catch
                {
                    // ignored
                }
            }
            dynamic fact = table.Rows[0][10];
            try
            {
                // Same pattern as the plan date: only a real DateTime is copied.
                if (fact != null && fact is DateTime)
                {
                    DateTime dead = (DateTime)fact;
                    result.FactDate = dead;
                }
            }
            catch
            {
                // ignored
            }
            try
            {
                result.Note = Convert.ToString(table.Rows[0][11]);
            }
            catch
            {
                // игнорир.
            }
            return result;
        }

        public async Task<AddrModel[]> GetRcAddrsAsync(int rcIsn)
        {
            AddrModel[] result = new AddrModel[0];
            // Each REF_SEND row linked to the record becomes one address entry.
            var sql = string.Format("SELECT ISN_REF_SEND, ISN_REF_DOC, SEND_PERSON, ISN_DELIVERY, SEND_DATE, ISN_CONTACT, NOTE, REG_N, REG_DATE FROM REF_SEND WHERE ISN_REF_DOC={0}", rcIsn);
            dynamic tab = await ExecuteDynamicAsync(sql);
            if (tab != null)
            {
                result = new AddrModel[tab.Rows.Count];
                for (int i = 0; i < tab.Rows.Count; i++)
                {
                    DataRow row = tab.Rows[i];
                    // Column values after the two keys are passed through as stored, including
                    // DBNull.
                    result[i] = new AddrModel(
                            Convert.ToInt32(row["ISN_REF_SEND"]),
                            Convert.ToInt32(row["ISN_REF_DOC"]),
                            row["SEND_PERSON"],
                            row["ISN_DELIVERY"],
                            row["SEND_DATE"],
                            row["ISN_CONTACT"],
                            row["NOTE"],
                            row["REG_N"],
                            row["REG_DATE"]);
                }
            }
            return result;
        }
    }
}
