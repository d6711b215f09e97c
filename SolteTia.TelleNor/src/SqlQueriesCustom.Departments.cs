/*
 * Loads the department list through the current provider, choosing the query by API kind. The Eapi
 * path runs SQL over DEPARTMENT and converts the returned DataTable. The other path runs the
 * _cDepartmentQueryFieldsGraf query and converts the source part of its dynamic result. Both paths
 * return an empty list when nothing comes back, pass loadNomencl on to their converter, and sort
 * the result by CLASSIF_NAME.
 */
using SolteTia.Extensions;
using EdDelo;
using System;
using System.Collections.Generic;
using System.Linq;
using SolteTia.Constants;
using System.Data;
using System.Threading.Tasks;

namespace SolteTia.TelleNor
{
    /// <summary>
    /// Методы получения заполнения данных из БД
    /// </summary>
    public static partial class SqlQueriesCustom
    {
        /// <summary>
        /// Список подразделений
        /// </summary>
        /// <param name="loadNomencl">Загружать номенклатуру?</param>
        /// <returns>Список подразделений</returns>
        public static async Task<List<DepartmentModel>> GetDepartments(bool loadNomencl)
        {
            if (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
            {
                // Only rows with IS_NODE = 0 and a non-null ISN_HIGH_NODE are returned, so a row
                // without a parent is excluded. ChildCount counts the IS_NODE = 0 rows whose
                // ISN_HIGH_NODE equals the row's ISN_NODE.
                string departmentsQuery = "SELECT " +
                        " (SELECT COUNT(*) FROM DEPARTMENT WHERE ISN_HIGH_NODE = DEP.ISN_NODE AND IS_NODE = 0) AS ChildCount, " +
                        " CLASSIF_NAME, ISN_NODE, ISN_HIGH_NODE, DUE, START_DATE, END_DATE, DELETED, DEPARTMENT_DUE, DEPARTMENT_INDEX, IS_NODE " +
                        " FROM DEPARTMENT DEP WHERE IS_NODE = 0 AND ISN_HIGH_NODE IS NOT NULL";
                DataTable dtDepartments = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(departmentsQuery);
                if (dtDepartments.Rows.Count == 0)
                {
                    return new List<DepartmentModel>();
                }
                else
                {
                    List<DepartmentModel> list = await RecordsetToDepListForEapiAsync(dtDepartments, loadNomencl);
                    // OrderBy is a stable sort, so departments with the same name keep the
                    // converter's order.
                    return list.OrderBy(x => x.CLASSIF_NAME).ToList();
                }
            }
            else
            {
                string departmentsQueryGraf = _cDepartmentQueryFieldsGraf;
                var result = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(departmentsQueryGraf);
                // The result is dynamic, so data.source.items.Count is resolved at run time through
                // Microsoft.CSharp.
                if (result.data.source.items.Count == 0)
                {
                    return new List<DepartmentModel>();
                }
                else
                {
                    // Only data.source is handed to the converter; the items count was checked on
                    // that same object just above.
                    List<DepartmentModel> dtDepartments = await RecordsetToDepListForGrafAsync(result.data.source, loadNomencl);
                    return dtDepartments.OrderBy(x => x.CLASSIF_NAME).ToList();
                }
            }
        }
    }
}
