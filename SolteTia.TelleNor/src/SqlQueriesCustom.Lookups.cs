/*
 * Reads lookup data from the document database: rubric codes by prefix, the owner name of a
 * document, the list of signature kinds and a department name. Each query method checks
 * DeloProviderHolder.ApiKind and either builds SQL text (Eapi) or a GraphQL-style query string. It
 * then runs that text through DeloProviderHolder.CurrentProvider and maps the reply into plain
 * values. Failures are handled differently per method: rubrics show an error dialog, signature
 * kinds are logged, and owner and department lookups let exceptions reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using EdDelo;
using EdExtensions;
using SolteTia.CommonUI;
using SolteTia.Loggers;

namespace SolteTia.TelleNor
{
    /// <summary>
    /// Пользовательские запросы к базам данных.
    /// </summary>
    public static partial class SqlQueriesCustom
    {
        /// <summary> Получение списка элементов классификатора рубрик, удовлетворяющих префиксу. </summary>
        /// <param name="prefix">Префикс рубрики.</param>
        public static async Task<List<RubricModel>> GetRubricsByPrefixAsync(string prefix)
        {
            // Rows added before a failure stay in the list, so the caller may get a partial or
            // empty list instead of an exception.
            var result = new List<RubricModel>();

            try
            {
                var query = string.Empty;

                if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
                {
                    // Single quotes are doubled so the prefix stays inside the SQL literal, e.g.
                    // O'K becomes O''K. A null prefix interpolates as empty text, giving LIKE '%',
                    // which matches every code.
                    var sqlPrefix = prefix?.Replace("'", "''");

                    // On Oracle the code is compared as stored. On other servers both the column
                    // and the prefix are lowered, so the match there ignores case.
                    query = EapiStatic.OfficeIni.DBMSType == DatabaseKind.Oracle
                        ? $"SELECT RUBRIC_CODE, DELETED FROM RUBRIC_CL WHERE RUBRIC_CODE LIKE '{sqlPrefix}%'"
                        : $"SELECT RUBRIC_CODE, DELETED FROM RUBRIC_CL WHERE LOWER(RUBRIC_CODE) LIKE LOWER('{sqlPrefix}%')";

                    DataTable dt = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);

                    foreach (DataRow row in dt.Rows)
                    {
                        result.Add(new RubricModel(Convert.ToString(row["RUBRIC_CODE"]),
                            Convert.ToBoolean(row["DELETED"])));
                    }
                }
                else
                {
                    // Backslashes are escaped before quotes, so the backslash added in front of a
                    // quote is not doubled again, e.g. a"b becomes a\"b. A null prefix
                    // concatenates as empty text and matches everything.
                    var graphPrefix = prefix?.Replace("\\", "\\\\").Replace("\"", "\\\"");

                    // This branch returns at most 100 items, while the SQL branch has no limit. No
                    // lowering is applied here, so case handling is left to the server.
                    query = "{source:rubricClsPg(" +
                            "first:100,filter:{rubricCode:{like:{value:\"" + graphPrefix + "%\"}}}" +
                            "){items{rubricCode,deleted}}}";

                    dynamic data = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);

                    // The reply is read under "source" because the query aliases rubricClsPg with
                    // that name.
                    foreach (dynamic item in data.data.source.items)
                    {
                        result.Add(new RubricModel(Convert.ToString(item.rubricCode),
                            Convert.ToBoolean(item.deleted)));
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is shown to the user and not rethrown; the method still returns
                // whatever was collected.
                DialogFactory.ShowError(ex.GetRootMessage(), "Ошибка");
            }

            return result;
        }

        /// <summary> Получение наименования автора/организации для источника. </summary>
        /// <param name="kind">Тип источника.</param>
        /// <param name="isn">ИСН источника.</param>
        public static async Task<string> GetRcOwnerAsync(RcType kind, int isn)
        {
            // Only the three listed kinds get a query.
            string query = null;
            string result;

            if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
            {
                switch (kind)
                {
                    case RcType.Входящий:
                        // The owner is the correspondent signature on the incoming document's
                        // reference record, found through its ISN_DOC_INP link to DOC_RC.
                        query = "select CORRESP_SIGN as owner from REF_CORRESP " +
                                string.Format("left join DOC_RC on DOC_RC.ISN_DOC = REF_CORRESP.ISN_DOC_INP " +
                                              "where DOC_RC.ISN_DOC={0}", isn);
                        break;

                    case RcType.Письмо:
                        query = "select CITIZEN_SURNAME from CITIZEN left join REF_LETTER on REF_LETTER.ISN_CITIZEN = CITIZEN.ISN_CITIZEN " +
                                string.Format("left join DOC_RC on DOC_RC.ISN_DOC = REF_LETTER.ISN_DOC_INP " +
                                              "where DOC_RC.ISN_DOC={0}", isn);
                        break;

                    case RcType.Исходящий:
                        // For outgoing documents the owner is the surname of the signing person,
                        // matched by DEPARTMENT.DUE against DOC_SIGN.DUE_PERSON.
                        query = "select SURNAME as owner from DEPARTMENT left join DOC_SIGN on DOC_SIGN.DUE_PERSON = DEPARTMENT.DUE " +
                                string.Format("left join DOC_RC on DOC_RC.ISN_DOC = DOC_SIGN.ISN_DOC " +
                                              "where DOC_RC.ISN_DOC={0}", isn);
                        break;
                }

                result = await DeloProviderHolder.CurrentProvider.ExecuteScalarAsync<string>(query);
            }
            else
            {
                switch (kind)
                {
                    case RcType.Входящий:
                        // isn is an int, so only digits are concatenated into the query text.
                        query = "{getDocRc(isnDoc:" + isn + "){refCorresps{correspSign}}}";
                        break;

                    case RcType.Письмо:
                        query = "{getDocRc(isnDoc:" + isn + "){refLetters{citizen{citizenSurname}}}}";
                        break;

                    case RcType.Исходящий:
                        query = "{getDocRc(isnDoc:" + isn + "){docSigns{person{surname}}}}";
                        break;
                }

                result = await DeloProviderHolder.CurrentProvider.ExecuteScalarAsync<string>(query);
            }

            // A null result becomes an empty string. The value is trimmed and then capped at 300
            // characters, e.g. a 350-character name returns its first 300.
            var earlyCast = Convert.ToString(result)?.Trim() ?? string.Empty;

            return (earlyCast.Length > 300) ? earlyCast.Substring(0, 300) : earlyCast;
        }

        /// <summary> Получение списка видов подписи. </summary>
        public static async Task<string[]> GetSignKindsAsync()
        {
            // On failure the error is logged, and the entries read so far are returned as an
            // array.
            var result = new List<string>();
            string query;

            try
            {
                if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
                {
                    // Both branches order by weight ascending, so the two APIs return names in the
                    // same sequence.
                    query = "SELECT classif_name from sign_kind_cl order by weight";
                    DataTable dt = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);

                    foreach (DataRow row in dt.Rows)
                    {
                        // The column is read by position. Convert.ToString turns DBNull into an
                        // empty string, so the Trim call does not fail on it.
                        var strValue = Convert.ToString(row[0]);
                        result.Add(strValue.Trim());
                    }
                }
                else
                {
                    // The reply is limited to 1000 signature kinds.
                    query = "{signKindClsPg(first:1000,orderby:{weight:Asc}){items{classifName}}}";
                    dynamic data = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);

                    foreach (dynamic item in data.data.signKindClsPg.items)
                    {
                        var strValue = Convert.ToString(item.classifName);
                        result.Add(strValue.Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                // The log entry carries the method name so it can be traced to this lookup.
                LoggerBase<TraceLogger>.Instance.Write($"{ex.GetRootMessage()} [GetSignKinds]", nameof(GetSignKindsAsync));
            }

            return result.ToArray();
        }

        /// <summary> Получение наименования подразделения по его коду. </summary>
        /// <param name="dueCode">Код подразделения.</param>
        public static async Task<string> GetDepartmentNameByDueCodeAsync(string dueCode)
        {
            // No error handling here. A missing department or name yields an empty string.
            var department = await DeloProviderHolder.CurrentProvider.GetDepartmentByDueAsync(dueCode);

            return department?.Name?.Trim() ?? string.Empty;
        }
    }
}
