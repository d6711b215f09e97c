/*
 * Lets the user choose a department and year in a selector shown over the main window, but only
 * while an EosDelo connection exists.
 */
using System;
using System.Data.Entity;
using System.Threading.Tasks;
using System.Windows;
using EdExtensions;
using SolteTia.CommonUI;
using SolteTia.Constants;
using Database = SolteTia.Database;
using SolteTia.TelleNor;
using SolteTia.Extensions;
using EdWpfPack;
using SolteTia.Enums;

namespace SolteTia
{
    public static class DataSelector
    {
        public static async Task<Tuple<int, DepartmentModel>> SelectDepartmentAsync(int year, DepartmentModel selectedDepartment)
        {
            Tuple<int, DepartmentModel> result = new Tuple<int, DepartmentModel>(year, selectedDepartment);

            // When there is no connection, the input year and department are returned unchanged
            // and no dialog appears.
            if (EosDeloConnectionManager.IsConnected)
                result = await ItemSelectorHelper.SelectDepartmentAsync(AppMainWindow.Instance, year, selectedDepartment);

            return result;
        }
    }
}
