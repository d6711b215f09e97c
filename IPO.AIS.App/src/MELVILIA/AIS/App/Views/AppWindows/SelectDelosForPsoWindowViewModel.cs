/*
 * Lists records for one DUE code, store attribute and closing year, read once from the database,
 * and rebuilds a filtered, tickable display collection whenever the text filter or the
 * ShowUnlinkedDelos switch changes. Init must run before any property is set, because it creates
 * the collections that the rebuild uses. Tick states live on the display items, so each rebuild
 * saves them by Id and restores them on the fresh copies. Check-all and uncheck-all touch only
 * displayed items whose CanCheckForPso is true.
 */
namespace MELVILIA.AIS.App.Views.AppWindows
{
    using SolteTia.Enums;
    using System.Linq;
    using System.Windows.Input;
    using MELVILIA.AIS.App.ViewModels;
    using System.Collections.Generic;
    using SolteTia.Database;
    using System.Collections.ObjectModel;

    public sealed class SelectDelosForPsoWindowViewModel : BaseViewModel
    {
        private string _depDue;
        private int _depYear;
        private StoreAttributeKind _storeAttribute;
        /// <summary>
        /// Maps record Id to its last known tick. Entries are added or overwritten but never
        /// removed, so they outlive any number of filter changes.
        /// </summary>
        private Dictionary<int, bool> _checkedItems;
        private string _filterValue;
        private bool _showUnlinkedDelos;

        public string FilterValue
        {
            get => _filterValue;
            set
            {
                _filterValue = value;
                OnPropertyChanged(nameof(FilterValue));
                // Every change of the text triggers a full rebuild from the in-memory list; the
                // database is not queried again.
                FillListToShow();
            }
        }

        /// <summary>
        /// Holds every record matching the Init keys, ordered by the linked PSO index. It is filled
        /// only by FillFullList.
        /// </summary>
        private List<DeloForAddingToPsoVM> _delosListFull { get; set; }

        public ObservableCollection<DeloForAddingToPsoVM> DelosToShow { get; set; }

        public bool ShowUnlinkedDelos
        {
            get => _showUnlinkedDelos;
            set
            {
                _showUnlinkedDelos = value;
                FillListToShow();
            }
        }

        /// <summary>
        /// Each read of CheckAll or UncheckAll builds a new RelayCommand.
        /// </summary>
        public ICommand CheckAll => new RelayCommand(() => { ChangeCheckState(true); });
        
        public ICommand UncheckAll => new RelayCommand(() => { ChangeCheckState(false); });

        public void Init(string depDue, int depYear, StoreAttributeKind storeAttribute)
        {
            _depDue = depDue;
            _depYear = depYear;
            _storeAttribute = storeAttribute;

            _delosListFull = new List<DeloForAddingToPsoVM>();
            DelosToShow = new ObservableCollection<DeloForAddingToPsoVM>();
            _checkedItems = new Dictionary<int, bool>();

            FillFullList();
            FillListToShow();
        }

        private void FillFullList()
        {
            _delosListFull.Clear();

            using (var db = new IPOContext(0))
            {
                // The store attribute is compared as int on both sides, and only the closing year
                // is matched. ToList runs the query before the context is disposed. The anonymous
                // projection pulls just the needed columns plus NumberIndex of the linked Pso.
                var resultsOfQueries = db.DELO_LIST_ITEMS
                                    .Where(x => x.DUE == _depDue && (int)x.StoreAttribute == (int)_storeAttribute && x.ClosedTs.Year == _depYear)
                                    .Select(x => new 
                                    {
                                        x.Id, x.NumberIndex, x.Title, x.OpenTs, x.ClosedTs, x.StorageTime, PsoIndex = x.Pso.NumberIndex
                                    })
                                    .OrderBy(x => x.PsoIndex).ToList();

                foreach (var result in resultsOfQueries)
                {
                    // Open and close timestamps are reduced to their years here, so display items
                    // carry years only.
                    DeloForAddingToPsoVM deloForAdd = new DeloForAddingToPsoVM(result.Id, result.NumberIndex, result.Title, result.OpenTs.Year, result.ClosedTs.Year, result.StorageTime, result.PsoIndex);
                    
                    _delosListFull.Add(deloForAdd);
                }
            }
        }

        private void FillListToShow()
        {
            // Tick states of currently shown items are merged in; a ticked item hidden by an
            // earlier filter keeps its stored tick for the next rebuild.
            foreach (var shown in DelosToShow)
                _checkedItems[shown.Id] = shown.IsChecked;
            
            DelosToShow.Clear();

            foreach (var delo in _delosListFull)
            {
                // A fresh copy is built for each record, so ticks set in the UI land on display
                // items and never on the entries in _delosListFull.
                var deloForShow = new DeloForAddingToPsoVM(delo.Id, delo.Index, delo.Title, delo.YearBegin, delo.YearEnd, delo.StorageYears, delo.PsoIndex);
                // Records with CanCheckForPso false are skipped unless ShowUnlinkedDelos is on.
                if (!_showUnlinkedDelos && !delo.CanCheckForPso)
                    continue;
                
                if (string.IsNullOrEmpty(_filterValue))
                    DelosToShow.Add(deloForShow);
                else
                {
                    // The match is a case-insensitive substring test on Index or Title. For
                    // example, the filter "ab" matches an Index of "AB-12".
                    if (delo.Index.ToLower().Contains(_filterValue.ToLower()) || delo.Title.ToLower().Contains(_filterValue.ToLower()))
                        DelosToShow.Add(deloForShow);
                }
            }

            OnPropertyChanged(nameof(DelosToShow));
            
            // Saved ticks are reapplied only after the list is rebuilt, because the new copies
            // start with their default IsChecked.
            foreach (var x in DelosToShow)
            {
                if(_checkedItems.ContainsKey(x.Id))
                    x.IsChecked = _checkedItems[x.Id];
            }
        }

        private void ChangeCheckState(bool checkState)
        {
            // Items that cannot be linked keep their current tick even when they are visible.
            foreach (var delo in DelosToShow.Where(x => x.CanCheckForPso))
                delo.IsChecked = checkState;
        }
    }
}
