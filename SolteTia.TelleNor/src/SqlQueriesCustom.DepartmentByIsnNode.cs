/*
 * Loads one department by its node ISN, taking one of two query paths by the provider's API kind:
 * a graph query made by putting a node filter into a template, or a SQL SELECT that adds an
 * ISN_NODE condition. Each path turns the result into DepartmentModel objects with its own
 * converter and returns the first one.
 */
using EdDelo;
using SolteTia.CommonUI;
using SolteTia.Enums;
using SolteTia.Loggers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace SolteTia.TelleNor
{
    public static partial class SqlQueriesCustom
    {
        /// <summary>
        /// Возвращает всю инфу об отделе для любых видов представления
        /// </summary>
        public static async Task<DepartmentModel> SelectDepByIsnNodeToAsync(int isn, bool loadNomencl = false)
        {
            if (DeloProviderHolder.ApiKind != DeloApiKind.Eapi)
            {
                // Replaces the all-nodes filter in the template with an equality filter; isn 42
                // gives {isnNode:{equal:{value:42}}}.
                var sql = _cDepartmentQueryFieldsGraf.Replace(_cGrafAllNodesFilter, "{isnNode:{equal:{value:" + isn + "}}}");
                var result = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(sql);
                if (result.data.source.items.Count > 0)
                {
                    List<DepartmentModel> depList = await RecordsetToDepListForGrafAsync(result.data.source, loadNomencl);
                    return depList.FirstOrDefault();
                }
            }
            else //API Eapi
            {
                // The field constant must end inside a WHERE clause for the appended AND to be
                // valid SQL.
                var sql = string.Format("SELECT {0} AND ISN_NODE = {1} ", _cDepartmentQueryFieldsEapi, isn);
                DataTable dataTable = await DeloProviderHolder.CurrentProvider.ExecuteDynamicAsync(sql);
                if (dataTable.Rows.Count > 0)
                {
                    List<DepartmentModel> depList = await RecordsetToDepListForEapiAsync(dataTable, loadNomencl);
                    return depList.FirstOrDefault();
                }
            }
            // Reached when the query matched nothing.
            return null;
        }
    }
}
