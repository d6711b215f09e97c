/*
 * Holds a selected department and year for a view and keeps them in step across view models
 * registered by name in DepartmentLogic.DepartamentInstances. The constructor registers the
 * instance under its creator name. Loading takes the selection either from another registered
 * entry or from the current user's focus fields. Each command writes its change to every other
 * entry, skipping the settings key and the instance's own name. BaseRefreshData runs InitAsync and
 * then RefreshDepartmentAsync, so the second step can overwrite what the first one set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using EdWpfPack;
using SolteTia.TelleNor;

namespace SolteTia
{
    internal abstract class DepartmentContainerVM : EdBaseViewModel
    {
        /// <summary>
        /// Callback that subclasses can set; each command calls it after changing the selection and
        /// before pushing the change to the other instances.
        /// </summary>
        protected Action departmentUpdated;

        /// <summary>
        /// Registry key of this instance, used to skip itself when reading from or writing to other
        /// instances; stays null if the constructor returns early.
        /// </summary>
        private string ownerName;

        #region PROPS

        public async Task BaseRefreshData()
        {
            // InitAsync must finish first: RefreshDepartmentAsync then copies from another
            // instance or reloads the user's focus department, replacing what InitAsync chose.
            await InitAsync();
            await RefreshDepartmentAsync();
        }

        /// <summary>
        /// Устанавливает DataContext и свойства по умолчанию для объекта
        /// </summary>
        private async Task InitAsync()
        {
            // With no user or no connection only the year falls back to last year, and Department
            // keeps its current value.
            if (DatabaseLogic.CurrentUser == null || !EosDeloConnectionManager.IsConnected)
            {
                SelectedDepYear = DateTime.Now.Year - 1;
            }
            else
            {
                // ОПРЕДЕЛЯЕМ ОТ КОГО ПОЛУЧАЕМ ДАННЫЕ
                if (DatabaseLogic.CurrentUser.FocusDepYear == (DateTime.Now.Year - 1) && DatabaseLogic.CurrentUser.FocusDepISN == 0)
                {
                    // сбрасываем выбор подразделения
                    Department = null;
                    // Only the first entry that is neither the settings key nor this instance is
                    // consulted, because the loop breaks after it.
                    SelectedDepYear = (DateTime.Now.Year - 1);

                    // получение выбора из других камера
                    foreach (KeyValuePair<string, DepartmentContainerVM> item in DepartmentLogic.DepartamentInstances)
                    {
                        if (item.Key == "Tab010_ApplicationSettingsUC_ViewModel" || item.Key == ownerName)
                            continue;
                        // получен результат из другого компонента
                        if (item.Value.Department != null)
                        {
                            // The department is fetched again by ISN_NODE instead of reusing the
                            // other instance's object.
                            DepartmentModel dep = await SqlQueriesCustom.GetDepartmentByIsnAsync(item.Value.Department.ISN_NODE, false);
                            Department = dep;
                            SelectedDepYear = item.Value.SelectedDepYear;
                        }

                        // The year is copied even when the other instance has no department
                        // selected.
                        SelectedDepYear = item.Value.SelectedDepYear;
                        break;
                    }
                }
                else
                {
                    DepartmentModel dep = await SqlQueriesCustom.GetDepartmentByIsnAsync(DatabaseLogic.CurrentUser.FocusDepISN, false);
                    Department = dep;
                    // A missing or zero focus year means last year, so with the clock in 2025 and
                    // FocusDepYear null the year becomes 2024.
                    SelectedDepYear = !DatabaseLogic.CurrentUser.FocusDepYear.HasValue || DatabaseLogic.CurrentUser.FocusDepYear.Value == 0 ? DateTime.Now.Year - 1 : DatabaseLogic.CurrentUser.FocusDepYear.Value;
                }
            }
        }

        public DepartmentModel Department
        {
            get { return _department; }
            // Each assignment also notifies DepIsn, DepName and DepTreeStatus, because their
            // getters read this field.
            set
            {
                _department = value;
                OnPropertyChanged("Department");
                OnPropertyChanged("DepIsn");
                OnPropertyChanged("DepName");
                OnPropertyChanged("DepTreeStatus");
            }
        }

        /// <summary>
        /// ISN для выбранного подразделения
        /// </summary>
        public int DepIsn
        {
            get
            {
                // Returns 0 when no department is selected.
                if (Department == null) return 0;

                return Department.ISN_NODE;
            }
        }

        /// <summary>
        /// Имя под­раз­де­ле­ния для выбранного подразделения
        /// </summary>
        public string DepName
        {
            get
            {
                // Returns an empty name when no department is selected.
                if (Department == null) return string.Empty;

                return Department.CLASSIF_NAME;
            }
        }

        /// <summary>
        /// Год подразделения для выбранного отдела
        /// </summary>
        public int SelectedDepYear {
            get { return _selectedDepYear; }
            set
            {
                // Years outside 2000 to the current year are ignored without a notification; in
                // 2025 setting 2026 leaves the old value in place.
                if (value > DateTime.Now.Year) 
                    return;
                if (value < 2000)
                    return;

                _selectedDepYear = value;

                OnPropertyChanged("SelectedDepYear");
            }
        }

         /// <summary> Возвращает тип  департамента </summary>
        public int DepTreeStatus { 
            get 
            { 
                // Returns -1 when no department is selected, otherwise the TreeStatus value cast
                // to int.
                return Department != null ? (int)Department.TreeStatus : -1 ; 
            } 
        }

        #endregion

        #region DATA LOGIC
        /// <summary>
        /// Обновление данных по выбранному департаменту
        /// </summary>
        public async Task RefreshDepartmentAsync()
        {
            if (DatabaseLogic.CurrentUser == null || !EosDeloConnectionManager.IsConnected)
                return;

            // Any and FirstOrDefault use the same filter, so instance is never the default pair
            // here; its Department object is shared directly rather than fetched again.
            if (DepartmentLogic.DepartamentInstances.Any(x => x.Key != "Tab010_ApplicationSettingsUC_ViewModel" && x.Key != ownerName))
            {
                var instance = DepartmentLogic.DepartamentInstances.FirstOrDefault(x => x.Key != "Tab010_ApplicationSettingsUC_ViewModel" && x.Key != ownerName);
                Department = instance.Value.Department;
                SelectedDepYear = instance.Value.SelectedDepYear;
            }
            else
            {
                DepartmentModel dep = await SqlQueriesCustom.GetDepartmentByIsnAsync(DatabaseLogic.CurrentUser.FocusDepISN, false);
                Department = dep;
                // Unlike InitAsync, a zero year reaches the setter, which rejects it and keeps the
                // previous year.
                SelectedDepYear = !DatabaseLogic.CurrentUser.FocusDepYear.HasValue ? DateTime.Now.Year - 1 : DatabaseLogic.CurrentUser.FocusDepYear.Value;
            }
        }

        /// <summary>
        /// Pushes this instance's department and year to every other registered instance except the
        /// settings entry.
        /// </summary>
        private async Task DepartmentChangetAsync()
        {
            if (DatabaseLogic.CurrentUser == null)
                return;

            foreach (KeyValuePair<string, DepartmentContainerVM> item in DepartmentLogic.DepartamentInstances)
            {
                if (item.Key == "Tab010_ApplicationSettingsUC_ViewModel" || item.Key == ownerName)
                    continue;

                // A new query runs for each target instance, so each one gets its own
                // DepartmentModel object.
                DepartmentModel dep = await SqlQueriesCustom.GetDepartmentByIsnAsync(DepIsn, false);
                item.Value.Department = dep;
                item.Value.SelectedDepYear = SelectedDepYear;
            }
        }
        #endregion
        #region Команды

        public ICommand SelectDepartment {
            // The command is created on first access and cached in _selectDepartment.
            get { return _selectDepartment ?? (_selectDepartment = new EdRelayCommand(async x =>
            {
                var dep = await DataSelector.SelectDepartmentAsync(_selectedDepYear, Department);
                // Writing the backing field skips the year range check, so the change
                // notifications are raised by hand.
                this._selectedDepYear = dep.Item1;
                this.Department = dep.Item2;
                OnPropertyChanged("SelectedDepYear");
                OnPropertyChanged("DepName");
                this.departmentUpdated?.Invoke();
                await DepartmentChangetAsync();
            })); }
        }

        /// <summary>
        /// Инкремент года подразделения. При смене года подразделения
        /// подразделение сбрасывается, если подразделения в новом году с таким ISN нет.
        /// </summary>
        public ICommand IncYear
        {
            get
            {
                return _incYear ?? (_incYear = new EdRelayCommand(async x =>
                {
                    // If the setter rejects the new year, the end-date check below compares
                    // against the unchanged year.
                    this.SelectedDepYear = this.SelectedDepYear + 1;
                    if (this.Department?.END_DATE.HasValue == true)
                    {
                        // A department that ended before the new year is dropped; with END_DATE in
                        // 2022, stepping from 2022 to 2023 clears it.
                        if (this.Department.END_DATE.Value.Year < this.SelectedDepYear)
                        {
                            this.Department = null;
                            OnPropertyChanged("SelectedDepYear");
                            OnPropertyChanged("DepName");
                        }
                    }
                   
                    this.departmentUpdated?.Invoke();
                    await DepartmentChangetAsync();
                }));
            }
        }

        /// <summary>
        /// Декремент года подразделения. При смене года подразделения
        /// подразделение сбрасывается, если подразделения в новом году с таким ISN нет.
        /// </summary>
        public ICommand DecYear
        {
            get
            {
                return _decYear ?? (_decYear = new EdRelayCommand(async x =>
                {
                    this.SelectedDepYear = this.SelectedDepYear - 1;
                    if (this.Department?.START_DATE.HasValue == true)
                    {
                        // A department that starts after the new year is dropped; with START_DATE
                        // in 2021, stepping from 2021 to 2020 clears it.
                        if (this.Department.START_DATE.Value.Year > this.SelectedDepYear)
                        {
                            this.Department = null;
                            OnPropertyChanged("SelectedDepYear");
                            OnPropertyChanged("DepName");
                        }
                    }
                   
                    this.departmentUpdated?.Invoke();
                    await DepartmentChangetAsync();
                }));
            }
        }
        
        /// <summary>
        /// Снять выбор подразделения (для выбора дел у всех подразделений).
        /// </summary>
        public ICommand ClearDepartment
        {
            get
            {
                return _clearDepartment ?? (_clearDepartment = new EdRelayCommand(async x =>
                {
                    // Only the department is cleared; the year stays as it was and is still pushed
                    // to the other instances.
                    this.Department = null;
                    OnPropertyChanged("SelectedDepYear");
                    OnPropertyChanged("DepName");
                    this.departmentUpdated?.Invoke();
                    await DepartmentChangetAsync();
                }));
            }
        }
        #endregion
        #region Поля

        private DepartmentModel _department;
        /// <summary>
        /// Starts at 2000, the lowest value the setter accepts.
        /// </summary>
        private int _selectedDepYear = 2000;

        private ICommand _selectDepartment;
        private ICommand _incYear;
        private ICommand _decYear;
        private ICommand _clearDepartment;
        #endregion

        protected DepartmentContainerVM(string creatorName)
        {
            // When Prog.IsRun is false, nothing is registered and ownerName stays null.
            if (!Prog.IsRun) return;

            // If the name is already registered, the earlier instance keeps the entry, and this
            // instance skips that entry as its own.
            if (!DepartmentLogic.DepartamentInstances.ContainsKey(creatorName))
                DepartmentLogic.DepartamentInstances.Add(creatorName, this);

            ownerName = creatorName;
        }
    }
}
