/*
 * Opens the department selection window. The departments are fetched for the cards that hold the
 * NomenclClassif permission, and the given department is preselected by its DUE. The async version
 * returns year and department as a tuple; the sync version returns the department and passes the
 * year back through ref. On cancel both give back the values passed in.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using EdDelo;
using EdDelo.Api;
using System.Threading.Tasks;

namespace SolteTia.TelleNor
{
    public static class ItemSelectorHelper
    {
        /// <summary>Окно выбора подразделения из структуры организации</summary>
        public static async Task<Tuple<int, DepartmentModel>> SelectDepartmentAsync(Window owner, int year, DepartmentModel selectedDepartment)
        {
            var dep = selectedDepartment;
            List<CardIndexModel> cardList = ApiQueriesCustom.GetCardList(CardPermission.NomenclClassif);
            List<DepartmentModel> deps = await SqlQueriesCustom.GetDepartmentsForNomenclsAsync(cardList, false);

            var window = new SelectDepartmentWindow(owner, deps, year, selectedDepartment?.DUE);
            if (window.ShowDialog() == true)
            {
                dep = window.SelectedDepartment;
                year = window.SelectedYear;
            }
            // When the dialog is cancelled, the tuple carries the original year and department.
            return new Tuple<int, DepartmentModel>(year, dep);
        } 

        /// <summary>Окно выбора подразделения (синхронно, из потока окна); при отмене - прежнее подразделение и год</summary>
        public static DepartmentModel SelectDepartment(Window owner, ref int year, DepartmentModel selectedDepartment = null)
        {
            List<CardIndexModel> cardList = ApiQueriesCustom.GetCardList(CardPermission.NomenclClassif);
            // Task.Run executes the query on the thread pool. Blocking the window thread with
            // GetResult then does not wait on a continuation that needs that same thread.
            List<DepartmentModel> deps = Task.Run(() => SqlQueriesCustom.GetDepartmentsForNomenclsAsync(cardList, false)).GetAwaiter().GetResult();

            var window = new SelectDepartmentWindow(owner, deps, year, selectedDepartment?.DUE);
            // ShowDialog returns bool?, so both false and null count as cancel and leave year
            // unchanged.
            if (window.ShowDialog() != true)
                return selectedDepartment;
            year = window.SelectedYear;
            return window.SelectedDepartment;
        }
    }
}
