namespace SolteTia {
  using EdWpfPack;
  using SolteTia.Database;
  using SolteTia.Enums;
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Linq;
  using System.Windows.Input;

  /// <summary>
  /// Модель отображения представления окна выбора дел для добавления в ПСО
  /// </summary>
  internal sealed class SelectDelosForPsoWindowVM : EdBaseViewModel {
    string _depDue;
    int _depYear;
    StoreAttributeKind _storeAttribute;

    Dictionary<int, bool> _checkedItems;
    string _filterValue;
    bool _showUnlinkedDelos;

    /// <summary>
    /// Конструктор класса <see cref="SelectDelosForPsoWindowVM"/>
    /// </summary>
    public SelectDelosForPsoWindowVM() {
    }

    #region Properties

    /// <summary>
    /// Задает и возвращает фильтр для серии. Обновляет список дел при изменении
    /// </summary>
    public string FilterValue {
      get => _filterValue;
      set {
        _filterValue = value;
        OnPropertyChanged("FilterValue");
        FillListToShow();
      }
    }

    /// <summary>
    /// Задает и возвращает список всех дел, соответствующих заданным параметрам
    /// </summary>
    List<DeloForAddingToPsoVM> _delosListFull {
      get;
      set;
    }

    /// <summary>
    /// Список дел, подходящих под заданные параметры
    /// </summary>
    public ObservableCollection<DeloForAddingToPsoVM> DelosToShow {
      get;
      set;
    }

    /// <summary>
    /// Задает и возвращет флаг отображения дел, которые нельзя добавить в ПСО
    /// </summary>
    public bool ShowUnlinkedDelos {
      get => _showUnlinkedDelos;
      set {
        _showUnlinkedDelos = value;
        FillListToShow();
      }
    }

    /// <summary>
    /// Возвращает команду для отметки всех видимых дел
    /// </summary>
    public ICommand CheckAll => new EdRelayCommand(x => ChangeCheckState(true));

    /// <summary>
    /// Возвращает команду для устранения отметки со всех видимых дел
    /// </summary>
    public ICommand UncheckAll => new EdRelayCommand(x => ChangeCheckState(false));

    #endregion

    /// <summary>
    /// Инициализация модели отображения представления с заданными параметрами 
    /// </summary>
    /// <param name="depDue">Срок хранения</param>
    /// <param name="depYear">Год открытия</param>
    /// <param name="storeAttribute">Источник формирования дела</param>
    public void Init(string depDue, int depYear, StoreAttributeKind storeAttribute) {
      _depDue = depDue;
      _depYear = depYear;
      _storeAttribute = storeAttribute;
      _delosListFull = new List<DeloForAddingToPsoVM>();
      DelosToShow = new ObservableCollection<DeloForAddingToPsoVM>();
      _checkedItems = new Dictionary<int, bool>();
      FillFullList();
      FillListToShow();
    }

    /// <summary>
    /// Заполняет список всех доступных дел
    /// </summary>
    private void FillFullList() {
      _delosListFull.Clear();
      using(MELVILIAContextA context = new MELVILIAContextA()) {
        var selectedDelo = from x in context.DELO_LIST_ITEMS
                           where x.DUE == _depDue &&
                           x.StoreAttribute == _storeAttribute &&
                           x.ClosedTs.Year == _depYear
                           select new {
                             x.Id, x.NumberIndex, x.Title, x.OpenTs, x.ClosedTs, x.StorageTime, PsoIndex = x.Pso.NumberIndex
                           };
        // Sorting by PsoIndex keeps the items of each inventory together, which helps the grouped
        // view.
        foreach(var mindelo in from x in selectedDelo
                               orderby x.PsoIndex
                               select x) {
          DeloForAddingToPsoVM newvm = new DeloForAddingToPsoVM(mindelo.Id,
            mindelo.NumberIndex,
            mindelo.Title,
            mindelo.OpenTs.Year,
            mindelo.ClosedTs.Year,
            mindelo.StorageTime,
            mindelo.PsoIndex);
          _delosListFull.Add(newvm);
        }
      }
    }

    /// <summary>
    /// Заполняет список дел для показа в соответствии с заданными фильтрами
    /// </summary>
    private void FillListToShow() {
      // Checks are remembered by Id before the list is rebuilt with fresh item objects, because
      // the new objects start unchecked.
      foreach(DeloForAddingToPsoVM shown in DelosToShow)
        _checkedItems[shown.Id] = shown.IsChecked;
      DelosToShow.Clear();
      foreach(DeloForAddingToPsoVM item in _delosListFull) {
        // A new object is built for each shown item, so the items in _delosListFull never carry
        // the check state.
        DeloForAddingToPsoVM newvm = new DeloForAddingToPsoVM(item.Id,
          item.Index,
          item.Title,
          item.YearBegin,
          item.YearEnd,
          item.StorageYears,
          item.PsoIndex);
        // Items that cannot be added are skipped unless ShowUnlinkedDelos is set, and this applies
        // before the text search.
        if(!_showUnlinkedDelos && !item.CanCheckForPso)
          continue;
        else
          if(string.IsNullOrEmpty(_filterValue))
          DelosToShow.Add(newvm);
        else {
          // The search is a case-insensitive substring match on Index or Title. A null Index or
          // Title would throw here.
          if(item.Index.ToLower().Contains(_filterValue.ToLower()) || item.Title.ToLower().Contains(_filterValue.ToLower()))
            DelosToShow.Add(newvm);
        }
      }
      // Raised before the checks are restored; each restored item then reports its own change.
      OnPropertyChanged("DelosToShow");
      foreach(DeloForAddingToPsoVM item in DelosToShow)
        if(_checkedItems.ContainsKey(item.Id))
          item.IsChecked = _checkedItems[item.Id];
    }

    /// <summary>
    /// Меняет состояние отметки для всех дел в списке
    /// </summary>
    /// <param name="checkState">Состояние, в которое устанаволивается отметка для всех</param>
    private void ChangeCheckState(bool checkState) {
      // Items that cannot be added are never touched, so Select all leaves them unchecked even
      // while they are shown.
      foreach(DeloForAddingToPsoVM item in DelosToShow.Where(x => x.CanCheckForPso))
        item.IsChecked = checkState;
    }
  }
}
