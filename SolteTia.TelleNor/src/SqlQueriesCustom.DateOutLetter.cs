/*
 * Looks up a record's registration date and returns it without the time of day.
 */
using EdDelo;
using SolteTia.Loggers;
using System;
using System.Threading.Tasks;
using static EdDelo.SqlQueries;

namespace SolteTia.TelleNor
{
    public static partial class SqlQueriesCustom
    {
        public static async Task<DateTime> SqlReg_DateOutLetter(int isn, RcType kind)
        {
            // If DATE_REG in the first row is null or not a DateTime, DateTime.MinValue is
            // returned instead.
            return ((await SqlRecordQuery(isn, "PCARD1")).Rows[0]["DATE_REG"] as DateTime?)?.Date ?? DateTime.MinValue.Date;
        }
    }
}
