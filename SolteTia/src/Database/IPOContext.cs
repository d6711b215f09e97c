/*
 * EF6 context for the program's SQL Server database. It declares the entity sets and a few schema
 * and login helpers that run raw SQL. Every constructor except the one that takes a connection
 * string uses AppVariables.ActualConnStr. Among the kind-taking overloads, only OnlyReading
 * changes behaviour: it turns off automatic change detection. SaveChanges detaches cases from
 * deleted PSO_LIST_ITEM rows in the same transaction as the delete. The helpers take the table
 * name from the entity's Table attribute and pass all names and values as parameters; QUOTENAME is
 * applied on the server.
 */
using SolteTia.Constants;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace SolteTia.Database
{
    /// <summary>Подключение к базе данных программы</summary>
    public enum DbConnectKind
    {
        /// <summary>Текущее подключение программы</summary>
        UseGeneral
    }

    /// <summary>Подразделение, для которого открывается контекст</summary>
    public enum DepartmentTypeKind
    {
        ВНУТРЕННИЙ_ИНВЕНТАРЬ
    }

    /// <summary>Режим работы контекста с изменениями</summary>
    public enum ContextHistoryKind
    {
        /// <summary>Только чтение: изменения не отслеживаются</summary>
        OnlyReading
    }

    /// <summary>
    /// Контекст базы данных программы (SQL Server, EF6 Code First).
    /// Без строки подключения используется текущее подключение программы (AppVariables.ActualConnStr).
    /// </summary>
    public class IPOContext : DbContext
    {
        /// <summary>
        /// Runs once, before the first use of the type. A null initializer means EF neither creates
        /// nor checks the database when a context is first used.
        /// </summary>
        static IPOContext()
        {
            // База создается явно (DatabaseCreationWindow: Database.CreateIfNotExists)
            System.Data.Entity.Database.SetInitializer<IPOContext>(null);
        }

        public IPOContext() : base(AppVariables.ActualConnStr)
        {
        }

        public IPOContext(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Номер подключения вызывающего кода (фоновый поток отправки и пр.); все идут через текущее подключение
        /// </summary>
        public IPOContext(int connectionKind) : this()
        {
        }

        /// <summary>
        /// The argument is ignored; the connection is the same as with the parameterless
        /// constructor.
        /// </summary>
        public IPOContext(DbConnectKind connectKind) : this()
        {
        }

        /// <summary>
        /// The argument is ignored; the connection is the same as with the parameterless
        /// constructor.
        /// </summary>
        public IPOContext(DepartmentTypeKind departmentType) : this()
        {
        }

        public IPOContext(ContextHistoryKind historyKind) : this()
        {
            // With AutoDetectChangesEnabled off, edits to loaded entities are not detected
            // automatically, so SaveChanges may miss them unless DetectChanges is called.
            if (historyKind == ContextHistoryKind.OnlyReading)
                Configuration.AutoDetectChangesEnabled = false;
        }

        public virtual DbSet<AIS_ITEM> AIS_ITEMS { get; set; }
        public virtual DbSet<AIS_OWNER> AIS_OWNERS { get; set; }
        public virtual DbSet<CheckIn> CheckIns { get; set; }
        public virtual DbSet<DELIVERY_PLAN_ITEM> DELIVERY_PLAN_ITEMS { get; set; }
        public virtual DbSet<DELO_LIST_ITEM> DELO_LIST_ITEMS { get; set; }
        public virtual DbSet<DELO_XML_ITEM> DELO_XML_ITEMS { get; set; }
        public virtual DbSet<DOC_CLASS_CL_ITEM> DOC_CLASS_CL_ITEMS { get; set; }
        public virtual DbSet<DOC_FILE> DOC_FILES { get; set; }
        public virtual DbSet<DOC_FILE_EDS> DOC_FILES_EDSES { get; set; }
        public virtual DbSet<DOC_LANGUAGE_CL_ITEM> DOC_LANGUAGE_CL_ITEMS { get; set; }
        public virtual DbSet<DOC_LANGUAGE> DOC_LANGUAGES { get; set; }
        public virtual DbSet<DOC_TYPE_CL_ITEM> DOC_TYPE_CL_ITEMS { get; set; }
        public virtual DbSet<DOC_XML_ITEM> DOC_XML_ITEMS { get; set; }
        public virtual DbSet<INNINV_PARAM> INNINV_PARAMS { get; set; }
        public virtual DbSet<INNINV_XML_ITEM> INNINV_XML_ITEMS { get; set; }
        public virtual DbSet<IPO_FILE> IPO_FILES { get; set; }
        public virtual DbSet<IPO_FILE_CONTENT> IPO_FILES_CONTENTS { get; set; }
        public virtual DbSet<IPO_FILE_EDS> IPO_FILES_EDSES { get; set; }
        public virtual DbSet<IPO_USER_ACTIVITY> IPO_USER_ACTIVITIES { get; set; }
        public virtual DbSet<IPO_USER> IPO_USERS { get; set; }
        public virtual DbSet<LICENSE_ITEM> LICENCE_ITEMS { get; set; }
        public virtual DbSet<PSO_LIST_ITEM> PSO_LIST_ITEMS { get; set; }
        public virtual DbSet<PSO_PARAM> PSO_PARAMS { get; set; }
        public virtual DbSet<PSO_XML_ITEM> PSO_XML_ITEMS { get; set; }
        public virtual DbSet<SEDINAIS_ITEM> SEDINAIS_ITEMS { get; set; }
        public virtual DbSet<WEB_RECEIVED_PACKAGE> WEB_RECEIVED_PACKAGES { get; set; }
        public virtual DbSet<WEB_REQUEST> WEB_REQUESTS { get; set; }
        public virtual DbSet<WEB_SENT_PACKAGE> WEB_SENT_PACKAGES { get; set; }
        public virtual DbSet<WEB_SENT_PACKAGE_ELEMENT> WEB_SENT_PACKAGES_ELEMENTS { get; set; }

        /// <summary>
        /// Удаляемая ПСО освобождает свои дела (ссылка дела на ПСО обнуляется): удаление ПСО в Tab040 дела не трогает
        /// </summary>
        public override int SaveChanges()
        {
            // Deleted entries must be collected before base.SaveChanges, because they are detached
            // once the save succeeds.
            var deletedPsos = ChangeTracker.Entries<PSO_LIST_ITEM>().Where(x => x.State == EntityState.Deleted).ToList();
            // With no deleted PSO, the normal save runs without an extra transaction.
            if (deletedPsos.Count == 0)
                return base.SaveChanges();
            // Освобождение дел и удаление ПСО - в одной транзакции
            using (var transaction = Database.CurrentTransaction == null ? Database.BeginTransaction() : null)
            {
                // A transaction is started only when none is open; otherwise the caller's
                // transaction covers this work, and the using block holds null. Each UPDATE clears
                // the case links to one deleted PSO id before the PSO row itself is removed.
                foreach (var pso in deletedPsos)
                    Database.ExecuteSqlCommand("UPDATE [dbo].[DELO_LIST] SET [Pso_Id] = NULL WHERE [Pso_Id] = @psoId", new SqlParameter("@psoId", pso.Entity.Id));
                // If this save throws, Commit is skipped. Disposing a transaction started here
                // then rolls back the UPDATE statements as well.
                int result = base.SaveChanges();
                transaction?.Commit();
                return result;
            }
        }

        private static string TableOf<TEntity>()
        {
            // For example, DELO_LIST_ITEM resolves to DELO_LIST, while an entity without the Table
            // attribute resolves to its class name.
            return typeof(TEntity).GetCustomAttribute<TableAttribute>()?.Name ?? typeof(TEntity).Name;
        }

        /// <summary>
        /// Есть ли столбец в таблице сущности
        /// </summary>
        public bool IsColumnExists<TEntity>(string column)
        {
            // Single reads the one COUNT row; any count above zero means the column exists.
            return Database.SqlQuery<int>(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @table AND COLUMN_NAME = @column",
                new SqlParameter("@table", TableOf<TEntity>()),
                new SqlParameter("@column", column)).Single() > 0;
        }

        /// <summary>
        /// Добавляет столбец в таблицу сущности (sqlType - тип и ограничения столбца, например "int not null default '0'")
        /// </summary>
        public void CreateColumn<TEntity>(string column, string sqlType)
        {
            // The dynamic statement is built and run on the server with EXEC, and sqlType is
            // appended as given. For example, column Flag with "int not null default '0'" on
            // DELO_LIST_ITEM gives ALTER TABLE [DELO_LIST] ADD [Flag] int not null default '0'.
            Database.ExecuteSqlCommand(
                "DECLARE @sql nvarchar(max) = N'ALTER TABLE ' + QUOTENAME(@table) + N' ADD ' + QUOTENAME(@column) + N' ' + @type; EXEC (@sql)",
                new SqlParameter("@table", TableOf<TEntity>()),
                new SqlParameter("@column", column),
                new SqlParameter("@type", sqlType));
        }

        /// <summary>
        /// Создает логин SQL Server, пользователя базы для него и дает пользователю права на базу
        /// </summary>
        public void CreateServerLogin(string database, string serverLogin, string login, string password)
        {
            // EF is told not to wrap this batch in a transaction. The batch runs three statements
            // in order: the login comes first, because the user is created for it, and the user
            // must exist before CONTROL is granted to it. QUOTENAME with a single quote turns the
            // password into a string literal.
            Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction,
                "DECLARE @sql nvarchar(max) = " +
                "N'CREATE LOGIN ' + QUOTENAME(@serverLogin) + N' WITH PASSWORD = ' + QUOTENAME(@password, '''') + " +
                "N', DEFAULT_DATABASE = ' + QUOTENAME(@database) + N', CHECK_POLICY = OFF, CHECK_EXPIRATION = OFF; ' + " +
                "N'CREATE USER ' + QUOTENAME(@login) + N' FOR LOGIN ' + QUOTENAME(@serverLogin) + N'; ' + " +
                "N'GRANT CONTROL ON DATABASE::' + QUOTENAME(@database) + N' TO ' + QUOTENAME(@login); EXEC (@sql)",
                new SqlParameter("@database", database),
                new SqlParameter("@serverLogin", serverLogin),
                new SqlParameter("@login", login),
                new SqlParameter("@password", password));
        }

        /// <summary>
        /// Меняет пароль логина SQL Server пользователя программы
        /// </summary>
        public void ChangeLoginPassword(string database, int userId, string password)
        {
            // Single throws when no user has this id, and then nothing is altered.
            string serverLogin = IPO_USERS.Where(x => x.Id == userId).Select(x => x.ServerLogin).Single();
            // The default database of the login is reset to the given database along with the
            // password.
            Database.ExecuteSqlCommand(TransactionalBehavior.DoNotEnsureTransaction,
                "DECLARE @sql nvarchar(max) = N'ALTER LOGIN ' + QUOTENAME(@serverLogin) + N' WITH PASSWORD = ' + QUOTENAME(@password, '''') + " +
                "N', DEFAULT_DATABASE = ' + QUOTENAME(@database); EXEC (@sql)",
                new SqlParameter("@database", database),
                new SqlParameter("@serverLogin", serverLogin),
                new SqlParameter("@password", password));
        }
    }
}
