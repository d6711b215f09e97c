/*
 * Backs the picker: keeps the full department array, shows one level of it in Deps, and lists in
 * Noms the selected department's entries that are valid for Year and match FilterStr. Changing
 * SelectedDep, Year or FilterStr rebuilds Noms and selects its first item. GoDown enters the
 * selected department and GoUp returns one level, both tracked through _prevNomIsn. Init must run
 * after _allDeps is set.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using EdExtensions;
using EdWpfPack;
using LinqKit;

namespace EdDelo
{
    internal sealed class NomenklSelectorDialogV2_ViewModel : EdBaseViewModel
    {
        internal DepartmentModelSS[] _allDeps;

        /// <summary>
        /// ISN_NODE of the department last entered; 0 means the top level, whose departments have
        /// ISN_HIGH_NODE 0.
        /// </summary>
        private int _prevNomIsn;

        public NomenklSelectorDialogV2_ViewModel()
        {
            GoUpCommand = new EdRelayCommand(
                execute: x => GoUp(),
                canExecute: x => GoUpEnabled);
            Deps = new ObservableCollection<DepartmentModelSS>();
            Noms = new ObservableCollection<NomenclModel>();
        }

        public ObservableCollection<DepartmentModelSS> Deps { get; set; }

        public ObservableCollection<NomenclModel> Noms { get; set; }

        private DepartmentModelSS _SelectedDep;
        public DepartmentModelSS SelectedDep
        {
            get => _SelectedDep;
            set
            {
                this.SetPropertyCustom(ref _SelectedDep, value);
                FillNoms();
            }
        }

        private NomenclModel _SelectedNom;
        public NomenclModel SelectedNom
        {
            get => _SelectedNom;
            set => this.SetPropertyCustom(ref _SelectedNom, value);
        }

        private int _year;
        public int Year
        {
            get => _year;
            set
            {
                this.SetPropertyCustom(ref _year, value);
                FillNoms();
            }
        }

        private string _FilterStr;
        public string FilterStr
        {
            get => _FilterStr;
            set
            {
                this.SetPropertyCustom(ref _FilterStr, value);
                FillNoms();
            }
        }

        private bool _goUpEnabled;
        public bool GoUpEnabled
        {
            get => _goUpEnabled;
            set => this.SetPropertyCustom(ref _goUpEnabled, value);
        }

        public EdRelayCommand GoUpCommand { get; }

        private void GoUp()
        {
            if (_prevNomIsn != 0)
            {
                var upperDep = DepByID(_prevNomIsn);
                // Lists the siblings of the department being left, then remembers their parent so
                // the next GoUp climbs again; selecting the department just left keeps the user's
                // place.
                OpenDepartment(upperDep.ISN_HIGH_NODE);
                _prevNomIsn = upperDep.ISN_HIGH_NODE;
                SelectedDep = _allDeps.FirstOrDefault(x => x.ISN_NODE == upperDep.ISN_NODE);
            }
            // At the top level (0) the command is disabled.
            GoUpEnabled = _prevNomIsn != 0;
        }

        internal void Init()
        {
            RefreshDeps(_prevNomIsn);
            SelectedDep = Deps.FirstOrDefault();
            // Setting SelectedDep already filled Noms while Year was still 0; this assignment
            // rebuilds it for the current year.
            Year = DateTime.Today.Year;
        }

        private DepartmentModelSS DepByID(int? depid)
        {
            foreach (var x in _allDeps)
            {
                if (x.ISN_NODE == depid)
                {
                    return x;
                }
            }
            return null;
        }

        private void RefreshDeps(int parentIsn)
        {
            Deps.Clear();
            // Deleted departments are skipped.
            foreach (var dep in _allDeps.Where(x => x.ISN_HIGH_NODE == parentIsn && !x.DELETED))
            {
                Deps.Add(dep);
            }
        }

        private void FillDepChilds(DepartmentModelSS dep)
        {
            if (dep != null && dep.HasChild)
            {
                RefreshDeps(dep.ISN_NODE);
                // Entering a level selects its first department, which refills Noms through the
                // SelectedDep setter.
                SelectedDep = Deps.FirstOrDefault();
            }
        }

        private void OpenDepartment(int parentIsn)
        {
            RefreshDeps(parentIsn);
        }

        private void FillNoms()
        {
            Noms.Clear();
            if (SelectedDep == null)
            {
                return;
            }
            // An entry is valid in Year if it starts no later and either ends no earlier or has no
            // end: for Year 2020, an entry starting in 2018 with no end is kept, and one ending in
            // 2019 is dropped.
            var exp = PredicateBuilder.New<NomenclModel>(x => x.YEAR_NUMBER <= Year && (x.END_YEAR >= Year || !x.END_YEAR.HasValue));
            if (!string.IsNullOrEmpty(FilterStr))
            {
                exp.And(x => x.NOM_NUMBER.ContainsIgnoreCase(FilterStr) || x.CLASSIF_NAME.ContainsIgnoreCase(FilterStr));
            }
            var newNoms = SelectedDep.NomenclList.Where(exp).ToArray();
            foreach (var nom in newNoms)
            {
                Noms.Add(nom);
            }
            // Every rebuild resets the selection, so a changed filter or year replaces the user's
            // pick; the selection is null when no entry matches.
            SelectedNom = Noms.FirstOrDefault();
        }

        public void GoDown()
        {
            if (SelectedDep != null)
            {
                // The department is recorded as the current level even when it has no children, in
                // which case the list stays unchanged.
                _prevNomIsn = SelectedDep.ISN_NODE;
                GoUpEnabled = true;
                FillDepChilds(SelectedDep);
            }
        }
    }
}
