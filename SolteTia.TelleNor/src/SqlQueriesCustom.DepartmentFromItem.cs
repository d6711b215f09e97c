/*
 * Builds a DepartmentModel from one dynamic result row, converting each field with Convert and
 * keeping the start and end dates only when they are DateTime values. When loadNomencl is set, it
 * then loads the department's nomenclature list by the model's DUE.
 */
using System;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Windows;
using SolteTia.Enums;
using SolteTia.Loggers;

namespace SolteTia.TelleNor
{
    public static partial class SqlQueriesCustom
    {
        /// <summary>
        /// Отделы с выборкой за период дат
        /// </summary>
        private static async Task<DepartmentModel> GetDepartmentFromItemAsync(dynamic item, bool loadNomencl)
        {
            // A date that is absent or not a DateTime stays null instead of failing a conversion.
            DateTime? start_date = null;
            if (item.startDate is DateTime sdt) start_date = sdt;
            DateTime? end_date = null;
            if (item.endDate is DateTime edt) end_date = edt;
            // Deleted is true only for 1 (0 or 2 give false), and the child flag is true when
            // childNodesPg.totalCount is above zero.
            DepartmentModel dep = new DepartmentModel(
                Convert.ToString(item.classifName),
                Convert.ToInt32(item.isnNode),
                Convert.ToInt32(item.isnHighNode),
                Convert.ToString(item.due),
                start_date,
                end_date,
                Convert.ToInt32(item.deleted) == 1,
                Convert.ToString(item.departmentDue),
                Convert.ToInt32(item.childNodesPg.totalCount) > 0,
                Convert.ToString(item.departmentIndex),
                Convert.ToInt32(item.isNode),
                Convert.ToString(item.parentNode?.due));
            // The list is fetched after construction because it is keyed by the model's DUE.
            if (loadNomencl) dep.NomenclList = await GetNomenclListForDepartmentAsync(dep.DUE);
            return dep;
        }
    }
}
