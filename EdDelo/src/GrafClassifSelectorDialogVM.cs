/*
 * View model for a dialog that browses a tree of classifier items one level at a time, filters
 * them by text, and collects a single choice or several. The dialog sets _repo and _cso before
 * InitAsync loads the first level. GoDownAsync and GoUpAsync move between levels and keep the path
 * of parent ids in slots. ApplyFilterAsync resets that path, and ResetFilter restores the saved
 * path and the last unfiltered level. Accept and cancel end the dialog through the stored window.
 */
using EdExtensions;
using EdWpfPack;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace EdDelo
{
    internal sealed class GrafClassifSelectorDialogVM : EdBaseViewModel
    {
        internal IGrafClassifRepo _repo = null; // repo should exist only here (in VM). Not in MainWindow or etc.
        private Window _win;
        internal ClassifSelectorOptions _cso;
        /// <summary>
        /// Stack of parent ids from the root (0) to the level on screen. Example: after going down
        /// into 15 and then 42 it holds [0, 15, 42].
        /// </summary>
        private List<int> slots;
        /// <summary>
        /// Copy of slots taken when a filter is first applied; while it is non-null, the path from
        /// before the filter is waiting to be restored.
        /// </summary>
        private List<int> _slotsBeforeFilter;
        public GrafClassifSelectorDialogVM()
        {
            // root level should be always = 0
            slots = new List<int>();
            slots.Add(0);
            // Going up needs a level below the root, so the command stays disabled while slots
            // holds only 0.
            GoUpCommand = new EdRelayCommand(async x =>
                await GoUpAsync(),
                x => slots.Count > 1);
            ApplyFilterCommand = new EdRelayCommand(async x =>
                await ApplyFilterAsync(),
                x => !string.IsNullOrEmpty(FilterValue));
            ResetFilterCommand = new EdRelayCommand(x =>
                ResetFilter(),
                x => !string.IsNullOrEmpty(FilterValue));
            AddMultiCommand = new EdRelayCommand(x =>
                AddMulti(),
                x => Selected != null && IsSelectedOnP());
            DelMultiCommand = new EdRelayCommand(x =>
                DelMulti(),
                x => SelectedMulti != null);
            AcceptWCommand = new EdRelayCommand(x =>
                AcceptW(),
                x => Selected != null && IsSelectedOnP());
            CancelWCommand = new EdRelayCommand(x =>
                CancelW());
            CompleteItems = new ObservableCollection<IClassif>();
            ItemsMulti = new ObservableCollection<IClassif>();
        }
        private bool IsSelectedOnP()
        {
            // True when no item kind is set or All is set. Otherwise Leaf passes only items whose
            // IsNode is true, and Node passes only items whose IsNode is false.
            if (_cso.ItemType == null
                || _cso.ItemType == ItemTypeKind.All
                || _cso.ItemType == ItemTypeKind.Leaf && Selected.IsNode == true
                || _cso.ItemType == ItemTypeKind.Node && Selected.IsNode == false )
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public ICommand GoUpCommand { get; }
        public ICommand ApplyFilterCommand { get; }
        public async Task ApplyFilterAsync()
        {
            if (string.IsNullOrEmpty(FilterValue))
            {
                ResetFilter();
                return;
            }
            // A filtered search starts again from the root, so the stack is cut back to just 0.
            // The unfiltered stack is kept so that ResetFilter can restore it with _SourceItems.
            if (_slotsBeforeFilter == null)
            {
                // Only the first filter in a row saves the path, so later edits of the text keep
                // the original copy instead of the reset [0].
                _slotsBeforeFilter = new List<int>(slots);
            }
            slots.Clear();
            slots.Add(0);
            // The filter reaches the repository inside _cso; GoDownAsync checks the same field and
            // will not descend while it is set.
            _cso.Filter = FilterValue;
            var items = await _repo.GetAsync(_cso);
            // Results go only to CompleteItems, so _SourceItems keeps the last unfiltered level
            // for ResetFilter.
            CompleteItems.Clear();
            foreach (var item in items)
            {
                CompleteItems.Add(item);
            }
            Selected = CompleteItems.FirstOrDefault();
            OnPropertyChanged(nameof(CompleteItems));
        }
        public ICommand ResetFilterCommand { get; }
        private void ResetFilter()
        {
            FilterValue = string.Empty;
            _cso.Filter = string.Empty;
            if (_slotsBeforeFilter != null)
            {
                // The saved list becomes slots again, and the field is cleared so the next filter
                // takes a fresh copy.
                slots = _slotsBeforeFilter;
                _slotsBeforeFilter = null;
            }
            CompleteItems.Clear();
            foreach (var item in _SourceItems)
            {
                CompleteItems.Add(item);
            }
            Selected = CompleteItems.FirstOrDefault();
            OnPropertyChanged(nameof(CompleteItems));
        }
        public ICommand AddMultiCommand { get; }
        private void AddMulti()
        {
            // Only items checked in the list are added, and any item whose Isn is already in
            // ItemsMulti is skipped.
            var checkedItems = CompleteItems.Where(x => x.SelectedInList).ToArray();
            for (int i = 0; i < checkedItems.Length; i++)
            {
                var item = checkedItems[i];
                if (!ItemsMulti.Any(x => x.Isn == item.Isn))
                {
                    ItemsMulti.Add(item);
                }
            }
        }
        public ICommand DelMultiCommand { get; }
        private void DelMulti()
        {
            ItemsMulti.Remove(SelectedMulti);
        }
        public ICommand AcceptWCommand { get; }
        private void AcceptW()
        {
            // Setting DialogResult closes a window that was shown as a dialog; the caller then
            // reads the choice through the dialog's Get.
            _win.DialogResult = true;
        }
        public ICommand CancelWCommand { get; }
        private void CancelW()
        {
            _win.DialogResult = false;
        }
        private Visibility _MultiVis;
        public Visibility MultiVis
        {
            get
            {
                return _MultiVis;
            }
            set
            {
                SetPropertyCustom(ref _MultiVis, value);
            }
        }
        /// <summary>
        /// The last level fetched without a filter; GoDownAsync and GoUpAsync replace it, while
        /// filtering leaves it alone.
        /// </summary>
        private IClassif[] _SourceItems { get; set; }
        public ObservableCollection<IClassif> CompleteItems { get; set; }
        public ObservableCollection<IClassif> ItemsMulti { get; set; }
        private bool _OkEnabled;
        public bool OkEnabled
        {
            get
            {
                return _OkEnabled;
            }
            set
            {
                SetPropertyCustom(ref _OkEnabled, value);
            }
        }
        private IClassif _Selected;
        public IClassif Selected
        {
            get
            {
                return _Selected;
            }
            set
            {
                SetPropertyCustom(ref _Selected, value);
            }
        }
        private IClassif _SelectedMulti;
        public IClassif SelectedMulti
        {
            get
            {
                return _SelectedMulti;
            }
            set
            {
                SetPropertyCustom(ref _SelectedMulti, value);
            }
        }
        private string _FilterValue;
        public string FilterValue
        {
            get
            {
                return _FilterValue;
            }
            set
            {
                SetPropertyCustom(ref _FilterValue, value);
            }
        }
        public async Task InitAsync(Window win)
        {
            // set current window
            _win = win;
            // set proper visibility for Select = One or Multi
            MultiVis = _cso.Select == SelectKind.One ? Visibility.Collapsed : Visibility.Visible;
            // get initial state
            CompleteItems = new ObservableCollection<IClassif>();
            // CompleteItems was just replaced without a notification; the OnPropertyChanged call
            // at the end of GetDataAsync tells the bindings about the new collection.
            await GetDataAsync();
        }
        private async Task GetDataAsync()
        {
            var items = await _repo.GetAsync(_cso);
            _SourceItems = items;
            CompleteItems.Clear();
            foreach (var item in _SourceItems)
            {
                CompleteItems.Add(item);
            }
            Selected = CompleteItems.FirstOrDefault();
            OnPropertyChanged(nameof(CompleteItems));
            return;
        }
        /// <summary>
        /// Descends into Selected only when its IsNode is false and no filter is set. It pushes
        /// that item's Isn onto slots and shows its children. Selected must be non-null when this
        /// is called.
        /// </summary>
        internal async Task GoDownAsync()
        {
            // go down only if user does not apply Filter
            if (!Selected.IsNode && string.IsNullOrEmpty(_cso.Filter))
            {
                _SourceItems = await _repo.GetAsync(Selected.Isn.ToString(), _cso);
                slots.Add(Selected.Isn);
                CompleteItems.Clear();
                foreach (var item in _SourceItems)
                {
                    CompleteItems.Add(item);
                }
                Selected = CompleteItems.FirstOrDefault();
                OnPropertyChanged(nameof(CompleteItems));
                return;
            }
        }
        private async Task GoUpAsync()
        {
            // The parent of the current level is the second-to-last slot. Example: slots [0, 15,
            // 42] loads the children of 15 and then drops 42, leaving [0, 15].
            _SourceItems = await _repo.GetAsync(slots[slots.Count - 2].ToString(), _cso);
            slots.RemoveAt(slots.Count - 1);
            CompleteItems.Clear();
            foreach (var item in _SourceItems)
            {
                CompleteItems.Add(item);
            }
            Selected = CompleteItems.FirstOrDefault();
            OnPropertyChanged(nameof(CompleteItems));
        }
    }
}
