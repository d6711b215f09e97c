/*
 * Loads the documents filed under one nomenclature ISN as DocRcModel objects and assigns each a
 * group number so that linked documents share a group. The public entry point picks a loader by
 * DeloProviderHolder.ApiKind. The Eapi loader builds and runs one SQL query, turns each row into a
 * model, then runs one link query per document to fill LinkedRcsIsns and NumGroup. The Graf loader
 * gets its models from GetRCsPureAsync and groups them by list index. Both loaders return the list
 * ordered by NumInKeep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Data;
using EdExtensions;
using SolteTia.Constants;
using SolteTia.Extensions;
using SolteTia.Loggers;
using EdDelo;
namespace SolteTia.TelleNor
{
    /// <summary>
    /// Класс с кастомными запросами.
    /// </summary>
    public static partial class SqlQueriesCustom
    {
        /// <summary>
        /// Exceptions from the Eapi loader reach the caller. Failures in the other loader are shown
        /// in an error box, and the caller gets an empty list.
        /// </summary>
        public static async Task<List<DocRcModel>> GetDocRCsByNomenclIsnAsync(int nomIsn)
        {
            if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
            {
                return await GetDocRCsByNomenclIsnInternalEapiAsync(nomIsn);
            }

            // A failed Graf load looks the same to the caller as a nomenclature with no documents.
            try
            {
                return await GetDocRCsByNomenclIsnInternalGrafAsync(nomIsn);
            }
            catch (Exception e)
            {
                EdMessageBox.ShowError(e.Message, "Ошибка");
                return new List<DocRcModel>();
            }
        }

        /// <summary>
        /// Загружает из БД список документов (с кастомными реквизитами) по ИСН дела.
        /// Используется для экспорта дела в Excel.
        /// </summary>
        private static async Task<List<DocRcModel>> GetDocRCsByNomenclIsnInternalEapiAsync(int nomIsn)
        {
            List<DocRcModel> result = new List<DocRcModel>();

            // A literal SQL null keeps the NumInKeep and InInvAnnotation columns in the result
            // even when the additional property does not exist.
            string numInKeepQuery = "null";
            string noteInInvenQuery = "null";
            // Exactly one of these two row-limit fragments survives. On Oracle the subquery
            // becomes "SELECT Surname ... where ... and rownum = 1"; otherwise it becomes "SELECT
            // TOP 1 Surname ... where ...".
            string frSQL = " TOP 1 "; // MSSQL
            string frORA = " and rownum = 1 "; // Oracle
            if (EapiStatic.OfficeIni.DBMSType == DatabaseKind.Oracle)
            {
                frSQL = "";
            }
            else
            {
                frORA = "";
            }

            if (await AddPropsUtils.IsDpExistsInDbAsync(AddPropsUtils.AP_NumInKeep))
            {
                // The value is read from the attribute table only when the check reports that the
                // additional property exists. Otherwise the column stays a literal null
                // and the storage number falls back to 0 further down.
                numInKeepQuery = " (SELECT numInKeep FROM AR_RC_VALUE WHERE ISN_RC = JOR.ISN_DOC) ";
            }

            // When this property is absent, InInvAnnotation is null, and Convert.ToString turns it
            // into an empty string further down.
            if (await AddPropsUtils.IsDpExistsInDbAsync(AddPropsUtils.AP_NoteInInven))
            {
                noteInInvenQuery = " (SELECT noteInInven FROM AR_RC_VALUE WHERE ISN_RC = JOR.ISN_DOC) ";
            }

            // Journal entries are filtered by nomenclature ISN with OWNER_FLAG = 1. For KIND_DOC 3
            // the Correspondent comes from the first signer's surname. For 2 it comes from the
            // citizen on the REF_LETTER row with ORDERNUM 1, and for 1 from the organization on
            // the REF_CORRESP row with ORDERNUM 1 and CORRESP_KIND 1. Any other kind gives null.
            // NonECPFileCount counts the REF_FILE rows that have no REF_FILE_EDS row.
            string queryEapi =
                "SELECT " +
                "  DISTINCT JOR.ISN_DOC, JOR.KIND_DOC, " +
                numInKeepQuery + " as NumInKeep, " +
                "  DR.FREE_NUM, DR.DOC_DATE, DR.ANNOTAT, DR.NOTE, " +
                "  case " +
                "      when JOR.KIND_DOC = 3 then " +
                "          (SELECT " + frSQL + " Surname FROM DEPARTMENT join DOC_SIGN on DOC_SIGN.DUE_PERSON = DEPARTMENT.DUE where DOC_SIGN.ISN_DOC = DR.ISN_DOC " + frORA + ") " +
                "      when JOR.KIND_DOC = 2 then " +
                "          (SELECT " + frSQL + " CITIZEN_SURNAME FROM CITIZEN WHERE ISN_CITIZEN = RL.ISN_CITIZEN " + frORA + ") " +
                "      when JOR.KIND_DOC = 1 then " +
                "          (SELECT " + frSQL + " CLASSIF_NAME FROM ORGANIZ_CL WHERE DUE = RC.DUE_ORGANIZ " + frORA + ") " +
                "  else " +
                "      null " +
                "  end AS Correspondent, " +
                "SC.GRIF_NAME, DR.E_DOCUMENT, " +
                "  (SELECT COUNT(0) FROM REF_LINK WHERE ISN_REF_DOC = JOR.ISN_DOC) as RefDocNum, " +
                "  (SELECT COUNT(0) FROM REF_FILE WHERE ISN_REF_DOC = JOR.ISN_DOC) as RefFileNum, " +
                "  (SELECT COUNT(0) FROM REF_FILE RF WHERE ISN_REF_DOC = JOR.ISN_DOC AND NOT EXISTS(SELECT 1 FROM REF_FILE_EDS WHERE ISN_REF_FILE = RF.ISN_REF_FILE)) as NonECPFileCount,   " +
                 noteInInvenQuery + " as InInvAnnotation, null as NumGroup " +
                "FROM " +
                "  JOURNAL JOR " +
                "  left join DOC_RC DR on DR.ISN_DOC = JOR.ISN_DOC " +
                "  left join REF_LETTER RL on RL.ISN_DOC_INP = JOR.ISN_DOC AND RL.ORDERNUM = 1 " +
                "  left join REF_CORRESP RC on RC.ISN_DOC_INP = JOR.ISN_DOC AND RC.ORDERNUM = 1 AND RC.CORRESP_KIND=1" +
                "  left join SECURITY_CL SC on SC.SECURLEVEL = DR.SECURLEVEL " +
                "WHERE " + $"  JOR.ISN_NOMENC = {nomIsn} AND JOR.OWNER_FLAG = 1 " +
                "ORDER BY " +
                "  DR.DOC_DATE, JOR.KIND_DOC, DR.FREE_NUM";

            // A query that returns no rows makes the method return the empty list at once, without
            // the grouping pass.
            DataTable dt = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(queryEapi);

            if (dt.Rows.Count == 0)
            {
                return result; // Если дело не содержит записей.
            }
            // These two dumps list the column names and each value with its runtime type. They are
            // written to the trace log only when the catch block below runs.
            StringBuilder sb = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            try
            {
                // LOG
                foreach (DataRow row in dt.Rows)
                {
                    // Columns
                    int counter1 = 1;
                    foreach (var column in dt.Columns)
                    {
                        sb.Append(counter1 + ")" + column + "   ");
                        counter1++;
                    }
                    sb.AppendLine();
                    // Rows
                    int counter2 = 1;
                    foreach (var member in row.ItemArray)
                    {
                        sb.Append(counter2 + ")" + member + "(" + member.GetType().Name + ")   ");
                        counter2++;
                    }
                    counter1 = 1;
                    counter2 = 1;
                    sb.AppendLine();
                }


                // Conversion failures in the guarded fields are swallowed and leave defaults.
                // Failures in the unguarded fields jump to the catch block, and that aborts the
                // whole load.
                foreach (DataRow row in dt.Rows)
                {
                    // Проставляем, если не входит в старую версию.
                    int? e_document = null;
                    // E_DOCUMENT is read only when the provider reports a database version above
                    // 15.3; otherwise it stays null.
                    try
                    {
                        if (DeloProviderHolder.CurrentProvider.IsDBVerGreaterThan15_3)
                        {
                            e_document = Convert.ToInt32(row["E_DOCUMENT"]);
                        }
                    }
                    catch
                    {
                    }

                    // Проставляем, если не входит в старую версию.
                    int numinkeep = 0;
                    // Only a decimal value is taken. Null or any other type leaves 0; for example,
                    // 12.0m becomes 12.
                    try
                    {
                        object obj = row["NumInKeep"];
                        if (obj is decimal)
                        {
                            decimal NumInKeepValue = (decimal)obj;
                            numinkeep = Decimal.ToInt32(NumInKeepValue);
                        }
                    }
                    catch
                    {
                    }

                    // Не должно быть уже присвоенным.
                    int? numgroup = null;
                    // The query selects NumGroup as a literal null. That value is not an int, so
                    // numgroup stays null here and the grouping pass below assigns it.
                    try
                    {
                        object obj = row["NumGroup"];
                        if (obj is int)
                        {
                            int ng = (int)obj;
                            numgroup = ng;
                        }
                    }
                    catch
                    {
                    }

                    int refDocNum = 0;
                    int refFileNum = 0;
                    int nonECPFileCount = 0;
                    // Each count is converted only when CheckOnNull returns true; otherwise it
                    // stays 0.
                    if (row["RefDocNum"].CheckOnNull())
                    {
                        refDocNum = Convert.ToInt32(row["RefDocNum"]);
                    }
                    if (row["RefFileNum"].CheckOnNull())
                    {
                        refFileNum = Convert.ToInt32(row["RefFileNum"]);
                    }
                    if (row["NonECPFileCount"].CheckOnNull())
                    {
                        nonECPFileCount = Convert.ToInt32(row["NonECPFileCount"]);
                    }

                    // ISN_DOC, KIND_DOC and DOC_DATE are converted without a guard. The KIND_DOC
                    // integer is cast straight to RcType.
                    int isn_doc = Convert.ToInt32(row["ISN_DOC"]);
                    int kind_docInt = Convert.ToInt32(row["KIND_DOC"]);
                    RcType kind_doc = (RcType)kind_docInt;
                    DocRcModel doc = new DocRcModel(
                        isn_doc,
                        kind_doc,
                        numinkeep,
                        Convert.ToString(row["FREE_NUM"]),
                        Convert.ToDateTime(row["DOC_DATE"]),
                        Convert.ToString(row["ANNOTAT"]),
                        Convert.ToString(row["Correspondent"]),
                        Convert.ToString(row["GRIF_NAME"]),
                        e_document,
                        refDocNum,
                        refFileNum,
                        nonECPFileCount,
                        Convert.ToString(row["InInvAnnotation"]),
                        numgroup,
                        Convert.ToString(row["Note"])
                    );
                    result.Add(doc);
                }

                // Группируем
                int n_groupnum = 0;
                // This repeats the SQL ordering (date, kind, free number) on the models. Group
                // numbers are handed out in this order.
                result = result.OrderBy(x => x.DOC_DATE).ThenBy(x => x.DocKind).ThenBy(x => x.FREE_NUM).ToList();
                foreach (DocRcModel doc in result)
                {
                    // The counter advances for every document, even one already grouped, so group
                    // numbers can have gaps. With A linking C, then B, then C: A gets 1, C gets 1,
                    // B gets 2, and C's counter value 3 goes unused.
                    n_groupnum++;
                    // Links are read for every document, since HasRefDoc needs them; only a document
                    // with no group yet opens one and hands it to its linked documents.
                    bool opensGroup = !doc.NumGroup.HasValue;
                    doc.LinkedRcsIsns = new List<int>();
                    {
                        if (opensGroup)
                            doc.NumGroup = n_groupnum;
                        // A separate query runs for each document, so the number of round trips
                        // grows with the size of the nomenclature.
                        string query892_EAPI = $"SELECT ISN_LINKED_DOC FROM REF_LINK WHERE ISN_REF_DOC = {doc.Isn}";
                        DataTable dt2 = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query892_EAPI);
                        foreach (DataRow row in dt2.Rows)
                        {
                            // Columns
                            int counter1 = 1;
                            foreach (var column in dt2.Columns)
                            {
                                sb2.Append(counter1 + ")" + column + "   ");
                                counter1++;
                            }
                            sb2.AppendLine();
                            // Rows
                            int counter2 = 1;
                            foreach (var member in row.ItemArray)
                            {
                                sb2.Append(counter2 + ")" + member + "(" + member.GetType().Name + ")   ");
                                counter2++;
                            }
                            counter1 = 1;
                            counter2 = 1;
                            sb2.AppendLine();
                        }

                        // A document without links keeps an empty LinkedRcsIsns list. It also
                        // keeps the group it opened, if it opened one.
                        if (dt2.Rows.Count == 0)
                        {
                            continue;
                        }

                        foreach (DataRow row in dt2.Rows)
                        {
                            // Null link targets are skipped. They are neither recorded nor
                            // grouped.
                            if (!row["ISN_LINKED_DOC"].CheckOnNull())
                            {
                                continue;
                            }
                            int ldocIsn = Convert.ToInt32(row["ISN_LINKED_DOC"]);
                            doc.LinkedRcsIsns.Add(ldocIsn);
                            foreach (DocRcModel doc1 in result)
                            {
                                // Only a document that opened its own group passes the group on. A
                                // document that joined an earlier group records its links but does
                                // not extend that group to them. An already numbered target is
                                // never renumbered.
                                if (opensGroup && doc1.Isn == ldocIsn && !doc1.NumGroup.HasValue)
                                {
                                    doc1.NumGroup = n_groupnum;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception and both dumps are traced under this method's name, and then the
                // exception is thrown again to the caller.
                LoggerBase<TraceLogger>.Instance.Write(ex.ToString(), "GetDocRCsByNomenclIsnInternalEapiAsync");
                LoggerBase<TraceLogger>.Instance.Write(sb.ToString(), "GetDocRCsByNomenclIsnInternalEapiAsync");
                LoggerBase<TraceLogger>.Instance.Write("2----------------------------", "GetDocRCsByNomenclIsnInternalEapiAsync");
                LoggerBase<TraceLogger>.Instance.Write(sb2.ToString(), "GetDocRCsByNomenclIsnInternalEapiAsync");
                LoggerBase<TraceLogger>.Instance.Write("end--------------------------", "GetDocRCsByNomenclIsnInternalEapiAsync");
                throw ex;
            }

            // OrderBy is stable, so documents with equal NumInKeep keep their date, kind and
            // number order. This matters when the property is absent and every value is 0.
            result = result.OrderBy(x => x.NumInKeep).ToList();
            return result; // Возвращаем результат
        }

        /// <summary>
        /// Groups here are numbered by zero-based list index, not by a counter. With document 0
        /// linking to document 2, then document 1, the groups come out as 0, 1, 0.
        /// </summary>
        private static async Task<List<DocRcModel>> GetDocRCsByNomenclIsnInternalGrafAsync(int nomIsn)
        {
            // Загружаем все документы дела (ISN_NOMENC).
            var result = await GetRCsPureAsync(nomIsn);

            // Проход по каждому документу.
            for (int i = 0; i < result.Count; i++)
            {
                DocRcModel doc = result[i];
                // A document that already has a group neither takes a new number nor passes a
                // group to its own links.
                if (doc.NumGroup.HasValue)
                {
                    continue;
                }

                // Индексируем каждый документ.
                doc.NumGroup = i;

                // Находим связанные документы внутри результата по ISN.
                // Устанавливаем им такой же номер группы.
                if (doc.LinkedRcsIsns.Count == 0)
                {
                    continue;
                }

                // Each linked ISN is looked up in the whole list. Only matches that have no group
                // yet take index i, so earlier groupings are never overwritten.
                foreach (int linkedRcIsn in doc.LinkedRcsIsns)
                {
                    var foundLinkedRcs = result
                        .Where(x => x.Isn == linkedRcIsn && !x.NumGroup.HasValue)
                        .ToList();

                    foundLinkedRcs.ForEach(x => x.NumGroup = i);
                }
            }


            // As in the Eapi loader, this stable sort by NumInKeep keeps the order from
            // GetRCsPureAsync among equal values.
            return result.OrderBy(x => x.NumInKeep).ToList();
        }
    }
}
