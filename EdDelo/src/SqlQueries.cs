using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using EdDelo.Api;

namespace EdDelo
{
    /// <summary>
    /// Запросы к базе данных СЭД через текущий провайдер (EapiProvider)
    /// </summary>
    public static class SqlQueries
    {
        /// <summary>
        /// Запись таблицы tableName с ключом ISN = isn
        /// </summary>
        public static Task<DataTable> SqlRecordQuery(int isn, string tableName)
        {
            if (!(DeloProviderMgr.Current is EapiProvider provider))
                throw new InvalidOperationException("Нет подключения к БД СЭД.");
            return provider.SelectAsync("SELECT * FROM [" + tableName.Replace("]", "]]") + "] WHERE ISN = @isn", new SqlParameter("@isn", isn));
        }
    }
}
