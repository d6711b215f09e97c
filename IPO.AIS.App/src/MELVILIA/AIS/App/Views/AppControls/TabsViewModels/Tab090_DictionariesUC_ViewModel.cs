/*
 * Backs a dictionaries tab that shows one of three reference lists (document languages, types and
 * classes), loaded from the database into item view models. Slot 0 of dictLists is an empty
 * placeholder, and selectedDicIndex picks the slot that every computed property reads: the
 * filtered grid rows, the status counters and the toolbar and column visibility. Most editing
 * commands act through the item view models and then call Refresh, which reloads the current slot,
 * clears the filter and raises the status-bar notifications, before running the sort callback
 * supplied by the caller. Export writes the current slot to an Excel file.
 */
using MELVILIA.AIS.App.Logic;
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Database;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;
using SolteTia.CommonUI;
using Ookii.Dialogs.Wpf;
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    public sealed class Tab090_DictionariesUC_ViewModel : BaseViewModel
    {
        /// <summary>
        /// The order of these Add calls fixes the index mapping used everywhere: 0 is the empty
        /// placeholder, 1 languages, 2 types and 3 classes. The lists are added by reference, so
        /// refreshing dictLists[n] in place also updates the matching backing property.
        /// </summary>
        public Tab090_DictionariesUC_ViewModel(Action sort)
        {
            this.sort = sort;
            dictLists.Add(EmptyDocList);
            dictLists.Add(_docLanguageList);
            dictLists.Add(_docTypeList);
            dictLists.Add(_docClassList);
        }

        public List<DictionaryItemVM> EmptyDocList { get; set; } = new List<DictionaryItemVM>();
        private List<List<DictionaryItemVM>> dictLists = new List<List<DictionaryItemVM>>();
        /// <summary>
        /// Callback supplied by the constructor's caller and run after the row set changes. It may
        /// be null, which every call site handles with ?.Invoke.
        /// </summary>
        private Action sort;

        /*Заполнение гридов*/
        /// <summary>
        /// Метод, который заполняет все гриды
        /// </summary>
        public void ReloadDictionaries()
        {
            // Without an authorized user nothing is loaded, and the lists keep their previous,
            // possibly empty, contents.
            if (DatabaseLogic.IsCurrentUserAuthorized)
            {
                RefreshDocLanguageList();
                RefreshDocTypeList();
                RefreshDocClassList();
            }
        }

        private List<DictionaryItemVM> _docLanguageList { get; set; } = new List<DictionaryItemVM>();
        private List<DictionaryItemVM> _docTypeList { get; set; } = new List<DictionaryItemVM>();
        private List<DictionaryItemVM> _docClassList { get; set; } = new List<DictionaryItemVM>();

        /// <summary>
        /// Загрузить языки
        /// </summary>
        private void RefreshDocLanguageList(bool clearCache = false)
        {
            // Clears in place instead of replacing the list, so dictLists and _docLanguageList
            // keep sharing one object.
            dictLists[1].Clear();
            using (var context = new IPOContext())
            {
                // Resetting FilterText already raises SelectedDictionary and runs the sort
                // callback before the rows load. The notification after loading publishes the
                // filled list.
                FilterText = String.Empty;
                var factFormList = context.DOC_LANGUAGE_CL_ITEMS.ToList();
                foreach (var item in factFormList)
                {
                    dictLists[1].Add(new DictionaryLangVM(item));
                }
                // The SED counters read the items' ExistInSED values, so this runs on the whole
                // filled list before the grid is notified.
                DictionaryItemVM.RefreshExistInSED(dictLists[1]);
                OnPropertyChanged(nameof(SelectedDictionary));
            }
        }

        /// <summary>
        /// Загрузить типы
        /// </summary>
        private void RefreshDocTypeList(bool clearCache = false)
        {
            // Runs the same clear, filter reset, load, wrap and notify sequence as the language
            // list, for slot 2.
            dictLists[2].Clear();
            using (var context = new IPOContext())
            {
                FilterText = String.Empty;
                var factFormList = context.DOC_TYPE_CL_ITEMS.ToList();
                foreach (var item in factFormList)
                {
                    dictLists[2].Add(new DictionaryTypeVM(item));
                }
                DictionaryItemVM.RefreshExistInSED(dictLists[2]);
                OnPropertyChanged(nameof(SelectedDictionary));
            }
        }

        /// <summary>
        /// Загрузить Вид документа
        /// </summary>
        private void RefreshDocClassList(bool clearCache = false)
        {
            // Runs the same sequence for slot 3. Unload later splits the class codes loaded here
            // into kind and type columns.
            dictLists[3].Clear();
            using (var context = new IPOContext())
            {
                FilterText = String.Empty;
                var factFormList = context.DOC_CLASS_CL_ITEMS.ToList();
                foreach (var item in factFormList)
                {
                    dictLists[3].Add(new DictionaryClassVM(item));
                }
                DictionaryItemVM.RefreshExistInSED(dictLists[3]);
                OnPropertyChanged(nameof(SelectedDictionary));
            }
        }

        /*Свойства вкладки и таблиц*/

        /// <summary>
        /// Показывать удаленные записи
        /// </summary>
        private bool showDeleted = false;
        /// <summary>
        /// Номер таблицы
        /// </summary>
        private int selectedDicIndex = 0;
        /// <summary>
        /// Выбрано несколько элементов
        /// </summary>
        private bool _isMultiSelect = true;
        /// <summary>
        /// Строка для фильтрации
        /// </summary>
        private string filterText = String.Empty;


        /// <summary>
        /// Выбранный номер таблицы
        /// </summary>
        public int SelectedDicIndex
        {
            get
            {
                return selectedDicIndex;
            }
            set
            {
                // There is no range check, and every list-based getter indexes dictLists with this
                // value, so it must stay within 0..3.
                selectedDicIndex = value;
                FilterText = String.Empty;
                // An empty property name is the WPF convention for "all properties changed".
                // Bindings therefore re-read the visibility flags, the counters and
                // SelectedDictionary for the new slot.
                OnPropertyChanged(string.Empty);
            }
        }

        /// <summary>
        /// Выбранный элемент
        /// </summary>
        private DictionaryItemVM _selectedItem;
        public DictionaryItemVM SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }


        /// <summary>
        /// Множественное выделение
        /// </summary>
        public bool IsMultiSelect
        {
            get
            {
                return _isMultiSelect;
            }
            set
            {
                _isMultiSelect = value;
                OnPropertyChanged(nameof(IsMultiSelect));
            }
        }

        /// <summary>
        /// Показывать удаленные
        /// </summary>
        public bool ShowDeleted
        {
            get => showDeleted;
            set
            {
                showDeleted = value;
                OnPropertyChanged(nameof(ShowDeleted));
                OnPropertyChanged(nameof(SelectedDictionary));
            }
        }

        /// <summary>
        /// Строка в фильтре
        /// </summary>
        public string FilterText
        {
            get => filterText;
            set
            {
                // Null is turned into an empty string so the ToLower calls in SelectedDictionary
                // never see null. An empty filter matches every row, because Contains("") is true.
                filterText = value ?? string.Empty;
                OnPropertyChanged(nameof(SelectedDictionary));
                sort?.Invoke();
            }
        }


        /// <summary>
        /// Очистить поиск
        /// </summary>
        private RelayCommand _clearFilter;
        public RelayCommand ClearFilter
        {
            get
            {
                // The setter already notifies SelectedDictionary and runs the callback. This
                // command also raises FilterText, so a bound text box shows the cleared value.
                return _clearFilter ?? (_clearFilter = new RelayCommand(() =>
                {
                    FilterText = string.Empty;
                    OnPropertyChanged(nameof(FilterText));
                    sort?.Invoke();
                }));
            }
        }

        /// <summary>
        /// Видимость кнопок панели
        /// </summary>
        public Visibility ShowToolBar
        {
            get
            {
                // Slot 0 is the empty placeholder, so the editing buttons are collapsed there.
                if (selectedDicIndex == 0)
                    return Visibility.Collapsed;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// Видимость кода в гриде
        /// </summary>
        public Visibility SwowCodeNum
        {
            get
            {
                // The code number column is hidden for the placeholder and for languages (slot 1)
                // and shown for types and classes. Hidden keeps the column's layout space, unlike
                // Collapsed.
                if (selectedDicIndex == 0 || selectedDicIndex == 1)
                    return Visibility.Hidden;
                else
                    return Visibility.Visible;
            }
        }

        /// <summary>
        /// Данные для статуса - кол-во записей
        /// </summary>
        public int TotalRecords
        {
            get
            {
                // Counts the whole slot and ignores FilterText and ShowDeleted, as the other
                // counters do.
                return dictLists[selectedDicIndex].Count();
            }
        }
        /// <summary>
        /// Данные для статуса - удалено
        /// </summary>
        public int TotalDeleted
        {
            get
            {
                return dictLists[selectedDicIndex].Where(x => x.IsDeleted).Count();
            }
        }
        /// <summary>
        /// Данные для статуса - присутствует в СЭД - кол-во
        /// </summary>
        public int TotalExistInSED
        {
            get
            {
                // ExistInSED values 1 and 2 both count as present. Value 2 alone is counted as
                // present-but-deleted below, and 3 as absent.
                return dictLists[selectedDicIndex].Where(x => x.ExistInSED == 1 || x.ExistInSED == 2).Count();
            }
        }
        /// <summary>
        /// Данные для статуса - присутствует в СЭД - удалены
        /// </summary>
        public int TotalExistInSEDDeleted
        {
            get
            {
                return dictLists[selectedDicIndex].Where(x => x.ExistInSED == 2).Count();
            }
        }
        /// <summary>
        /// Данные для статуса - отсутствует в СЭД
        /// </summary>
        public int TotalNotInSED
        {
            get
            {
                return dictLists[selectedDicIndex].Where(x => x.ExistInSED == 3).Count();
            }
        }

        /// <summary>
        /// Список элементов из выбранного словаря, который соответствует фильтру
        /// </summary>
        public List<DictionaryItemVM> SelectedDictionary
        {
            get
            {
                // Each call builds a new list from the current slot. A row matches when the filter
                // occurs, ignoring case, in Code, Code_Num or Name; for example, filter "EN"
                // matches Code "en". Code, Code_Num and Name must be non-null here, or ToLower
                // throws.
                if (ShowDeleted)
                {
                    return dictLists[selectedDicIndex].Where(x =>
                        x.Code.ToLower().Contains(FilterText.ToLower()) ||
                        x.Code_Num.ToLower().Contains(FilterText.ToLower()) ||
                        x.Name.ToLower().Contains(FilterText.ToLower())).ToList();
                }
                else
                {
                    // Uses the same match and also drops rows whose IsDeleted is true.
                    return dictLists[selectedDicIndex].Where(x =>
                        (x.Code.ToLower().Contains(FilterText.ToLower()) ||
                        x.Code_Num.ToLower().Contains(FilterText.ToLower()) ||
                        x.Name.ToLower().Contains(FilterText.ToLower())
                        ) && !x.IsDeleted).ToList();
                }
            }
        }


        /// <summary>
        /// Обновить данные
        /// </summary>
        private RelayCommand _refreshList;
        public RelayCommand RefreshList
        {
            get
            {
                return _refreshList ?? (_refreshList = new RelayCommand(() =>
                {
                    Refresh();
                    sort?.Invoke();
                }));
            }
        }

        /// <summary>
        /// Добавить новую запись
        /// </summary>
        private RelayCommand _addItem;
        public RelayCommand AddItem
        {
            get
            {
                return _addItem ?? (_addItem = new RelayCommand(() =>
                {
                    // Nothing is created on the placeholder slot. Otherwise the slot index tells
                    // CreateNewDictionaryItem which dictionary gets the new record.
                    if (selectedDicIndex != 0)
                    {
                        DictionaryItemVM.CreateNewDictionaryItem(selectedDicIndex);
                        Refresh();
                        sort?.Invoke();
                    }
                }));
            }
        }

        /// <summary>
        /// Редактировать запись
        /// </summary>
        private RelayCommand _editItem;
        public RelayCommand EditItem
        {
            get
            {
                // The can-execute predicate disables editing when nothing is selected or the
                // selected row is deleted. The null check inside still guards direct execution.
                return _editItem ?? (_editItem = new RelayCommand(() =>
                {
                    if (SelectedItem != null)
                    {
                        SelectedItem.Edit();
                        Refresh();
                        sort?.Invoke();
                    }
                }, x => SelectedItem != null && !SelectedItem.IsDeleted));
            }
        }

        /// <summary>
        /// Удалить запись
        /// </summary>
        private RelayCommand _deleteItem;
        public RelayCommand DeleteItem
        {
            get
            {
                return _deleteItem ?? (_deleteItem = new RelayCommand(() =>
                {
                    // Works on every row flagged IsSelected in the whole slot, including rows
                    // hidden by the current filter, not only on SelectedItem.
                    var selectedDicList = dictLists[selectedDicIndex].Where(x => x.IsSelected).ToList();

                    if (selectedDicList == null || selectedDicList.Count == 0) return;

                    // Cancelling the confirmation leaves every item untouched.
                    if (!DialogFactory.AskYesNo("Вы действительно хотите удалить выбранные элементы?", "Удаление")) return;

                    // c is the selection size, s counts items whose Delete returned true and d the
                    // rest, so c = s + d. For example, 3 selected items with one failure report 3,
                    // 2 and 1.
                    var c = selectedDicList.Count;
                    var s = 0;
                    var d = 0;

                    foreach (var item in selectedDicList)
                    {
                        if (item.Delete())
                            s++;
                        else
                            d++;
                    }

                    // The reload runs once, after all deletes, so the slot shows the new IsDeleted
                    // states before the summary appears.
                    Refresh();
                    sort?.Invoke();

                    DialogFactory.ShowInfo($"Выделено элементов: {c}\r\nОперация выполнена успешно: {s}\r\nОперация выполнена с ошибкой: {d}", "Информация");
                }));
            }
        }

        /// <summary>
        /// Востановить
        /// </summary>
        private RelayCommand _restoreItem;
        public RelayCommand RestoreItem
        {
            get
            {
                return _restoreItem ?? (_restoreItem = new RelayCommand(() =>
                {
                    // Acts only on a deleted SelectedItem and does not use the IsSelected flags
                    // that DeleteItem relies on.
                    if (SelectedItem != null && SelectedItem.IsDeleted)
                    {
                        SelectedItem.Restore();
                        Refresh();
                    }
                }));
            }
        }

        /// <summary>
        /// Загрузить словарь
        /// </summary>
        private RelayCommand _loadDictionary;
        public RelayCommand LoadDictionary
        {
            get
            {
                return _loadDictionary ?? (_loadDictionary = new RelayCommand(() =>
                {
                    LoadFromXML();
                    Refresh();
                    sort?.Invoke();
                }));
            }
        }

        /// <summary>
        /// Выгрузить словарь
        /// </summary>
        private RelayCommand _unloadToExcel;
        public RelayCommand UnloadToExcel
        {
            get
            {
                return _unloadToExcel ?? (_unloadToExcel = new RelayCommand(() =>
                {
                    Unload();
                }));
            }
        }

        /// <summary>
        /// Обновить выбранный словарь
        /// </summary>
        public void Refresh()
        {
            // Slots 1 to 3 reload only their own list, without the authorization check. Slot 0 and
            // any other value fall through to ReloadDictionaries, which reloads all three lists
            // when a user is authorized.
            switch (selectedDicIndex)
            {
                case 1:
                    RefreshDocLanguageList();
                    break;
                case 2:
                    RefreshDocTypeList();
                    break;
                case 3:
                    RefreshDocClassList();
                    break;
                default:
                    ReloadDictionaries();
                    break;
            }

            // The refresh methods already cleared the filter. These extra notifications also
            // update a bound FilterText box.
            FilterText = String.Empty;
            OnPropertyChanged(nameof(FilterText));
            OnPropertyChanged(nameof(SelectedDictionary));

            UpdateStatusBar();
        }

        /// <summary>
        /// Проверить множественное выделение
        /// </summary>
        public void UpdateMultiSelect()
        {
            // The flag is true only when more than one row is flagged IsSelected. The field is
            // written directly and one notification is raised. Until the first call, the flag
            // keeps its initial value of true.
            if (dictLists[selectedDicIndex].Where(x => x.IsSelected).Count() > 1)
            {
                _isMultiSelect = true;
            }
            else
            {
                _isMultiSelect = false;
            }
            OnPropertyChanged(nameof(IsMultiSelect));
        }

        private void LoadFromXML()
        {
            // The dialog receives the current slot, its total and deleted counts, and this view
            // model. It runs modally, so the status bar refreshes only after it closes, and
            // LoadDictionary then reloads the slot.
            DictionaryImportFileDialog d = new DictionaryImportFileDialog(selectedDicIndex, TotalRecords, TotalDeleted, this);
            d.ShowDialog();

            UpdateStatusBar();
        }

        private void Unload()
        {
            VistaSaveFileDialog saveFileDialog = new VistaSaveFileDialog
            {
                AddExtension = true,
                Filter = "Файлы Excel | *.xlsx",
                DefaultExt = ".xlsx"
            };

            // ShowDialog returns bool?, so comparing with true also treats a null result as a
            // cancel.
            var b = saveFileDialog.ShowDialog();

            if (b == true)
            {
                try
                {
                    var excel = new Logic.Excel("RUBRIC");
                    excel.AddHeaderForDictionary();

                    // Languages, types and the empty placeholder (which yields only the header)
                    // export one row per non-deleted item: the name, the prefix in upper case
                    // joined to the code in lower case, and the code number. Export reads the
                    // whole slot and ignores both the filter and ShowDeleted.
                    if (selectedDicIndex != 3)
                    {
                        foreach (var item in dictLists[selectedDicIndex])
                        {
                            if (!item.IsDeleted)
                                excel.AddRow(item.Name, ($"{item.SedCodePrefix.ToUpper()}{item.Code.ToLower()}"), item.Code_Num);
                        }
                    }
                    else
                    {
                        // Classes are ordered by the same composed code string, and only codes of
                        // 2 or 4 characters are exported.
                        foreach (var item in dictLists[selectedDicIndex].OrderBy(x => $"{x.SedCodePrefix.ToUpper()}{x.Code.ToLower()}"))
                        {
                            if (item.Code.Length != 2 && item.Code.Length != 4)
                                continue;
                            else if (!item.IsDeleted)
                            {
                                string DOC_KIND, DOC_TYPE, NAME_IS_LEFT;
                                bool IS_LEFT;

                                // A 2-character code fills the kind column: "05" gives DOC_KIND
                                // "5", DOC_TYPE "0", IS_LEFT false and NAME_IS_LEFT "5". A
                                // 4-character code splits in two: "0312" gives DOC_KIND "0",
                                // DOC_TYPE "3", IS_LEFT true and NAME_IS_LEFT "12". int.Parse
                                // drops leading zeros and throws on non-digits.
                                if (item.Code.Length == 2)
                                {
                                    DOC_KIND = (int.Parse(item.Code).ToString());
                                    DOC_TYPE = (0).ToString();
                                    IS_LEFT = false;
                                    NAME_IS_LEFT = (int.Parse(item.Code).ToString()); ;
                                }
                                else
                                {
                                    DOC_KIND = (0).ToString();
                                    DOC_TYPE = (int.Parse($"{item.Code.Substring(0, 2)}").ToString());
                                    IS_LEFT = true;
                                    NAME_IS_LEFT = (int.Parse($"{item.Code.Substring(2, 2)}").ToString());
                                }

                                excel.AddRow(item.Name, DOC_KIND, DOC_TYPE, IS_LEFT, NAME_IS_LEFT, ($"{item.SedCodePrefix.ToUpper()}{item.Code.ToLower()}"));
                            }
                        }
                    }


                    // Any exception before this point, such as a FormatException from int.Parse,
                    // skips saving and is handled by the catch below.
                    excel.Save(saveFileDialog.FileName);
                    excel.Close();

                    DialogFactory.ShowInfo("Документ успешно выгружен.", "Информация");
                }

                catch(Exception e)
                {
                    // Errors are reported as a warning and do not propagate out of the command.
                    DialogFactory.ShowWarning(e.Message, "Предупреждение");
                }
            }
        }

        /// <summary>
        /// Обновить данные в панели статуса
        /// </summary>
        private void UpdateStatusBar()
        {
            // Raises every status counter so the status bar recounts the current slot.
            OnPropertyChanged(nameof(TotalRecords));
            OnPropertyChanged(nameof(TotalDeleted));
            OnPropertyChanged(nameof(TotalExistInSED));
            OnPropertyChanged(nameof(TotalExistInSEDDeleted));
            OnPropertyChanged(nameof(TotalNotInSED));
        }
    }
}
