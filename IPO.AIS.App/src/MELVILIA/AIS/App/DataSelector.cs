using System.Windows;
using EdExtensions;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.TelleNor;

namespace MELVILIA.AIS.App;

public static class DataSelector
{
    /// <summary>
    /// Выбрает подразделение из СЭД Дело, возвращает выбранное подразделение
    /// </summary>
    /// <param name="year"></param>
    /// <param name="selectedDepartment"></param>
    /// <returns></returns>
    public static DepartmentModel SelectDepartment(ref int year,
        DepartmentModel selectedDepartment)
    {
        // With no connection to the delo system, the current selection is returned unchanged and
        // year is not touched.
        var res = selectedDepartment;

        if (EosDeloConnectionManager.IsConnected == false)
            return res;

        // The dialog may change year through the ref parameter.
        res = ItemSelectorHelper.SelectDepartment(AppMainWindow.Instance, ref year, selectedDepartment);

        return res;
    }
}
