/*
 * Reports whether a server login or a database user with a given name exists. It counts matching
 * rows in SQL Server catalog views through a short-lived Entity Framework DbContext built from a
 * connection string.
 */
using System;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;

namespace MELVILIA.AIS.App
{
    public static class SqlUtils
    {
        /// <summary>
        /// Есть или нет указанный логин на сервере
        /// </summary>
        public static bool IsServerLoginExists(string name)
        {
            // Uses the server from the ini settings, the system login derived from the IPO
            // database name, and DatabaseLogic's system password.
            return IsServerLoginExists(
                IniSettingsHelper.IniSettings.IPO_Server,
                name,
                IniSettingsModel.GetSystemLogin(IniSettingsHelper.IniSettings.IPO_Base), DatabaseLogic.SystemPassword);
        }

        /// <summary>
        /// Есть или нет указанный логин на сервере
        /// </summary>
        public static bool IsServerLoginExists(string server, string name, string sysLogin, string sysPassword)
        {
            // Connects to master, so the lookup covers logins of the whole server.
            string strConn = "data source =" + server + ";Initial Catalog=master;User id=" + sysLogin + ";Password=" + sysPassword;

            using (var db = new DbContext(strConn))
            {
                // A null name is sent as DBNull. The comparison name = NULL matches no row, so the
                // result is false.
                int result = db.Database.SqlQuery<int>("Select count (0) from master.dbo.syslogins where name = @name ",
                    new SqlParameter("@name", (object)name ?? DBNull.Value)).FirstOrDefault();
                return result > 0;
            }
        }

        /// <summary>
        /// Есть или нет пользователь на сервере
        /// </summary>
        public static bool IsDBUserExists(string name)
        {
            // Searches sys.database_principals of whichever database the admin connection string
            // names.
            string strConn = DatabaseLogic.GetCurrentConnectionAsAdmin();
            using (var db = new DbContext(strConn))
            {
                int result = db.Database.SqlQuery<int>(
                    "select count(0) from sys.database_principals where name = @name ",
                    new SqlParameter("@name", (object)name ?? DBNull.Value)).FirstOrDefault();
                return result > 0;
            }
        }
    }
}
