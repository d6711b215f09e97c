/*
 * Loads the non-deleted rows of one of three dictionaries, chosen by a 1-based number passed to
 * the constructor, and offers them for selection filtered by FilterText. Changing FilterText
 * raises a change for Items, whose getter refilters the loaded list on every read. The chosen
 * entry is kept in SelectedItem.
 */
namespace SolteTia {
  using EdWpfPack;
  using SolteTia.Database;
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Windows.Input;

  internal sealed class SelectDictItemWindowVM : EdBaseViewModel {
    private int _selectedDictType;
    private ICommand _clearFilter;
    /// <summary>
    /// The order sets the meaning of the constructor argument: 1 loads languages, 2 loads types and
    /// 3 loads classes.
    /// </summary>
    private List<Action> commandList = new List<Action>();

    private List<DictionaryItemVM> _items = new List<DictionaryItemVM>();

    public List<DictionaryItemVM> Items {
      get {
        // Case-insensitive substring match on Code, Code_Num or Name, returning a new list on each
        // read. With the empty default filter every item matches; with the filter "ru", an item
        // whose Code is "RU" is kept.
        return _items.Where(x => x.Code.ToLower().Contains(FilterText.ToLower()) || x.Code_Num.ToLower().Contains(FilterText.ToLower()) || x.Name.ToLower().Contains(FilterText.ToLower())).ToList();
      }
      set {
        _items = value;
        OnPropertyChanged(nameof(Items));
      }
    }

    public int SelectedDictType {
      get => _selectedDictType;
      set {
        _selectedDictType = value;
        OnPropertyChanged(nameof(SelectedDictType));
      }
    }

    private string _filterText = string.Empty;

    public string FilterText {
      get => _filterText;
      set {
        _filterText = value;
        // Notifies Items instead of FilterText, so the bound list runs the filter again.
        OnPropertyChanged(nameof(Items));
      }
    }

    private DictionaryItemVM _selectedItem = null;

    public DictionaryItemVM SelectedItem {
      get => _selectedItem;
      set {
        _selectedItem = value;
        OnPropertyChanged(nameof(SelectedItem));
      }
    }

    private void LoadLanguages() {
      using(MELVILIAContextA context = new MELVILIAContextA()) {
        // The loaded rows are appended to _items without clearing it first.
        List<DOC_LANGUAGE_CL_ITEM> dOC_LANGUAGE_CLs = context.DOC_LANGUAGE_CL_ITEMS.Where(x => x.IsDeleted == false).ToList();
        foreach(DOC_LANGUAGE_CL_ITEM item in dOC_LANGUAGE_CLs) {
          _items.Add(new DictionaryLangVM(item));
        }
        OnPropertyChanged(nameof(Items));
      }
    }

    private void LoadTypes() {
      using(MELVILIAContextA context = new MELVILIAContextA()) {
        List<DOC_TYPE_CL_ITEM> dOC_TYPE_CLs = context.DOC_TYPE_CL_ITEMS.Where(x => x.IsDeleted == false).ToList();
        foreach(DOC_TYPE_CL_ITEM item in dOC_TYPE_CLs) {
          _items.Add(new DictionaryTypeVM(item));
        }
        OnPropertyChanged(nameof(Items));
      }
    }

    private void LoadClasses() {
      using(MELVILIAContextA context = new MELVILIAContextA()) {
        List<DOC_CLASS_CL_ITEM> dOC_CLASS_CLs = context.DOC_CLASS_CL_ITEMS.Where(x => x.IsDeleted == false).ToList();
        foreach(DOC_CLASS_CL_ITEM item in dOC_CLASS_CLs) {
          _items.Add(new DictionaryClassVM(item));
        }
        OnPropertyChanged(nameof(Items));
      }
    }

    public SelectDictItemWindowVM(int dictType) {
      SelectedDictType = dictType;
      commandList.Add(LoadLanguages);
      commandList.Add(LoadTypes);
      commandList.Add(LoadClasses);
      // Any value outside 1 to 3 makes the list indexer throw, and the chosen loader runs its
      // database query synchronously here.
      commandList[dictType - 1].Invoke();
    }

    public ICommand ClearFilter {
      // Created once and cached. It also raises a change for FilterText itself, because the
      // FilterText setter does not.
      get => _clearFilter ?? (_clearFilter = new EdRelayCommand(x => {
        FilterText = string.Empty;
        OnPropertyChanged(nameof(FilterText));
      }));
    }
  }
}
