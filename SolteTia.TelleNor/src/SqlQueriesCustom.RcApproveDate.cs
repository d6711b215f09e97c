namespace SolteTia.TelleNor
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Threading.Tasks;

    using EdDelo;

    /// <summary>
    /// This class contains reads objects from the database.
    /// </summary>
    public static partial class SqlQueriesCustom
    {
        /// <summary>
        /// Gets date of RK approve.
        /// </summary>
        /// <param name="isn">The document's isn.</param>
        /// <param name="kind">The kind of rc.</param>
        public static async Task<DateTime> GetRcApproveDate(long isn, RcType kind)
        {
            // default(DateTime) is DateTime.MinValue and is returned when no row or no usable date
            // is found.
            DateTime res = default(DateTime);
            string sql = string.Empty;

            // Any ApiKind other than Eapi takes the query API branch.
            if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
            {
                // For Rkk the correspondent date comes first and the document date second; the API
                // branch reads them in the same order.
                if (kind == RcType.Входящий)
                    sql = " select CORRESP_DATE as approveTs, DOC_RC.DOC_DATE from REF_CORRESP" +
                        string.Format(" left join DOC_RC on DOC_RC.ISN_DOC = REF_CORRESP.ISN_DOC_INP where DOC_RC.ISN_DOC={0}", isn);
                // Any other kind leaves sql empty, and the empty string is still sent to the
                // provider.
                if (kind == RcType.Исходящий || kind == RcType.Письмо)
                    sql = string.Format("select DOC_DATE as approveTs from DOC_RC where ISN_DOC={0}", isn);

                // The left join can yield several rows for one document; only the first row is
                // used.
                DataTable dt = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(sql);
                
                // if no approve rows in db
                if (dt.Rows.Count == 0)
                    return res;
                
                // first check on column containst date and get it
                if (dt.Rows[0][0] is DateTime resDt1)
                    res = resDt1;
                // else try next column
                else if (dt.Rows[0][1] is DateTime resDt2)
                    res = resDt2;
            }
            else
            {
                if (kind == RcType.Входящий)
                {
                    // Only the first item and its first correspondent are read; further matches
                    // are ignored.
                    sql = @"{source:docRcsPg(filter:{isnDoc:{equal:{value:" + isn.ToString() + @"}}}){items{docDate,refCorresps{correspDate}}}}";
                    dynamic row = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(sql);

                    // if no approve rows in db
                    if (row.data.source.items.Count == 0)
                        return res;

                    // first check on correspondent date and get it
                    if (row.data.source.items[0].refCorresps.Count > 0)
                    {
                        // The correspondent date is read through Convert.ToString and TryParse, so
                        // a null or unparsable value leaves the result at default(DateTime)
                        // instead of throwing.
                        if (DateTime.TryParse(Convert.ToString(row.data.source.items[0].refCorresps[0].correspDate), out DateTime resDt2))
                            res = resDt2;
                    }
                    // else try document date
                    if (res == default(DateTime) && row.data.source.items[0].docDate is DateTime resDt1)
                        res = resDt1;
                }
                else if (kind == RcType.Исходящий || kind == RcType.Письмо)
                {
                    // Here docDate is parsed from text, unlike the Rkk branch, which accepts it
                    // only when it is already a DateTime.
                    sql = @"{source:docRcsPg(filter:{isnDoc:{equal:{value:" + isn.ToString() + @"}}}){items{docDate}}}";
                    dynamic row = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(sql);

                    // if no approve rows in db
                    if (row.data.source.items.Count == 0)
                        return res;

                    // checker on column contains date and get it
                    if (DateTime.TryParse(Convert.ToString(row.data.source.items[0].docDate), out DateTime resDt))
                        res = resDt;
                }
            }

            return res;
        }
    }
}
