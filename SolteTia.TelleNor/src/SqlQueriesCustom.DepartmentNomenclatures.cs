/*
 * Converts each entry of obj.data.source.items into a DepartmentModel, passing loadNomencl through
 * to every conversion.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace SolteTia.TelleNor
{
    public static partial class SqlQueriesCustom
    {
        public static async Task<List<DepartmentModel>> GetDepartmentNomenclaturesAsync(dynamic obj, bool loadNomencl)
        {
            List<DepartmentModel> result = new List<DepartmentModel>();
            // Each conversion is awaited before the next starts, so results keep source order; no
            // items gives an empty list.
            foreach (dynamic item in obj.data.source.items)
            {
                // GetDepartmentFromItemAsync is bound at runtime because item is dynamic.
                result.Add(await GetDepartmentFromItemAsync(item, loadNomencl));
            }
            return result;
        }
    }
}
