/*
 * Loads departments and nomenclature cases from the Delo back end. Each public method checks
 * DeloProviderHolder.ApiKind and sends either SQL text (Eapi) or a braces-style query string
 * through DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync. The department lookup selects
 * non-node departments whose DEPARTMENT_DUE matches a card's DCode and sets EST_PRAVO on them. It
 * then fetches missing parents by ISN_HIGH_NODE round after round, and sorts the result by
 * CLASSIF_NAME. The nomenclature lookups map result rows or items to NomenclDeloModel through the
 * converter methods at the end.
 */
using EdDelo;
using EdExtensions;
using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;

namespace SolteTia.TelleNor
{
    public static partial class SqlQueriesCustom
    {
        /// <summary>
        /// Отдает список подразделений по картотеке.
        /// </summary>
        /// <param name="loadNomencl">Если true то на каждое подразделение подгружается список номенклатурных дел, если false то не подгружается</param>
        /// <returns>Список подразделений.</returns>
        public static async Task<List<DepartmentModel>> GetDepartmentsForNomenclsAsync(List<CardIndexModel> cards, bool loadNomencl = false)
        {
            // Both branches take the same arguments and return the same shape, so callers never
            // see which API answered.
            if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
                return await GetDepartmentsForNomenclsInternalEapiAsync(cards, loadNomencl);
            else
                return await GetDepartmentsForNomenclsInternalGrafAsync(cards, loadNomencl);
        }

        /// <summary>
        /// Only directly matched departments are flagged, while parents fetched later come straight
        /// from RecordsetToDepListForEapiAsync.
        /// </summary>
        private static async Task<List<DepartmentModel>> GetDepartmentsForNomenclsInternalEapiAsync(List<CardIndexModel> cards, bool loadNomencl)
        {
            // Builds an IN list with SQL quotes doubled: DCodes "0.1." and "O'K" give ('0.1.',
            // 'O''K'). A null DCode gives ''.
            string cardDuesStr = "(" + string.Join(", ", cards.Select(x => "'" + x.DCode?.Replace("'", "''") + "'")) + ")";
            string nomFilter = " AND ";
            nomFilter += "DEPARTMENT_DUE in " + cardDuesStr;

            // The ChildCount subquery counts non-node departments whose ISN_HIGH_NODE is this
            // row's ISN_NODE. IS_NODE = 0 and ISN_HIGH_NODE IS NOT NULL leave out rows without a
            // parent.
            string query = "SELECT  (SELECT COUNT(*) FROM DEPARTMENT WHERE ISN_HIGH_NODE = DEP.ISN_NODE AND IS_NODE = 0) AS ChildCount,  CLASSIF_NAME, ISN_NODE, ISN_HIGH_NODE, DUE, START_DATE, END_DATE, DELETED, DEPARTMENT_DUE, DEPARTMENT_INDEX, IS_NODE  FROM DEPARTMENT DEP WHERE IS_NODE = 0 AND ISN_HIGH_NODE IS NOT NULL " + nomFilter;

            DataTable dt = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);
            // With no matching department, the method returns before any parent lookup.
            if (dt.Rows.Count == 0)
                return new List<DepartmentModel>();

            // loadNomencl is passed through unchanged, so the converter decides whether cases are
            // loaded for each department.
            List<DepartmentModel> result = await RecordsetToDepListForEapiAsync(dt, loadNomencl);

            foreach (DepartmentModel dep in result)
            {
                dep.EST_PRAVO = true;
            }

            // Добираем родителей
            string parentsFilter = string.Empty;
            // find is overwritten for each department inside the scan. Only the assignments after
            // the scan decide whether the loop repeats.
            bool find = false;
            do
            {
                foreach (DepartmentModel dep in result)
                {
                    if (dep.ISN_HIGH_NODE != 0)
                    {
                        // The check runs against result, which also holds parents added in earlier
                        // rounds. Two children of the same missing parent both add its id, giving
                        // a filter such as "7,7", which the IN clause accepts.
                        find = result.Any(x => x.ISN_NODE == dep.ISN_HIGH_NODE);
                        if (!find)
                            parentsFilter += dep.ISN_HIGH_NODE.ToString() + ",";
                    }
                }
                if (parentsFilter != string.Empty)
                {
                    // Drops the trailing comma: "12,15," becomes "12,15".
                    parentsFilter = parentsFilter.Remove(parentsFilter.Length - 1);

                    // The parent query keeps IS_NODE = 0 and ISN_HIGH_NODE IS NOT NULL, so a
                    // requested parent with a null ISN_HIGH_NODE is not returned.
                    query = "SELECT  (SELECT COUNT(*) FROM DEPARTMENT WHERE ISN_HIGH_NODE = DEP.ISN_NODE AND IS_NODE = 0) AS ChildCount,  CLASSIF_NAME, ISN_NODE, ISN_HIGH_NODE, DUE, START_DATE, END_DATE, DELETED, DEPARTMENT_DUE, DEPARTMENT_INDEX, IS_NODE  FROM DEPARTMENT DEP WHERE IS_NODE = 0 AND ISN_HIGH_NODE IS NOT NULL AND ISN_NODE in (" + parentsFilter + ")";
                    DataTable dt2 = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);
                    // If none of the requested parents come back, the departments already found
                    // are returned as they are.
                    if (dt2.Rows.Count == 0)
                        break;

                    List<DepartmentModel> parentList = await RecordsetToDepListForEapiAsync(dt2, loadNomencl);

                    result.AddRange(parentList);

                    // Another round is forced because the parents just added may have missing
                    // parents of their own.
                    find = true;
                }
                else
                    find = false;

                // The filter is cleared so ids from one round are not re-sent in the next.
                parentsFilter = string.Empty;

            } while (find);

            // Directly matched departments and fetched parents are sorted together.
            return result.OrderBy(x => x.CLASSIF_NAME).ToList();
        }

        private static async Task<List<DepartmentModel>> GetDepartmentsForNomenclsInternalGrafAsync(List<CardIndexModel> cards, bool loadNomencl)
        {
            // Escapes backslashes, then quotes, for each DCode: a"b becomes {value:"a\"b"}.
            // Entries are joined with no separator.
            string cardDuesStr = string.Join("", cards.Select(x => "{value:\"" + x.DCode?.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}"));
            string nomFilter = "{departmentDue:{in:[" + cardDuesStr + "]}}";
            // The filter matches the SQL branch: isNode 0, isnHighNode not null, and departmentDue
            // in the card list. Unlike the SQL branch, no child count is requested.
            string query = "{departmentsPg(filter:{and:[{isNode:{equal:{value:0}}}{isnHighNode:{isNull:false}}" + nomFilter + "]}){items{due,isnHighNode,isnNode,classifName,deleted,isNode,departmentDue,departmentIndex,startDate,endDate}}}";

            dynamic response = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);

            List<DepartmentModel> depList = new List<DepartmentModel>();
            foreach (object item in response.data.departmentsPg.items)
                depList.Add(GetDepartmentFromGraf(item));
            foreach (DepartmentModel dep in depList)
            {
                dep.EST_PRAVO = true;
            }

            // When every nonzero isnHighNode is already present, this returns the same sorted list
            // the loop would give after one empty round, without scanning.
            if (IsAllItemsGotParents(ref depList))
                return depList.OrderBy(x => x.CLASSIF_NAME).ToList();
            else
            {
                // Нужно дополучить родителей
                string parentsFilter = string.Empty;
                bool find = false;
                do
                {
                    foreach (DepartmentModel dep in depList)
                    {
                        if (dep.ISN_HIGH_NODE != 0)
                        {
                            find = depList.Any(x => x.ISN_NODE == dep.ISN_HIGH_NODE);
                            if (!find)
                                parentsFilter += dep.ISN_HIGH_NODE.ToString() + ",";
                        }
                    }
                    if (parentsFilter != string.Empty)
                    {
                        parentsFilter = parentsFilter.Remove(parentsFilter.Length - 1);
                        // Parents are requested by isnNode alone, so a top-level parent can come
                        // back. Its null isnHighNode is mapped to 0, and 0 ends the search for
                        // that branch.
                        query = "{departmentsPg(filter:{isnNode:{in:[" + parentsFilter + "]}}){items{due,isnHighNode,isnNode,classifName,deleted,isNode,departmentDue,departmentIndex,startDate,endDate}}}";
                        response = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);

                        List<DepartmentModel> parentList = new List<DepartmentModel>();
                        foreach (object item in response.data.departmentsPg.items)
                            parentList.Add(GetDepartmentFromGraf(item));
                        // As in the SQL branch, when none of the requested parents come back the
                        // departments already found are returned as they are.
                        if (parentList.Count == 0)
                            break;

                        depList.AddRange(parentList);

                        // As in the SQL branch, a successful round always triggers one more scan
                        // for newly exposed missing parents.
                        find = true;
                    }
                    else
                        find = false;

                    parentsFilter = string.Empty;

                } while (find);

                return depList.OrderBy(x => x.CLASSIF_NAME).ToList();
            }
        }

        /// <summary>
        /// Проверяет целостность списка подразделений по ссылкам на родительское подразделения. 
        /// Каждый (кроме основного) должен иметь запись о родителе хотя бы не уровень выше.
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        private static bool IsAllItemsGotParents(ref List<DepartmentModel> items)
        {
            // Returns false at the first item whose nonzero ISN_HIGH_NODE matches no ISN_NODE in
            // the list. An empty list returns true. Example: nodes {1→0, 2→1, 3→9} fail on node 3.
            foreach (DepartmentModel currentItem in items)
            {
                if (currentItem.ISN_HIGH_NODE == 0)
                    continue;

                var firstParent = items.FirstOrDefault(x => currentItem.ISN_HIGH_NODE != 0 && x.ISN_NODE == currentItem.ISN_HIGH_NODE);

                if (firstParent == null)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Отдает номенклатурные дела.
        /// </summary>
        /// <returns></returns>
        public static async Task<List<NomenclDeloModel>> GetNomenclListForDepartmentAsync(string due)
        {
            List<NomenclDeloModel> result = new List<NomenclDeloModel>();
            // A null or empty due returns null rather than an empty list, and the list created
            // above is dropped.
            if (string.IsNullOrEmpty(due))
                return null;

            if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
            {
                // Single quotes in due are doubled, so O'K becomes 'O''K'. Every matching row is
                // mapped.
                string query = "select * from nomenkl_cl where nomenkl_cl.due='" + due.Replace("'", "''") + "'";
                DataTable dt = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);
                foreach (DataRow row in dt.Rows)
                    result.Add(GetNomenclDeloModelFromEapi(row));
            }
            else
            {
                // first:500 caps this branch at 500 cases, while the SQL branch has no limit. The
                // items are read back under the alias source.
                string query = "{source:nomenklClsPg(first:500,filter:{due:{equal:{value:\"" + due.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}}}){items{due,isnLclassif,eDocument,endYear,archFlag,classifName,yearNumber,nomNumber,security,shelfLife,note,closed,article}}}";
                dynamic response = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);
                foreach (var item in response.data.source.items)
                    result.Add(GetNomenclDeloModelFromGraf(item));
            }

            return result;
        }

        /// <summary>
        /// Отдает номенклатурное дело по ISN_LCLASSIF.
        /// </summary>
        /// <returns></returns>
        public static async Task<NomenclDeloModel> GetNomenclByIsnAsync(int isn)
        {
            // Stays null when no case has the given ISN.
            NomenclDeloModel result = null;
            if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
            {
                // isn is an int, so it is formatted into the text without quoting.
                string query = string.Format("select * from nomenkl_cl where nomenkl_cl.ISN_LCLASSIF={0}", isn);
                DataTable dt = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);
                // Only the first row is mapped, and the loop exits right after.
                foreach (DataRow row in dt.Rows)
                {
                    result = GetNomenclDeloModelFromEapi(row);
                    break;
                }
            }
            else
            {
                string query = "{nomenklClsPg(filter:{isnLclassif:{equal:{value:" + isn.ToString() + "}}}){items{due,isnLclassif,eDocument,endYear,archFlag,classifName,yearNumber,nomNumber,security,shelfLife,note,closed,article}}}";
                dynamic response = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(query);
                foreach (dynamic item in response.data.nomenklClsPg.items)
                {
                    result = GetNomenclDeloModelFromGraf(item);
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// END_YEAR, E_DOCUMENT and ARCH_FLAG are read inside empty catch blocks. DBNull or any
        /// read or conversion error leaves null, null and 0 respectively.
        /// </summary>
        private static NomenclDeloModel GetNomenclDeloModelFromEapi(DataRow row)
        {
            NomenclDeloModel nomenklMdl = null;
            int? END_YEAR = null;
            try
            {
                if ((row["END_YEAR"].GetType() != typeof(DBNull)))
                    END_YEAR = Convert.ToInt32(row["END_YEAR"]);
            }
            catch
            { }
            int? E_DOCUMENT = null;
            // E_DOCUMENT is read only when the provider reports IsDBVerGreaterThan15_3. Otherwise
            // it stays null.
            if (DeloProviderHolder.CurrentProvider.IsDBVerGreaterThan15_3)
            {
                try
                {
                    if ((row["E_DOCUMENT"].GetType() != typeof(DBNull)))
                        E_DOCUMENT = Convert.ToInt32(row["E_DOCUMENT"]);
                }
                catch
                { }
            }
            int arch = 0;
            try
            {
                if ((row["ARCH_FLAG"].GetType() != typeof(DBNull)))
                    arch = Convert.ToInt32(row["ARCH_FLAG"]);
            }
            catch
            { }

            // The remaining columns are converted without guards. Convert.ToInt32 throws on DBNull
            // in ISN_LCLASSIF, YEAR_NUMBER or CLOSED, while Convert.ToString turns DBNull text
            // columns into empty strings.
            nomenklMdl = new NomenclDeloModel(Convert.ToInt32(row["ISN_LCLASSIF"])
                                          , Convert.ToString(row["CLASSIF_NAME"])
                                          , Convert.ToInt32(row["YEAR_NUMBER"])
                                          , END_YEAR
                                          , Convert.ToString(row["DUE"])
                                          , Convert.ToString(row["NOM_NUMBER"])
                                          , Convert.ToString(row["SECURITY"])
                                          , E_DOCUMENT
                                          , arch
                                          , Convert.ToString(row["SHELF_LIFE"])
                                          , Convert.ToString(row["NOTE"])
                                          , Convert.ToInt32(row["CLOSED"])
                                          , Convert.ToString(row["ARTICLE"])
                                          );
            return nomenklMdl;
        }

        /// <summary>
        /// Подразделение из элемента ответа departmentsPg (без сведений о дочерних и вышестоящем)
        /// </summary>
        private static DepartmentModel GetDepartmentFromGraf(dynamic item)
        {
            // A null isnHighNode becomes 0, which the parent checks treat as having no parent.
            // deleted equal to 1 maps to true. A date is kept only when the item already holds a
            // DateTime; any other type becomes null through the as cast.
            return new DepartmentModel(
                Convert.ToString(item.classifName),
                Convert.ToInt32(item.isnNode),
                item.isnHighNode == null ? 0 : Convert.ToInt32(item.isnHighNode),
                Convert.ToString(item.due),
                item.startDate as DateTime?,
                item.endDate as DateTime?,
                Convert.ToInt32(item.deleted) == 1,
                Convert.ToString(item.departmentDue),
                false,
                Convert.ToString(item.departmentIndex),
                Convert.ToInt32(item.isNode));
        }
    }
}
