/*
 * Keeps the department and year chosen in one view in step with the other registered instances of
 * this class. Each instance registers itself in DepartmentLogic.DepartamentInstances under its
 * creator name. Init and then RefreshDepartment choose the starting department, either from
 * another registered instance or from the current user's saved focus department loaded from the
 * database. Each command changes the selection, calls the departmentUpdated hook, and then
 * DepartmentChanget pushes the department and year to every other registered instance except the
 * settings tab and itself.
 */
namespace MELVILIA.AIS.App.ViewModels
{
    using System;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Controls;
    using SolteTia.TelleNor;
    using Views.AppControls.TabsViewModels;

    /// <summary>
    /// VM для текущего отдела в зависимости от конкретного интерфейса
    /// </summary>
    public abstract class DepartmentContainerVM : BaseViewModel
    {
        /// <summary>
        /// Optional callback that derived classes assign. Each command invokes it after changing
        /// the selection and before the change is pushed to other instances.
        /// </summary>
        protected Action departmentUpdated;

        /// <summary>
        /// Name under which this instance was registered. It is used to skip the instance itself
        /// when reading from or writing to other instances.
        /// </summary>
        private string ownerName;

        /// <summary>
        /// Only the first instance created under a given name is registered, so a later instance
        /// with the same name is never updated by DepartmentChanget and never found by other
        /// instances.
        /// </summary>
        protected DepartmentContainerVM(string creatorName)
        {
            if (!DepartmentLogic.DepartamentInstances.ContainsKey(creatorName))
                DepartmentLogic.DepartamentInstances.Add(creatorName, this);
            this.ownerName = creatorName;
            // Init runs before RefreshDepartment. When connected, RefreshDepartment can overwrite
            // what Init chose.
            this.Init();
            this.RefreshDepartment();
        }

        private void Init()
        {
            // With no user or no connection, only the year is set, to the previous calendar year,
            // and the department stays null.
            if (DatabaseLogic.CurrentUser == null || !EosDeloConnectionManager.IsConnected)
            {
                this.SelectedDepYear = DateTime.Now.Year - 1;
            }
            else
            {
                // A saved focus year equal to last year combined with focus ISN 0 means no
                // department is saved, so the first other registered instance supplies the
                // department and year instead.
                if (DatabaseLogic.CurrentUser.FocusDepYear.HasValue && DatabaseLogic.CurrentUser.FocusDepYear.Value == DateTime.Now.Year - 1 && DatabaseLogic.CurrentUser.FocusDepISN == 0)
                {
                    this.Department = null;
                    this.SelectedDepYear = DateTime.Now.Year - 1;

                    // The break below makes only the first instance that is not skipped count, in
                    // the dictionary's enumeration order.
                    foreach (var depConItem in DepartmentLogic.DepartamentInstances)
                    {
                        if (depConItem.Key == nameof(Tab010_ApplicationSettingsUC_ViewModel) || depConItem.Key == this.ownerName)
                        {
                            continue;
                        }

                        if (depConItem.Value.Department != null)
                        {
                            // Runs the async query on the thread pool and blocks until it
                            // finishes, so the constructor stays synchronous. The continuation
                            // does not need the blocked calling thread. The department is reloaded
                            // by ISN rather than sharing the other instance's object.
                            var dep = Task.Run(() => SqlQueriesCustom.GetDepartmentByIsnAsync(depConItem.Value.Department.ISN_NODE)).GetAwaiter().GetResult();
                            this.Department = dep;
                            this.SelectedDepYear = depConItem.Value.SelectedDepYear;
                        }

                        // The year is copied even when the other instance has no department.
                        this.SelectedDepYear = depConItem.Value.SelectedDepYear;
                        break;
                    }
                }
                else
                {
                    var dep = Task.Run(() => SqlQueriesCustom.GetDepartmentByIsnAsync(DatabaseLogic.CurrentUser.FocusDepISN)).GetAwaiter().GetResult();
                    this.Department = dep;
                    // A null or zero saved year falls back to last year. Any other value still has
                    // to pass the range check in the SelectedDepYear setter.
                    this.SelectedDepYear = DatabaseLogic.CurrentUser.FocusDepYear != null && DatabaseLogic.CurrentUser.FocusDepYear != 0 ? DatabaseLogic.CurrentUser.FocusDepYear.Value : DateTime.Now.Year - 1;
                }
            }
        }

        #region Свойства привязанные к RuleForFocusUC

        /// <summary>
        /// Описание отдела
        /// </summary>
        private DepartmentModel _department;

        /// <summary>
        /// DepIsn, DepName and DepTreeStatus are computed from Department, so their change
        /// notifications are raised here too. When Department is null they read as 0, an empty
        /// string and -1.
        /// </summary>
        public DepartmentModel Department
        {
            get => this._department;
            set
            {
                this._department = value;
                this.OnPropertyChanged();
                this.OnPropertyChanged(nameof(this.DepIsn));
                this.OnPropertyChanged(nameof(this.DepName));
                this.OnPropertyChanged(nameof(this.DepTreeStatus));
            }
        }

        /// <summary>
        /// ИСН отдела
        /// </summary>
        public int DepIsn => this.Department?.ISN_NODE ?? 0;

        /// <summary>
        /// Название отдела
        /// </summary>
        public string DepName => this.Department?.CLASSIF_NAME ?? string.Empty;

        /// <summary>
        /// Выбранный год начала срока хранения для дел
        /// </summary>
        private int _selectedDepYear = DepartmentLogic.MinDepartmentYear;

        /// <summary>
        /// Out-of-range values are dropped silently with no notification. Only years from
        /// MinDepartmentYear up to the current year are stored.
        /// </summary>
        public int SelectedDepYear
        {
            get => this._selectedDepYear;
            set
            {
                // For example, incrementing while already at the current year leaves the value
                // unchanged.
                if (value <= DateTime.Now.Year && value >= DepartmentLogic.MinDepartmentYear)
                {
                    this._selectedDepYear = value;
                    this.OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Статус записи в справочнике
        /// 
        /// В данном случае нас интересует, доступен ли этот отдел для выбора
        /// </summary>
        public int DepTreeStatus => this.Department != null ? (int)this.Department.TreeStatus : -1;

        #endregion

        /// <summary>
        /// Обновить данные в интерфейсе отдела
        /// </summary>
        public void RefreshDepartment()
        {
            // Does nothing when there is no user or no connection, so the values from Init stay as
            // they are.
            if (DatabaseLogic.CurrentUser == null || !EosDeloConnectionManager.IsConnected)
            {
                return;
            }

            // If another instance other than the settings tab exists, its Department object is
            // shared by reference, not reloaded. Otherwise the user's saved focus department is
            // loaded.
            if (DepartmentLogic.DepartamentInstances.Any(x => x.Key != nameof(Tab010_ApplicationSettingsUC_ViewModel) && x.Key != this.ownerName))
            {
                var depConItem = DepartmentLogic.DepartamentInstances.FirstOrDefault(x => x.Key != nameof(Tab010_ApplicationSettingsUC_ViewModel) && x.Key != this.ownerName);
                this.Department = depConItem.Value.Department;
                this.SelectedDepYear = depConItem.Value.SelectedDepYear;
            }
            else
            {
                var dep = Task.Run(() => SqlQueriesCustom.GetDepartmentByIsnAsync(DatabaseLogic.CurrentUser.FocusDepISN)).GetAwaiter().GetResult();
                this.Department = dep;
                // Unlike Init, a saved year of zero is passed to the setter here, which ignores it
                // if it is out of range.
                this.SelectedDepYear = !DatabaseLogic.CurrentUser.FocusDepYear.HasValue
                    ? DateTime.Now.Year - 1
                    : DatabaseLogic.CurrentUser.FocusDepYear.Value;
            }
        }

        /// <summary>
        /// Pushes this instance's department and year to every other registered instance except the
        /// settings tab and itself. Their Department setters raise their own notifications, but
        /// their departmentUpdated hooks are not called.
        /// </summary>
        private void DepartmentChanget()
        {
            if (DatabaseLogic.CurrentUser == null)
                return;

            foreach (var depConItem in DepartmentLogic.DepartamentInstances)
            {
                if (depConItem.Key == nameof(Tab010_ApplicationSettingsUC_ViewModel) || depConItem.Key == this.ownerName)
                {
                    continue;
                }

                // The query runs once for each target instance, so each gets its own department
                // object loaded by this instance's DepIsn (0 after a clear).
                var dep = Task.Run(() => SqlQueriesCustom.GetDepartmentByIsnAsync(this.DepIsn)).GetAwaiter().GetResult();
                depConItem.Value.Department = dep;
                depConItem.Value.SelectedDepYear = this.SelectedDepYear;
            }
        }

        #region Обработчики команд 

        /// <summary>
        /// Выбрать отдел (открыть визард выбора отдела)
        /// </summary>
        private RelayCommand _selectDepartment;

        /// <summary>
        /// The command is created lazily on first access and then reused.
        /// </summary>
        public RelayCommand SelectDepartment =>
            this._selectDepartment ?? (this._selectDepartment = new RelayCommand(
                () =>
                {
                    // The year field is passed by ref, so the selector can change it directly,
                    // skipping the setter's range check and notification. That is why
                    // SelectedDepYear is announced below.
                    var dep = DataSelector.SelectDepartment(ref this._selectedDepYear, this.Department);
                    this.Department = dep;
                    this.OnPropertyChanged(nameof(this.SelectedDepYear));
                    this.OnPropertyChanged(nameof(this.DepName));
                    this.departmentUpdated?.Invoke();
                    this.DepartmentChanget();
                }));

        /// <summary>
        /// Увеличить год выбранного отдела
        /// </summary>
        private RelayCommand _incYear;

        /// <summary>
        /// The command is created lazily on first access and then reused.
        /// </summary>
        public RelayCommand IncYear =>
            this._incYear ?? (this._incYear = new RelayCommand(
                () =>
                {
                    // Goes through the setter, so at the current year nothing changes, but the
                    // rest of the command still runs.
                    this.SelectedDepYear++;
                    // If the department closed before the new year, it is dropped. For example,
                    // with END_DATE in year E and the selection moving from E to E+1, the
                    // department is cleared.
                    if (this.Department?.END_DATE != null && this.Department.END_DATE.Value.Year < this.SelectedDepYear)
                    {
                        this.Department = null;
                        this.OnPropertyChanged(nameof(this.SelectedDepYear));
                        this.OnPropertyChanged(nameof(this.DepName));
                    }

                    this.departmentUpdated?.Invoke();
                    this.DepartmentChanget();
                }));

        /// <summary>
        /// Уменьшить год выбранного отдела
        /// </summary>
        private RelayCommand _decYear;

        /// <summary>
        /// The command is created lazily on first access and then reused.
        /// </summary>
        public RelayCommand DecYear =>
            this._decYear ?? (this._decYear = new RelayCommand(
                () =>
                {
                    // At MinDepartmentYear the setter rejects the new value, but the rest of the
                    // command still runs.
                    this.SelectedDepYear--;
                    // Mirror of IncYear. For example, with START_DATE in year S and the selection
                    // moving from S to S−1, the department is cleared.
                    if (this.Department?.START_DATE != null && this.Department.START_DATE.Value.Year > this.SelectedDepYear)
                    {
                        this.Department = null;
                        this.OnPropertyChanged(nameof(this.SelectedDepYear));
                        this.OnPropertyChanged(nameof(this.DepName));
                    }

                    this.departmentUpdated?.Invoke();
                    this.DepartmentChanget();
                }));

        /// <summary>
        /// Очистить выбранный отдел
        /// </summary>
        private RelayCommand _clearDepartment;

        /// <summary>
        /// The command is created lazily on first access and then reused.
        /// </summary>
        public RelayCommand ClearDepartment =>
            this._clearDepartment ?? (this._clearDepartment = new RelayCommand(
                () =>
                {
                    this.Department = null;
                    this.OnPropertyChanged(nameof(this.SelectedDepYear));
                    this.OnPropertyChanged(nameof(this.DepName));
                    this.departmentUpdated?.Invoke();
                    // Clearing is also pushed to the other instances, so they reload the
                    // department by ISN 0.
                    this.DepartmentChanget();
                }));

        #endregion
    }
}
