using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace EdDelo
{
    /// <summary>
    /// Database provider via its API.
    /// </summary>
    public sealed partial class EapiProvider : BaseProvider, IDeloProvider
    {
        /// <summary>
        /// Builds the flat card for one document; returns null when no row matches rcIsn or the
        /// joins to DEPARTMENT and DOCGROUP_CL drop it.
        /// </summary>
        public async Task<DpFlatRc> GetFlatRcSqlAsync(int rcIsn)
        {
            DataTable table = await ExecuteDynamicAsync(@" select  DOC_RC.ISN_DOC,  DEPARTMENT.DUE,  DOC_RC.KIND_DOC,  DOC_RC.FREE_NUM,  DOC_RC.DOC_DATE,  DOC_RC.PLAN_DATE,  DOC_RC.ANNOTAT,  DOC_RC.ISCOLLECTIVE,  DOC_RC.ANONIM,  DOCGROUP_CL.ISN_NODE,  DOC_RC.FACT_DATE,  DOC_RC.NOTE from DOC_RC join DEPARTMENT  on DEPARTMENT.ISN_NODE = DOC_RC.ISN_CARD_REG  join DOCGROUP_CL on DOCGROUP_CL.DUE     = DOC_RC.DUE_DOCGROUP  where DOC_RC.ISN_DOC = " + rcIsn.ToString());
            if (table.Rows.Count == 0) return null;
            // Column 0 is DOC_RC.ISN_DOC, not the registering department's node, despite the
            // variable name.
            int cardRegIsn = Convert.ToInt32(table.Rows[0][0]);
            int rckind = Convert.ToInt32(table.Rows[0][2]);
            // Kind is fixed at construction, so the outgoing check below reads the value passed
            // here.
            var result = new DpFlatRc(rcIsn, rckind);
            result.CardRegDue = Convert.ToString(table.Rows[0][1]);
            result.RegNumber = Convert.ToString(table.Rows[0][3]);
            // Registration date is required: a NULL DOC_DATE makes Convert.ToDateTime throw and
            // the whole call fails.
            result.RegDate = Convert.ToDateTime(table.Rows[0][4]);
            try
            {
                // The deadline is optional; a DBNull or non-date value leaves PlanDate unset
                // instead of throwing.
                dynamic date = table.Rows[0][5];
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
            // Collective and anonymous flags are read only for documents that are not outgoing;
            // for outgoing ones both keep their defaults.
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
            // Column 9 (DOCGROUP_CL.ISN_NODE) is selected but skipped; index 10 is FACT_DATE.
            dynamic fact = table.Rows[0][10];
            try
            {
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
            // An empty array, never null, is returned when the query gives no table.
            AddrModel[] result = new AddrModel[0];
            var sql = string.Format("SELECT ISN_REF_SEND, ISN_REF_DOC, SEND_PERSON, ISN_DELIVERY, SEND_DATE, ISN_CONTACT, NOTE, REG_N, REG_DATE FROM REF_SEND WHERE ISN_REF_DOC={0}", rcIsn);
            dynamic tab = await ExecuteDynamicAsync(sql);
            if (tab != null)
            {
                result = new AddrModel[tab.Rows.Count];
                for (int i = 0; i < tab.Rows.Count; i++)
                {
                    DataRow row = tab.Rows[i];
                    // Only the two keys are converted; the other columns pass through raw and may
                    // be DBNull.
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
