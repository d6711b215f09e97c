/*
 * Loads department records from one of two backends, chosen on each call by
 * DeloProviderHolder.ApiKind: an SQL query when it is Eapi, otherwise a GraphQL-style query
 * string. Each public method builds the query text, sends it through
 * DeloProviderHolder.CurrentProvider and passes the raw result to the matching converter, which
 * turns rows or items into DepartmentModel objects. Both converters fill the same model fields and
 * set parentDue to null. String values are escaped before they are placed in query text.
 */
using EdDelo;
using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace SolteTia.TelleNor
{
    public static partial class SqlQueriesCustom
    {
        /// <summary>
        /// Callers prefix "SELECT " themselves. The text ends inside the WHERE clause, so callers
        /// can append " AND ..." conditions. The ChildCount subquery counts IS_NODE = 0 rows whose
        /// ISN_HIGH_NODE equals this row's ISN_NODE.
        /// </summary>
        private const string _cDepartmentQueryFieldsEapi = 
            @" (SELECT COUNT(*) FROM DEPARTMENT WHERE ISN_HIGH_NODE = DEP.ISN_NODE AND IS_NODE = 0) AS ChildCount, " +
            " CLASSIF_NAME, ISN_NODE, ISN_HIGH_NODE, DUE, START_DATE, END_DATE, DELETED, DEPARTMENT_DUE, DEPARTMENT_INDEX, IS_NODE " +
            " FROM DEPARTMENT DEP WHERE IS_NODE = 0 AND ISN_HIGH_NODE IS NOT NULL";

        /// <summary>
        /// Matches every isnNode of -1 or more. GetDepartmentByIsnAsync also finds this exact text
        /// inside _cDepartmentQueryFieldsGraf and replaces it, so both constants must keep it
        /// verbatim.
        /// </summary>
        private const string _cGrafAllNodesFilter = "{isnNode:{greaterOrEqual:{value:-1}}}";
        /// <summary>
        /// Asks for at most 100000 items. The item fields mirror the Eapi columns, and
        /// childNodesPg.totalCount takes the place of ChildCount.
        /// </summary>
        private const string _cDepartmentQueryFieldsGraf = 
            "{source:departmentsPg(first:100000,filter:{and:[{isNode:{equal:{value:0}}}{isnHighNode:{isNull:false}}" + _cGrafAllNodesFilter + "]})" +
            "{totalCount,items{childNodesPg(filter:{isNode:{equal:{value:0}}}){totalCount},parentNode{due},classifName,isnNode,isnHighNode,due,deleted,startDate,endDate,departmentDue,departmentIndex,isNode}}}";

        public static async Task<List<DepartmentModel>> GetDepartmentsAsync(bool loadNomencl = false)
        {
            string query_EPG = (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
                ? "SELECT " + _cDepartmentQueryFieldsEapi
                : _cDepartmentQueryFieldsGraf;
            // The same ApiKind check picks the provider call, so the query text and the converter
            // always belong to the same backend.
            return (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
                 ? await RecordsetToDepListForEapiAsync(await DeloProviderHolder.CurrentProvider.ExecuteSelectQueryAsync(query_EPG, CommandBehavior.Default), loadNomencl)
                 : await RecordsetToDepListForGrafAsync(await DeloProviderHolder.CurrentProvider.GetObjectByQueryGrafAsync(query_EPG, true), loadNomencl);
        }

        public static async Task<string> GetDepartmentsIndexByDueAsync(string due)
        {
            string query_EPG = (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
                ? "SELECT DEPARTMENT_INDEX from DEPARTMENT where DUE = '" + EscapeSqlLiteral(due) + "'"
                : "{getDepartment(due:\"" + EscapeGrafLiteral(due) + "\"){departmentIndex}}";
            // The value is escaped for its backend (O'Neil becomes O''Neil in SQL), so a quote in
            // due cannot end the literal early.
            string scalar = await DeloProviderHolder.CurrentProvider.ExecuteScalarAsync<string>(query_EPG);
            // Returns the trimmed index, or an empty string when the provider returns null.
            return (scalar?.Trim() ?? String.Empty);
        }

        public static async Task<DepartmentModel> GetDepartmentByIsnAsync(int isn, bool loadNomencl = false)
        {
            string query_EPG = (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
                ? "SELECT " + _cDepartmentQueryFieldsEapi + " AND ISN_NODE = '" + isn + "'"
                : _cDepartmentQueryFieldsGraf.Replace(_cGrafAllNodesFilter, "{isnNode:{equal:{value:" + isn + "}}}");
            // FirstOrDefault yields null when no department matches.
            return (DeloProviderHolder.ApiKind == DeloApiKind.Eapi)
                ? (await RecordsetToDepListForEapiAsync(await DeloProviderHolder.CurrentProvider.ExecuteSelectQueryAsync(query_EPG, CommandBehavior.Default), loadNomencl)).FirstOrDefault()
                : (await RecordsetToDepListForGrafAsync(await DeloProviderHolder.CurrentProvider.GetObjectByQueryGrafAsync(query_EPG, true), loadNomencl)).FirstOrDefault();
        }

        /// <summary>
        /// Reads columns by the names and aliases used in _cDepartmentQueryFieldsEapi. Only DELETED
        /// = 1 counts as deleted, and haschild is true when ChildCount is above zero.
        /// </summary>
        private static async Task<List<DepartmentModel>> RecordsetToDepListForEapiAsync(DataTable dt, bool loadNomencl = false)
        {
            DateTime sdt, edt;
            List<DepartmentModel> result = new List<DepartmentModel>();
            foreach (DataRow row in dt.Rows)
            {
                DateTime? start_date = null;
                // A DBNull value fails the DateTime pattern, so a missing date stays null and is
                // not converted.
                if (row["START_DATE"] is DateTime sdp)
                    start_date = sdt = sdp;
                DateTime? end_date = null;
                if (row["END_DATE"] is DateTime edp)
                    end_date = edt = edp;
                DepartmentModel dep = new DepartmentModel(
                    classif_name: Convert.ToString(row["CLASSIF_NAME"]),
                    isn_node: Convert.ToInt32(row["ISN_NODE"]),
                    isn_high_node: Convert.ToInt32(row["ISN_HIGH_NODE"]),
                    due: Convert.ToString(row["DUE"]),
                    start_date: start_date,
                    end_date: end_date,
                    deleted: Convert.ToInt32(row["DELETED"]) == 1,
                    department_due: Convert.ToString(row["DEPARTMENT_DUE"]),
                    haschild: Convert.ToInt32(row["ChildCount"]) > 0,
                    index: Convert.ToString(row["DEPARTMENT_INDEX"]),
                    is_node: Convert.ToInt32(row["IS_NODE"]),
                    parentDue: null
                    );
                // Nomenclature is fetched one department at a time, adding one awaited call per
                // row when loadNomencl is true.
                if (loadNomencl) dep.NomenclList = await GetNomenclListForDepartmentAsync(dep.DUE);
                result.Add(dep);
            }
            return result;
        }

        private static async Task<List<DepartmentModel>> RecordsetToDepListForGrafAsync(object obj, bool loadNomencl = false)
        {
            DateTime sdt, edt;
            List<DepartmentModel> result = new List<DepartmentModel>();
            // Members are bound at run time, so these names must match the item fields requested
            // in _cDepartmentQueryFieldsGraf.
            dynamic temp = obj;
            foreach (var item in temp.items)
            {
                DateTime? start_date = null;
                if (item.startDate != null)
                    start_date = sdt = item.startDate;
                DateTime? end_date = null;
                if (item.endDate != null)
                    end_date = edt = item.endDate;
                // Uses the count of child nodes with isNode 0 that the query returns for each
                // item.
                bool haveChild = Convert.ToInt32(item.childNodesPg.totalCount) > 0;
                DepartmentModel dep = new DepartmentModel(
                    classif_name: Convert.ToString(item.classifName),
                    isn_node: Convert.ToInt32(item.isnNode),
                    isn_high_node: Convert.ToInt32(item.isnHighNode),
                    due: Convert.ToString(item.due),
                    start_date: start_date,
                    end_date: end_date,
                    deleted: Convert.ToInt32(item.deleted) == 1,
                    department_due: Convert.ToString(item.departmentDue),
                    haschild: haveChild,
                    index: Convert.ToString(item.departmentIndex),
                    is_node: Convert.ToInt32(item.isNode),
                    parentDue: null
                    );
                if (loadNomencl) dep.NomenclList = await GetNomenclListForDepartmentAsync(dep.DUE);
                result.Add(dep);
            }
            return result;
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote, so O'Neil becomes O''Neil. A null input returns null.
            return value?.Replace("'", "''");
        }

        private static string EscapeGrafLiteral(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again: a"b becomes a\"b.
            return value?.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }
    }
}
