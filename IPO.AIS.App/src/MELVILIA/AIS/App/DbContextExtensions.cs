/*
 * Runs a raw SQL command on a DbContext's database through Exec, with an optional transactional
 * behavior.
 */
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Windows;
using EdExtensions;
using SolteTia.CommonUI;

namespace MELVILIA.AIS.App;

internal static class DbContextExtensions
{
    public static void Exec(this DbContext db, string sql, TransactionalBehavior? tb = null)
    {
        // Null leaves the choice to Entity Framework's default overload.
        if (tb != null)
            db.Database.ExecuteSqlCommand((TransactionalBehavior)tb, sql);
        else
            db.Database.ExecuteSqlCommand(sql);
    }
}
