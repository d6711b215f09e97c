/*
 * Loads the records of one dictionary that are not marked deleted, so the user can search them and
 * pick one. The constructor runs the loader for the dictionary number it gets. The Items getter
 * applies FilterText on every read, and the filter setter and ClearFilter raise change
 * notifications so that bound lists read Items again.
 */
using SolteTia.Database;
using System.Collections.Generic;
using System.Linq;

namespace MELVILIA.AIS.App.ViewModels
{
    public class SelectDictItemVM : BaseViewModel
    {
        #region Collections
        /// <summary>
        /// Loaders indexed by dictionary number minus one: languages, types, classes.
        /// </summary>
        private List<System.Action> commandList = new List<System.Action>();
        #endregion
        #region Fields
        private List<DictionaryItemVM> _items = new List<DictionaryItemVM>();
        public List<DictionaryItemVM> Items
        {
            get
            {
                // Builds a new list on every read. An item is kept when its Code, Code_Num or Name
                // contains FilterText, ignoring case. An empty filter keeps every item, because
                // every string contains the empty string.
                return _items.Where(x => x.Code.ToLower().Contains(FilterText.ToLower())
                    || x.Code_Num.ToLower().Contains(FilterText.ToLower())
                    || x.Name.ToLower().Contains(FilterText.ToLower())).ToList();
            }
            set
            {
                _items = value;
                OnPropertyChanged("Items");
            }
        }

        private int _selectedDictType;
        public int SelectedDictType
        {
            get => _selectedDictType;
            set
            {
                _selectedDictType = value;
                OnPropertyChanged("SelectedDictType");
            }
        }

        private string _filterText = string.Empty;
        public string FilterText
        {
            get => _filterText;
            set
            {
                _filterText = value;
                // Raises "Items" instead of "FilterText", so bound lists reapply the filter on
                // each keystroke.
                OnPropertyChanged("Items");
            }
        }

        private DictionaryItemVM _selectedItem = null;
        public DictionaryItemVM SelectedItem
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                OnPropertyChanged("SelectedItem");
            }
        }
        #endregion

        #region LoadItems
        /// <summary>
        /// dictType must be 1, 2 or 3. For example, 0 indexes -1 and throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public SelectDictItemVM(int dictType)
        {
            SelectedDictType = dictType;

            commandList.Add(LoadLanguages);
            commandList.Add(LoadTypes);
            commandList.Add(LoadClasses);

            commandList[dictType - 1].Invoke();
        }

        /// <summary>
        /// Each loader reads only records whose IsDeleted is false, wraps each one in the matching
        /// item view model, and then notifies that Items has changed.
        /// </summary>
        private void LoadLanguages()
        {
            using (var context = new IPOContext(0))
            {
                var result = context.DOC_LANGUAGE_CL_ITEMS.Where(x => x.IsDeleted == false).ToList();
                foreach (var item in result)
                {
                    _items.Add(new DictionaryLangVM(item));
                }

                OnPropertyChanged("Items");
            }
        }

        private void LoadTypes()
        {
            using (var context = new IPOContext(0))
            {
                var result = context.DOC_TYPE_CL_ITEMS.Where(x => x.IsDeleted == false).ToList();
                foreach (var item in result)
                {
                    _items.Add(new DictionaryTypeVM(item));
                }

                OnPropertyChanged("Items");
            }
        }

        private void LoadClasses()
        {
            using (var context = new IPOContext(0))
            {
                var result = context.DOC_CLASS_CL_ITEMS.Where(x => x.IsDeleted == false).ToList();
                foreach (var item in result)
                {
                    _items.Add(new DictionaryClassVM(item));
                }

                OnPropertyChanged("Items");
            }
        }
        #endregion

        #region Commands
        private RelayCommand _clearFilter;
        /// <summary>
        /// Clearing the filter raises "Items" through the setter. "FilterText" is raised here so
        /// that a bound search box also clears.
        /// </summary>
        public RelayCommand ClearFilter => _clearFilter ?? (_clearFilter = new RelayCommand(() =>
        {
            FilterText = string.Empty;
            OnPropertyChanged("FilterText");
        }));
        #endregion
    }
}
