/*
 * Backs the case-preparation tab. It loads the department's case entries (NomenclDeloModel) on a
 * worker thread into FullNomenclList and shows filtered views of them. Selecting a case loads that
 * case's documents (DocRcModel) into _docList, which the user can reorder, number in their current
 * order, or print to Excel. Numbering runs under a check-in on the case and writes each number
 * through EDIT_AR. The order is also kept in docNumeration, so reloading the same case restores
 * the numbers. Both list properties build a new list and view on every read, so property-change
 * notifications drive all refreshing.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using EdDelo;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Views.AppWindows;
using MELVILIA.AIS.App.Logic;
using SolteTia.Reports;
using Application = System.Windows.Application;
using DialogFactory = SolteTia.CommonUI.DialogFactory;
using SolteTia.Extensions;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    public sealed partial class Tab020_PreparationOfCasesUC_ViewModel : DepartmentContainerVM, IUpdate, IStopTabOperations
    {
        /// <summary>
        /// RepeatSort is invoked after every nomenclature filter change and at the end of each
        /// reload. Because NomenclList returns a brand-new view each time, any sort a subscriber
        /// wants has to be reapplied.
        /// </summary>
        public Action ListUpdated;
        public List<int> UpdateISNs = new List<int>();
        public Action RepeatSort;

        /// <summary>
        /// Maps a case ISN_LCLASSIF to the document Isn values in the order they were numbered. A
        /// document's number is its position plus one, so for [501, 377, 902] document 377 gets 2
        /// on the next ReloadDocList.
        /// </summary>
        private Dictionary<int, List<int>> docNumeration = new Dictionary<int, List<int>>();
        /// <summary>
        /// The loading loops check this flag before each item and return as soon as it is false,
        /// leaving FullNomenclList partly filled.
        /// </summary>
        private bool inWork = true;

        private bool _showClosedOnly;
        private bool _showEDOnly;
        private bool _showTransfered = true;

        /// <summary>
        /// Holds every case that passed the year check during loading. NomenclList filters it on
        /// each read and never changes it.
        /// </summary>
        private ObservableCollection<NomenclDeloModel> FullNomenclList { get; set; } = new ObservableCollection<NomenclDeloModel>();
        
        private bool _isEnabled = true;
        private DocSortMode _sortingMode = DocSortMode.Item0_Пользовательская;
        private NomenclDeloModel _selectedNomencl;
        private DocRcModel _selectedDoc;
        private string _nomenclFilter = string.Empty;
        private string _documentsFilterValue = string.Empty;
        public bool _hasRefOnly;
        public bool _noRefFilesOnly;
        public bool _hasNonECPFileOnly;

        /// <summary>
        /// Documents of the selected case in the current display order. Numbering, moving and the
        /// move checks all work on this list, not on the filtered DocList.
        /// </summary>
        private List<DocRcModel> _docList { get; set; } = new List<DocRcModel>();

        /// <summary>
        /// The print, prepare and delete commands are enabled by CheckNomenklSelect. Numbering is
        /// enabled only by CanAssignSerialNumbers.
        /// </summary>
        public Tab020_PreparationOfCasesUC_ViewModel() : base(nameof(Tab020_PreparationOfCasesUC_ViewModel))
        {
            MoveCurrentDocUp = new RelayCommand(() => MoveCurrentDocUpRC());
            MoveCurrentDocDown = new RelayCommand(() => MoveCurrentDocDownRC());
            AssignSerialNumbers = new RelayCommand(() => AssignSerialNumbersRC(), (x) => CanAssignSerialNumbers());
            RefreshNomencl = new RelayCommand(() => RefreshNomenclRC());
            RefreshDocList = new RelayCommand(() => RefreshDocListRC());
            PrintDocList = new RelayCommand(() => PrintDocs(), (x) => CheckNomenklSelect());
            CreateInnerInventory = new RelayCommand(() => CreateNewInventory());
            PrepareCasesCommand = new RelayCommand(() => PreparingCases(), (x) => CheckNomenklSelect());
            DeleteFilesFromRcCommand = new RelayCommand(() => DeleteFilesFromRc(), (x) => CheckNomenklSelect());
        }

        /// <summary>
        /// Nothing loads until this runs. After that, every department change triggers a full
        /// reload of the case list.
        /// </summary>
        public void InitVM()
        {
            departmentUpdated += ()=> RefreshNomenclRC();
            RefreshNomenclRC();
        }

        public event EventHandler OnItemMoved;

        public ICommand MoveCurrentDocUp { get; }
        public ICommand MoveCurrentDocDown { get; }
        public ICommand AssignSerialNumbers { get; }
        public ICommand RefreshNomencl { get; }
        public ICommand RefreshDocList { get; }
        public ICommand PrintDocList { get; }
        public ICommand CreateInnerInventory { get; }
        public ICommand PrepareCasesCommand { get; }
        public ICommand DeleteFilesFromRcCommand { get; }

        /// <summary>
        /// Raising NomenclList makes the view re-read the getter, which reapplies all filters from
        /// FullNomenclList.
        /// </summary>
        public bool ShowClosedOnly
        {
            get => _showClosedOnly;
            set
            {
                _showClosedOnly = value;
                OnPropertyChanged(nameof(ShowClosedOnly));
                OnPropertyChanged(nameof(NomenclList));
                RepeatSort?.Invoke();
            }
        }

        public bool ShowEDOnly
        {
            get => _showEDOnly;
            set
            {
                _showEDOnly = value;
                OnPropertyChanged(nameof(ShowEDOnly));
                OnPropertyChanged(nameof(NomenclList));
                RepeatSort?.Invoke();
            }
        }

        public bool ShowTransfered
        {
            get => _showTransfered;
            set
            {
                _showTransfered = value;
                OnPropertyChanged(nameof(ShowTransfered));
                OnPropertyChanged(nameof(NomenclList));
                RepeatSort?.Invoke();
            }
        }

        /// <summary>
        /// Each read reruns ApplyNomenclFilter, then keeps entries whose Index or CLASSIF_NAME
        /// contains NomenclFilter, ignoring case. An empty filter keeps everything, because every
        /// string contains "".
        /// </summary>
        public ICollectionView NomenclList
        {
            get
            {
                var baseData = ApplyNomenclFilter();
                var data = baseData.Where(x => x.Index.ToLower().Contains(NomenclFilter.ToLower()) || x.CLASSIF_NAME.ToLower().Contains(NomenclFilter.ToLower())).ToList();
                var view = CollectionViewSource.GetDefaultView(data);
                OnPropertyChanged(nameof(NomenclGroupTitle));
                return view;
            }
        }

        /// <summary>
        /// Counts the loaded cases, not the filtered ones shown in NomenclList.
        /// </summary>
        public string NomenclGroupTitle => $"ДЕЛА [{FullNomenclList.Count}]";

        /// <summary>
        /// The setter reloads the documents synchronously on the calling thread before notifying,
        /// so DocList and SortingMode already reflect the new case.
        /// </summary>
        public NomenclDeloModel SelectedNomencl
        {
            get => _selectedNomencl;
            set
            {
                _selectedNomencl = value;
                RefreshDocListRC();
                OnPropertyChanged(nameof(DocList));
                OnPropertyChanged(nameof(SelectedNomencl));
            }
        }

        public DocRcModel SelectedDoc
        {
            get => _selectedDoc;
            set
            {
                _selectedDoc = value;
                OnPropertyChanged(nameof(SelectedDoc));
                OnPropertyChanged(nameof(CanMoveDocUp));
                OnPropertyChanged(nameof(CanMoveDocDown));
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        /// <summary>
        /// Choosing a non-user mode re-sorts _docList at once. Choosing the user mode leaves the
        /// current order untouched, which is why the move methods can set it without undoing their
        /// swap.
        /// </summary>
        public int SortingMode
        {
            get => (int)_sortingMode;
            set
            {
                _sortingMode = (DocSortMode)value;
                OnPropertyChanged(nameof(SortingMode));

                if (_sortingMode != DocSortMode.Item0_Пользовательская)
                {
                    ApplySorting();
                    OnPropertyChanged(nameof(DocList));
                }

                OnPropertyChanged(nameof(CanMoveDocDown));
                OnPropertyChanged(nameof(CanMoveDocUp));
            }
        }

        /// <summary>
        /// This setter and the two after it only raise DocList, whose getter rebuilds the list
        /// through ApplyDocFilter.
        /// </summary>
        public bool HasRefOnly
        {
            get => _hasRefOnly;
            set
            {
                _hasRefOnly = value;
                OnPropertyChanged(nameof(HasRefOnly));
                OnPropertyChanged(nameof(DocList));
            }
        }

        public bool NoRefFilesOnly
        {
            get => _noRefFilesOnly;
            set
            {
                _noRefFilesOnly = value;
                OnPropertyChanged(nameof(NoRefFilesOnly));
                OnPropertyChanged(nameof(DocList));
            }
        }

        public bool HasNonECPFileOnly
        {
            get => _hasNonECPFileOnly;
            set
            {
                _hasNonECPFileOnly = value;
                OnPropertyChanged(nameof(HasNonECPFileOnly));
                OnPropertyChanged(nameof(DocList));
            }
        }

        public void OpenCurrentDoc()
        {
            if (SelectedDoc == null) return;

            EosLogic.ViewRc(SelectedDoc.Isn);
        }

        public string NomenclFilter
        {
            get => _nomenclFilter;
            set
            {
                SetPropertyCustom(ref _nomenclFilter, value);
                OnPropertyChanged(nameof(NomenclList));
                RepeatSort?.Invoke();
            }
        }

        public string DocumentsFilterValue
        {
            get => _documentsFilterValue;
            set
            {
                SetPropertyCustom(ref _documentsFilterValue, value);
                OnPropertyChanged(nameof(DocList));
            }
        }

        /// <summary>
        /// Visible only in dev mode, collapsed otherwise.
        /// </summary>
        public Visibility IsRepairButtonEnbled => AppVariables.IsDevMode ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Takes ApplyDocFilter's result and keeps documents whose FREE_NUM or ANNOTAT contains
        /// DocumentsFilterValue, ignoring case.
        /// </summary>
        public ICollectionView DocList
        {
            get
            {
                List<DocRcModel> baseData = ApplyDocFilter();
                var data = baseData.Where(x => x.FREE_NUM.ToLower().Contains(DocumentsFilterValue.ToLower()) || x.ANNOTAT.ToLower().Contains(DocumentsFilterValue.ToLower())).ToList();
                var view = CollectionViewSource.GetDefaultView(data);
                return view;
            }
        }

        /// <summary>
        /// Counts every loaded document. It is raised only from ReloadDocList, so filters do not
        /// change it.
        /// </summary>
        public string DocGroupTitle => $"ДОКУМЕНТЫ [{_docList.Count}]";

        /// <summary>
        /// Numbering is blocked for a case that has an inventory XML (HasXml from FillHasXmlIndex)
        /// and for an empty case.
        /// </summary>
        private bool CanAssignSerialNumbers()
        {
            return SelectedNomencl != null && !SelectedNomencl.HasXml && _docList.Count > 0;
        }

        /// <summary>
        /// Numbers the documents 1..n in their current _docList order, whether that order came from
        /// sorting or manual moves.
        /// </summary>
        private void AssignSerialNumbersRC()
        {
            if (SelectedNomencl == null) return;

            if (_docList.Count == 0)
            {
                DialogFactory.ShowInfo("Отсутствуют дела для перенумерации.", "Присвоение порядковых номеров");
                return;
            }

            using (IPOContext context = new IPOContext())
            {
                // A true result means no one else holds the case. A check-in is then created, so
                // other users are blocked until DeleteCheckIn runs below.
                if (CheckIn.CheckCheckIn(CheckInTargetType.ISNDelo, SelectedNomencl.ISN_LCLASSIF))
                {
                    CheckIn.CreateCheckIn(OperationType.Присвоение_порядковых_номеров, SelectedNomencl.ISN_LCLASSIF, CheckInTargetType.ISNDelo);

                    // The flag says whether the "NumInKeep" property exists, and it
                    // decides both whether EDIT_AR is called per document and which success
                    // message is shown.
                    var found = Task.Run(() => AddPropsUtils.IsDpExistsInDbAsync("NumInKeep")).GetAwaiter().GetResult();

                    // NumInKeep is set in memory for every row, even after a write to the database
                    // fails.
                    var num = 1;
                    foreach (DocRcModel row in _docList)
                    {
                        row.NumInKeep = num;
                        // After the first failed EDIT_AR, found becomes false. Later rows are no
                        // longer written, and only one warning is shown.
                        if (found && !EdDelo.StoredProcs.EDIT_AR(row.Isn, "NumInKeep", null, num.ToString())) { found = false; DialogFactory.ShowWarning($"Порядковый номер не записан в РК (isn {row.Isn}): {EdDelo.StoredProcs.GetLastError()}", "Присвоение порядковых номеров"); }
                        num++;
                    }

                    // Releases the lock before the dialogs, so the case is free while the user
                    // reads the result message.
                    CheckIn.DeleteCheckIn(SelectedNomencl.ISN_LCLASSIF, CheckInTargetType.ISNDelo);

                    // Records the order so ReloadDocList can restore these numbers when the case
                    // is selected again.
                    AddNumerationToDictionary(SelectedNomencl, _docList);

                    ApplyChangesToDocList();

                    if (found)
                        DialogFactory.ShowInfo("Присвоение порядковых номеров выполнено успешно.", "Присвоение порядковых номеров");
                    else
                        DialogFactory.ShowInfo("Присвоение порядковых номеров выполнено успешно.\r\nНеобходимо выполнить переформирование внутренней описи для текущего дела, иначе при выходе из режима порядковые номера документов в текущем деле будут утеряны.", "Присвоение порядковых номеров");
                }
                else
                {
                    // Looked up only to name the user who holds the case in the warning.
                    var test = CheckIn.GetCheckIn(SelectedNomencl.ISN_LCLASSIF, CheckInTargetType.ISNDelo);
                    if (test == null)
                    {
                        DialogFactory.ShowWarning($"Checkin для дела {SelectedNomencl.ISN_LCLASSIF} не найден.", "Предупреждение");
                        return;
                    }

                    // FirstOrDefault can return null if the user id from the check-in is not in
                    // IPO_USERS; the warning is then shown without a name.
                    var usr = context.IPO_USERS.FirstOrDefault(x => x.Id == test.UserId);

                    DialogFactory.ShowWarning($"Невозможно выполнить присвоение порядковых номеров, т.к. пользователь {usr?.FIO} уже работает с делом {SelectedNomencl.Index}. Повторите выполнение операции позже." , "Предупреждение");
                    return;
                }
            }
        }

        /// <summary>
        /// Stores the document Isn values in list order, replacing any earlier entry for the same
        /// case.
        /// </summary>
        private void AddNumerationToDictionary(NomenclDeloModel nomencl, List<DocRcModel> docs)
        {
            if (nomencl == null && docs == null && docs.Count < 1) return;

            List<int> nums = new List<int>();

            foreach (DocRcModel doc in docs)
            {
                nums.Add(doc.Isn);
            }

            if (docNumeration.ContainsKey(nomencl.ISN_LCLASSIF))
                docNumeration.Remove(nomencl.ISN_LCLASSIF);

            docNumeration.Add(nomencl.ISN_LCLASSIF, nums);
        }

        /// <summary>
        /// Swaps the selected document with the one before it. CanMoveDocUp guarantees it is not
        /// already first.
        /// </summary>
        private void MoveCurrentDocUpRC()
        {
            if (!CanMoveDocUp) return;

            var index = _docList.IndexOf(SelectedDoc);
            if (index != -1)
            {
                var oldDoc = _docList[index];
                _docList[index] = _docList[index - 1];
                _docList[index - 1] = oldDoc;
            }

            // Switches to user order so the new position is kept. The setter skips ApplySorting
            // for this mode.
            SortingMode = (int)DocSortMode.Item0_Пользовательская;

            // Publishes the new order. The numbers only change on the next AssignSerialNumbers.
            ApplyChangesToDocList();

            OnPropertyChanged(nameof(CanMoveDocUp));
            OnPropertyChanged(nameof(CanMoveDocDown));
            // Raised with null sender and args; listeners only learn that a move happened.
            OnItemMoved?.Invoke(null, null);
        }

        /// <summary>
        /// Mirror of the move-up method: swaps the selected document with the next one, guarded by
        /// CanMoveDocDown.
        /// </summary>
        private void MoveCurrentDocDownRC()
        {
            if (!CanMoveDocDown) return;

            var index = _docList.IndexOf(SelectedDoc);
            if (index != -1)
            {
                var oldDoc = _docList[index];
                _docList[index] = _docList[index + 1];
                _docList[index + 1] = oldDoc;
            }

            SortingMode = (int)DocSortMode.Item0_Пользовательская;

            ApplyChangesToDocList();

            OnPropertyChanged(nameof(CanMoveDocUp));
            OnPropertyChanged(nameof(CanMoveDocDown));
            OnItemMoved?.Invoke(null, null);
        }

        /// <summary>
        /// IndexOf returns -1 when the selection is not in _docList, which makes both checks false
        /// for Up and leaves Down possibly true.
        /// </summary>
        public bool CanMoveDocUp => SelectedDoc != null && _docList.Count > 1 && _docList.IndexOf(SelectedDoc) > 0;

        public bool CanMoveDocDown => SelectedDoc != null && _docList.Count > 1 && _docList.IndexOf(SelectedDoc) < _docList.Count - 1;
        


        /// <summary>
        /// Replaces _docList with a shallow copy in the same order, then raises DocList so the view
        /// rebuilds.
        /// </summary>
        private void ApplyChangesToDocList()
        {
            _docList = _docList?.Where(x => true).ToList();
            OnPropertyChanged(nameof(DocList));
        }

        /// <summary>
        /// Starts a fresh thread on each call, so the blocking queries in UpdateNomenklList stay
        /// off the UI thread.
        /// </summary>
        public void RefreshNomenclRC()
        {
            Thread thread = new Thread(UpdateNomenklList);
            thread.Start();
        }

        /// <summary>
        /// UI changes go through the dispatcher because this runs on the worker thread. The main
        /// menu and the tab stay disabled from the clear until the last item is added.
        /// </summary>
        private void UpdateNomenklList()
        {
            Application.Current.Dispatcher.Invoke(() => {
                AppMainWindow.Instance.menuListView.IsEnabled = false;
                IsEnabled = false;
                FullNomenclList.Clear();
                OnPropertyChanged(nameof(NomenclList));
            });

            // With no department selected, the cases of all departments returned by
            // GetDepartmentsByDepositRightAsync are loaded instead.
            if (Department == null)
                UpdateNomenklList_ByNullDepartment();
            else
                UpdateNomenklList_ByFullDepartment();


            // Runs even if loading stopped early on inWork, so the UI is re-enabled either way.
            Application.Current.Dispatcher.Invoke(() =>
            {
                IsEnabled = true;
                ListUpdated?.Invoke();
                RepeatSort?.Invoke();
                AppMainWindow.Instance.menuListView.IsEnabled = true;
            });
        }

        /// <summary>
        /// Each department gets its own list, stamped with its Index and HasXml flags before items
        /// are added.
        /// </summary>
        private void UpdateNomenklList_ByNullDepartment()
        {
            var deps = Task.Run(() => ApiQueriesCustom.GetDepartmentsByDepositRightAsync()).GetAwaiter().GetResult();

            foreach (var dep in deps)
            {
                dep.NomenclList = Task.Run(() => SqlQueriesCustom.GetNomenclListForDepartmentAsync(dep.DUE)).GetAwaiter().GetResult();
                FillDepIndex(dep.NomenclList, dep.Index);
                FillHasXmlIndex(dep.NomenclList);
                foreach (var item in dep.NomenclList)
                {
                    if (!inWork)
                        return;
                    // Keeps open cases started in or before the selected year Y, plus cases that
                    // end exactly in Y. With Y as 2020, an open case from 2018 stays and a case
                    // ending 2021 is dropped.
                    if ((item.END_YEAR == null && item.YEAR_NUMBER <= SelectedDepYear) || item.END_YEAR == SelectedDepYear)
                    {
                        // Items are added one at a time on the UI thread, so the list and its
                        // count grow visibly while loading.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            FullNomenclList.Add(item);
                            OnPropertyChanged(nameof(NomenclGroupTitle));
                            OnPropertyChanged(nameof(NomenclList));
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Same flow as the all-departments loader, for the single selected Department.
        /// </summary>
        private void UpdateNomenklList_ByFullDepartment()
        {
            Department.NomenclList = Task.Run(() => SqlQueriesCustom.GetNomenclListForDepartmentAsync(Department.DUE)).GetAwaiter().GetResult();
            FillDepIndex(Department.NomenclList, Department.Index);
            FillHasXmlIndex(Department.NomenclList);
            foreach (var item in Department.NomenclList)
            {
                if (!inWork)
                    return;
                if ((item.END_YEAR == null && item.YEAR_NUMBER <= SelectedDepYear) || item.END_YEAR == SelectedDepYear)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        FullNomenclList.Add(item);
                        OnPropertyChanged(nameof(NomenclGroupTitle));
                        OnPropertyChanged(nameof(NomenclList));
                    });
                }
            }
        }

        /// <summary>
        /// DepIndex is set to the owning department's Index on every entry.
        /// </summary>
        private void FillDepIndex(List<NomenclDeloModel> nomenclList, string index)
        {
            foreach (var cl in nomenclList)
            {
                cl.DepIndex = index;
            }
        }

        /// <summary>
        /// HasXml is true when a DELO_LIST_ITEMS row with the case's ISN has a non-null IDXmlInInv.
        /// This is one query for the whole list.
        /// </summary>
        private void FillHasXmlIndex(List<NomenclDeloModel> nomenclList)
        {
            using (IPOContext context = new IPOContext())
            {
                var isns = nomenclList.Select(x => x.ISN_LCLASSIF).ToArray();

                var xmls = context.DELO_LIST_ITEMS.Where(x => isns.Contains(x.ISN) && x.IDXmlInInv != null).Select(x => x.ISN).ToArray();

                foreach (var item in nomenclList)
                    item.HasXml = xmls.Contains(item.ISN_LCLASSIF);
            }
        }

        /// <summary>
        /// Returns an empty list when nothing is loaded. Otherwise it applies the year mode, the
        /// closed and ED flags, and fills DepName.
        /// </summary>
        public List<NomenclDeloModel> ApplyNomenclFilter()
        {
            var data = new List<NomenclDeloModel>();

            if (FullNomenclList == null || FullNomenclList.Count == 0) return data;

            // With ShowTransfered on, open cases and cases ending in or after Y are shown. With it
            // off, only cases ending exactly in Y remain, so open cases disappear.
            if (ShowTransfered)
                data = FullNomenclList.Where(x => x.YEAR_NUMBER <= SelectedDepYear && (x.END_YEAR >= SelectedDepYear || !x.END_YEAR.HasValue)).ToList();
            else
                data = FullNomenclList.Where(x => x.YEAR_NUMBER <= SelectedDepYear && x.END_YEAR.HasValue && x.END_YEAR == SelectedDepYear).ToList();

            if (ShowClosedOnly)
                data = data?.Where(x => x.CLOSED == 1).ToList();

            if (ShowEDOnly)
                data = data?.Where(x => x.E_DOCUMENT == 1).ToList();

            // Departments are fetched on every call. DepName stays null when no department has a
            // matching DUE.
            var deps = Task.Run(() => SqlQueriesCustom.GetDepartments(false)).GetAwaiter().GetResult();

            foreach (var res in data)
            {
                res.DepName = deps.FirstOrDefault(x => x.DUE == res.DUE)?.CLASSIF_NAME;
            }

            return data;
        }

        /// <summary>
        /// With no case selected, -1 is passed, so the query gets an ISN no case should have.
        /// </summary>
        private void RefreshDocListRC()
        {
            var nomenclISN = -1;

            if (SelectedNomencl != null) nomenclISN = SelectedNomencl.ISN_LCLASSIF;

            ReloadDocList(nomenclISN);

            // If any document still has NumInKeep 0, the list is sorted by number. Otherwise it
            // keeps user order.
            if (_docList.Any(x => x.NumInKeep == 0)) _sortingMode = DocSortMode.Item1_ПорядковыйНомер;
            else _sortingMode = DocSortMode.Item0_Пользовательская;

            ApplySorting();
            OnPropertyChanged(nameof(DocList));
            OnPropertyChanged(nameof(SortingMode));
        }

        /// <summary>
        /// Any exception, including file errors, is caught and shown with its full text instead of
        /// propagating.
        /// </summary>
        private void PrintDocs()
        {
            try
            {
                // Prints the filtered DocList, so the rows match what is on screen. An empty
                // result writes no file.
                var printableList = DocList.Cast<DocRcModel>().ToList();
                if (printableList.Count < 1) return;

                // The file name carries the case Index, its start and end years (the end is blank
                // for an open case) and a timestamp, so repeated prints do not overwrite each
                // other.
                string fileName = $"Дело_[{SelectedNomencl.Index}]_за_[{SelectedNomencl.YEAR_NUMBER}-{SelectedNomencl.END_YEAR}]_{DateTime.Now:dd/MM/yyyy_HH.mm.ss}.xlsx";
                string path = Path.Combine(AppFolders.Folder_PrintDocuments, fileName);

                ExcelReport _state = new ExcelReport(path, "Documents");

                _state.AddHeaderForRc();

                foreach (var item in printableList)
                {
                    _state.AddRowRC(item.DocKind.ToString(),
                                    item.NumInKeep,
                                    item.FREE_NUM,
                                    item.DOC_DATE.ToShortDateString(),
                                    item.ANNOTAT,
                                    item.Correspondent,
                                    item.GRIF_NAME,
                                    item.E_Symbol,
                                    item.RefDocNum_Symbol,
                                    item.RefFileNum,
                                    item.HasNonECPFileStr,
                                    item.InInvAnnotation);
                }

                var result = _state.Close(false);
                DialogFactory.ShowInfo($"Файл сохранен: {path}", "Информация");
            }
            catch (Exception e)
            {
                DialogFactory.ShowError($"Возникла ошибка при формировании файла: {e}", "Ошибка");
            }
        }

        /// <summary>
        /// Replaces _docList from the database, discarding any manual order, and then reapplies
        /// remembered numbers for the selected case.
        /// </summary>
        public void ReloadDocList(int isn)
        {
            _docList = Task.Run(() => SqlQueriesCustom.GetDocRCsByNomenclIsnAsync(isn)).GetAwaiter().GetResult();
            if (SelectedNomencl != null)
            {
                // Documents that are no longer in the case are skipped. New documents keep
                // whatever NumInKeep the query returned.
                if (docNumeration.ContainsKey(SelectedNomencl.ISN_LCLASSIF))
                {
                    foreach (var item in docNumeration[SelectedNomencl.ISN_LCLASSIF])
                    {
                        var doc = _docList.Where(x => x.Isn == item).FirstOrDefault();
                        if (doc != null)
                            doc.NumInKeep = docNumeration[SelectedNomencl.ISN_LCLASSIF].IndexOf(item) + 1;
                    }
                }
            }

            OnPropertyChanged(nameof(DocGroupTitle));
        }        
    }
}
