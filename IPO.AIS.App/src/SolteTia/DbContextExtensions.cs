/*
 * Runs a raw SQL command on a DbContext, passing the transactional behavior only when one is
 * given.
 */
using System.Data.Entity;

namespace SolteTia
{
    internal static class DbContextExtensions
    {
        public static void Exec(this DbContext db, string sql, TransactionalBehavior? tb = null)
        {
            if (tb.HasValue)
                db.Database.ExecuteSqlCommand(tb.Value, sql);
            else
                db.Database.ExecuteSqlCommand(sql);
        }
    }
}
