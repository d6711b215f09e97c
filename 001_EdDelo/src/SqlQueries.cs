using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace EdDelo
{
	/// <summary>
	/// Запросы к базе данных СЭД по подключению последнего входа (EapiProvider)
	/// </summary>
	public static class SqlQueries
	{
		/// <summary>
		/// Запись таблицы tableName с ключом ISN = isn
		/// </summary>
		public static async Task<DataTable> SqlRecordQuery(int isn, string tableName)
		{
			if (EapiProvider.LastConnectionString == null)
				throw new InvalidOperationException("Нет подключения к БД СЭД.");
			using (var connection = new SqlConnection(EapiProvider.LastConnectionString))
			using (var command = new SqlCommand("SELECT * FROM [" + tableName.Replace("]", "]]") + "] WHERE ISN = @isn", connection))
			{
				command.Parameters.AddWithValue("@isn", isn);
				await connection.OpenAsync();
				using (var reader = await command.ExecuteReaderAsync())
				{
					var table = new DataTable();
					table.Load(reader);
					return table;
				}
			}
		}
	}
}
