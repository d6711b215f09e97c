/*
 * Checks whether a SQL Server login or a database user with a given name exists. Each check runs a
 * parameterized count query through an Entity Framework DbContext built from a connection string.
 * The result is true when the count is above zero.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using SolteTia.Database;
using SolteTia.Enums;

namespace SolteTia
{
    public static class SqlUtils
    {
        /// <summary>
        /// Uses the server from the INI settings and the system login derived from the IPO database
        /// name.
        /// </summary>
        public static bool IsServerLoginExists(string name)
        {
            return IsServerLoginExists(IniSettingsHelper.IniSettings.IPO_Server, name,
                IniSettingsModel.GetSystemLogin(IniSettingsHelper.IniSettings.IPO_Base),
                "<SYSTEM_PASSWORD>");
        }

        /// <summary>
        /// Connects to the master database, because the server logins are listed in
        /// master.dbo.syslogins. A null name is sent as DBNull, so the comparison matches no row
        /// and the result is false.
        /// </summary>
        public static bool IsServerLoginExists(string server, string name, string sysLogin, string sysPassword)
        {
            string connetionString = "data source =" + server + ";Initial Catalog=master;User id=" + sysLogin +
                                     ";Password=" + sysPassword;

            using (var context = new System.Data.Entity.DbContext(connetionString))
            {
                int count = context.Database.SqlQuery<int>("Select count (0) from master.dbo.syslogins where name = @name",
                    new SqlParameter("@name", (object)name ?? DBNull.Value)).FirstOrDefault();

                return count > 0;
            }
        }

        /// <summary>
        /// Runs in the current database with its admin connection, because database users are
        /// listed per database in sys.database_principals.
        /// </summary>
        public static bool IsDBUserExists(string name)
        {
            string connetionString = DatabaseLogic.GetCurrentConnectionAsAdmin();

            using (var context = new System.Data.Entity.DbContext(connetionString))
            {
                int count = context.Database.SqlQuery<int>("select count(0) from sys.database_principals where name = @name",
                    new SqlParameter("@name", (object)name ?? DBNull.Value)).FirstOrDefault();

                return count > 0;
            }
        }
    }
}
