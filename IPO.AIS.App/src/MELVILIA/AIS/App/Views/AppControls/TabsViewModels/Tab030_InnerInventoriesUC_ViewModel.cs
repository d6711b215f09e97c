/*
 * Shows the cases of the current department and selected year that have an inner inventory XML,
 * along with the XML documents linked to the chosen case, and runs batch operations on the cases
 * the user has checked. Loading goes from LoadDelos to UpdateDelos on a worker task, which hands
 * the clearing and refilling of _delos to the UI dispatcher. departmentUpdated and Update both
 * start a load, while StopOperations clears inWork so later loads leave the list empty. The bound
 * Delos and DocXmls views are rebuilt on every read, filtered by two text filters, and changing
 * SelectedDelo reloads the documents. Most commands open their own database context, log to
 * InnInvLogger and, after touching a case, call UpdateDelo, which swaps that case's row for a
 * freshly loaded view model and moves the selection to it.
 */
using MELVILIA.AIS.App.ViewModels;
using SolteTia.Constants;
using MELVILIA.AIS.App.Views.AppWindows;
using MELVILIA.AIS.App.Views.AppWindows.OperationResultWindow;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.Loggers;
using SolteTia.CommonUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using SolteTia.Reports;
using System.Data.Entity;
using EdCryptoW.CryptAPI.Avest;
using EdExtensions;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    /// <summary>
    /// VM для работы с внутрениими инвентарями в пределах текущего структурного подразделения
    /// </summary>
    public sealed partial class Tab030_InnerInventoriesUC_ViewModel : DepartmentContainerVM, IUpdate, IStopTabOperations
    {
        /// <summary>
        /// Коллекция дел внутренних инвентарей
        /// </summary>
        private ObservableCollection<InnerInventoryDeloVM> _delos { get; set; } = new ObservableCollection<InnerInventoryDeloVM>();

        /// <summary>
        /// Коллекция документов XML внутренних инвентарей
        /// </summary>
        private ObservableCollection<DocXmlVM> _docXmls { get; set; } = new ObservableCollection<DocXmlVM>();

        /// <summary>
        /// Raised from EndDelosLoading on the UI thread after every reload, including a reload that
        /// produced an empty list; null-checked before the call.
        /// </summary>
        public Action ListUpdated;

        /// <summary>
        /// Raised only at the end of the inner inventory deletion command, and only when the user
        /// confirmed the deletion, after the database context of that command has been disposed.
        /// </summary>
        public Action RepeatSort;

        /// <summary>
        /// Действие, которое выполняется после загрузки выборки дел ВО
        /// </summary>
        public event EventHandler OnDelosLoaded;

        /// <summary>
        /// Gate read at the start of UpdateDelos: when false, the collection is still cleared and
        /// the controls are re-enabled, but no query runs. Set to true by the constructor and
        /// Update, and set to false by StopOperations.
        /// </summary>
        private bool inWork;

        #region Конструктор

        /// <summary>
        /// Конструктор. Подписка на событие загрузки коллекции дел в основном классе
        /// </summary>
        public Tab030_InnerInventoriesUC_ViewModel() : base("Tab030_InnerInventoriesUC_ViewModel")
        {
            // Starts true so the first department change after construction actually loads cases.
            inWork = true;
            // Each time the base class raises departmentUpdated, the case list is reloaded for the
            // new department.
            departmentUpdated += delegate ()
            {
                // LoadDelos is async void, so this handler returns before loading ends; completion
                // is signalled through OnDelosLoaded.
                LoadDelos();
            };
        }
        #endregion Конструктор

        #region Свойства привязки

        // Коллекция дел внутренних инвентарей
        public ICollectionView Delos
        {
            get
            {
                // A new List is built on every read, so GetDefaultView returns a view over a fresh
                // snapshot rather than over _delos itself. The match is case-insensitive and
                // checks both index and title. An empty filter matches every row because Contains
                // of an empty string is true. For example, the filter "AB" matches a case indexed
                // "01-ab" and also one whose title contains "Ab".
                ICollectionView docs = CollectionViewSource.GetDefaultView(_delos.Where(x => x.DeloIndex.ToLower().Contains(InnInvFilterValue.ToLower()) || x.DeloTitle.ToLower().Contains(InnInvFilterValue.ToLower())).ToList());
                // Announces the group header each time the binding re-reads the list, so the
                // displayed count follows the current contents of _delos.
                OnPropertyChanged("DelosGroupTitle");
                return docs;
            }
        }

        /// <summary>
        /// Document list for the selected case, rebuilt and filtered on each read in the same way
        /// as Delos, but matching registration number or document title against
        /// DocumentsFilterValue.
        /// </summary>
        public ICollectionView DocXmls
        {
            get
            {
                ICollectionView docs = CollectionViewSource.GetDefaultView(_docXmls.Where(x => x.RegistrationNumber.ToLower().Contains(DocumentsFilterValue.ToLower()) || x.DocumentTitle.ToLower().Contains(DocumentsFilterValue.ToLower())).ToList());
                // Keeps the documents header in step with every re-read of the document view.
                OnPropertyChanged("DocsGroupTitle");
                return docs;
            }
        }

        private InnerInventoryDeloVM _selectedDelo;
        /// <summary>
        /// Selected case row; it drives which XML documents are shown.
        /// </summary>
        public InnerInventoryDeloVM SelectedDelo
        {
            get
            {
                return _selectedDelo;
            }
            set
            {
                // No change notification is raised here; the callers that need the binding
                // refreshed raise "SelectedDelo" themselves right after the assignment.
                _selectedDelo = value;
                // Documents are loaded synchronously on the calling thread from a new database
                // context, before the filter is reset. A null selection just empties the document
                // list.
                LoadDocuments();
                // Resetting the filter after the load means the DocXmls notification raised by the
                // filter setter already sees the new document set.
                DocumentsFilterValue = string.Empty;
            }
        }

        private InnerInventoryDeloVM _selectedDocument;
        public InnerInventoryDeloVM SelectedDocument
        {
            get
            {
                return _selectedDocument;
            }
            set
            {
                _selectedDocument = value;
            }
        }

        /// <summary>
        /// Starts empty rather than null so ToLower in the Delos getter works before the user types
        /// anything, and the first view shows every case.
        /// </summary>
        private string _innInvFilterValue = string.Empty;
        public string InnInvFilterValue
        {
            get => _innInvFilterValue;
            set
            {
                this.SetPropertyCustom(ref _innInvFilterValue, value);
                // After storing the new text, Delos is announced as changed so the binding reads
                // the getter again and gets a newly filtered view.
                OnPropertyChanged("Delos");
            }
        }
        
        /// <summary>
        /// Initialised to an empty string for the same reason as the case filter: the DocXmls
        /// getter calls ToLower on it and shows every document while it is empty.
        /// </summary>
        private string _documentsFilterValue = string.Empty;
        public string DocumentsFilterValue
        {
            get => _documentsFilterValue;
            set
            {
                this.SetPropertyCustom(ref _documentsFilterValue, value);
                // Makes the binding re-run the DocXmls getter with the new filter text.
                OnPropertyChanged("DocXmls");
            }
        }

        /// <summary>
        /// Counts every loaded case, not the filtered ones: with 15 cases loaded and a filter that
        /// shows 3, the header still reads "ДЕЛА [15]".
        /// </summary>
        public string DelosGroupTitle => $"ДЕЛА [{_delos.Count}]";

        /// <summary>
        /// Counts every document of the selected case regardless of the document filter.
        /// </summary>
        public string DocsGroupTitle => $"ДОКУМЕНТЫ [{_docXmls.Count}]";

        private bool _isEnabled = true;
        /// <summary>
        /// Set to false by BeginDelosLoading and back to true by EndDelosLoading, so bound controls
        /// are disabled for the duration of a reload.
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                _isEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }

        #endregion Свойства привязки

        #region Обновление данных в окне

        /// <summary>
        /// Загружает дела внутренних инвентарей, подлежащих отображению для текущего структурного подразделения
        /// </summary>
        public async void LoadDelos()
        {
            // UpdateDelos runs on the thread pool and posts its UI work through the dispatcher
            // itself. When LoadDelos is called from the UI thread, the code after await resumes
            // there.
            await Task.Run(() => UpdateDelos());
            // Raised with null sender and arguments after the whole reload, including the
            // dispatcher work, has finished. Because LoadDelos is async void, callers cannot await
            // it and have only this event to learn that loading ended.
            OnDelosLoaded?.Invoke(null, null);
        }

        /// <summary>
        /// Заново заполняет коллекцию делами текущего подразделения и года, для которых сформирована внутренняя опись
        /// </summary>
        private void UpdateDelos()
        {
            // Dispatcher.Invoke blocks until the UI thread has run BeginDelosLoading, so the
            // controls are disabled and the old rows cleared before the query starts.
            Application.Current.Dispatcher.Invoke(BeginDelosLoading);
            List<DELO_LIST_ITEM> items = new List<DELO_LIST_ITEM>();
            // If the tab is stopped or no department is set, items stays empty. The list is then
            // left cleared while the controls are still re-enabled below.
            if (inWork && Department != null)
            {
                // The department code and year are read once into locals before the query, so the
                // filter uses fixed values even if the selection changes while the query runs.
                string depDue = Department.DUE;
                int year = SelectedDepYear;
                using (IPOContext context = new IPOContext(DepartmentTypeKind.ВНУТРЕННИЙ_ИНВЕНТАРЬ))
                {
                    // Selects cases that are not deleted, have an inner inventory XML, belong to
                    // the department and were closed in the selected year, ordered by NumberIndex.
                    // ActualInnInv and its DocxReport are loaded eagerly because the view models
                    // are built after this context has been disposed.
                    items = context.DELO_LIST_ITEMS.Include("ActualInnInv.DocxReport")
                        .Where(x => !x.IsDeleted && x.IDXmlInInv != null && x.DUE == depDue && x.ClosedTs.Year == year)
                        .OrderBy(x => x.NumberIndex).ToList();
                }
            }
            // Rows are added on the UI thread because _delos is an ObservableCollection that the
            // bound views read.
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (DELO_LIST_ITEM item in items)
                    _delos.Add(new InnerInventoryDeloVM(item));
                // Called inside the same dispatcher call, so the UI is re-enabled only after every
                // row has been added.
                EndDelosLoading();
            });
        }

        /// <summary>
        /// Блокирует окно и очищает коллекцию дел перед загрузкой
        /// </summary>
        private void BeginDelosLoading()
        {
            // The main window's menu list is disabled while the list is rebuilt; EndDelosLoading
            // turns it back on.
            AppMainWindow.Instance.menuListView.IsEnabled = false;
            IsEnabled = false;
            // The old rows are cleared here, before the query, so an empty result or a stopped tab
            // leaves an empty list rather than stale cases.
            _delos.Clear();
        }

        /// <summary>
        /// Разблокирует окно после загрузки дел
        /// </summary>
        private void EndDelosLoading()
        {
            IsEnabled = true;
            // An empty property name tells WPF bindings that all properties changed, so Delos, the
            // group titles and every other bound member are read again.
            OnPropertyChanged(string.Empty);
            // External listeners are notified after the bindings have been refreshed.
            ListUpdated?.Invoke();
            AppMainWindow.Instance.menuListView.IsEnabled = true;
        }

        /// <summary>
        /// Загружает документы внутренних инвентарей
        /// </summary>
        private void LoadDocuments()
        {
            // Cleared first, so a missing selection or a case without an inventory XML shows no
            // documents.
            _docXmls.Clear();
            if (SelectedDelo != null && SelectedDelo.IdXmlInnInv != null)
            {
                using (IPOContext context = new IPOContext(DepartmentTypeKind.ВНУТРЕННИЙ_ИНВЕНТАРЬ))
                {
                    // Only XML documents whose linked inner inventory XML has the selected case's
                    // IdXmlInnInv are loaded.
                    List<DOC_XML_ITEM> itemsForView = context.DOC_XML_ITEMS.Where(x => x.LinkedInnInvXml.Id == SelectedDelo.IdXmlInnInv).ToList();
                    foreach (DOC_XML_ITEM item in itemsForView)
                    {
                        DocXmlVM vm = new DocXmlVM(item);
                        _docXmls.Add(vm);
                    }
                }
            }
            // Both notifications are raised even when the list was only cleared, so the view and
            // its count update in every case.
            OnPropertyChanged("DocXmls");
            OnPropertyChanged("DocsGroupTitle");
        }

        /// <summary>
        /// Обновить в коллекции данные по внутренней описи дела для объекта визуализации
        /// </summary>
        private void UpdateDelo(int deloId, IPOContext context)
        {
            // Reloads a single case through the caller's context, with the linked inventory XML's
            // generated file and DOCX report loaded eagerly, so its row view model can be rebuilt
            // from current data.
            DELO_LIST_ITEM delo =  context.DELO_LIST_ITEMS.Include("LinkedInnInvXml.GeneratedIpoFile").Include("LinkedInnInvXml.DocxReport").FirstOrDefault(x => x.Id == deloId);
            // When the case no longer exists, the row removed is the current SelectedDelo, not the
            // one matched by deloId.
            if (delo == null)
            {
                _delos.RemoveAt(_delos.IndexOf(SelectedDelo));
                // Setting SelectedDelo to null also clears the document list through
                // LoadDocuments.
                SelectedDelo = null;
                OnPropertyChanged("SelectedDelo");
                OnPropertyChanged("Delos");
            }
            else
            {
                // The fresh view model replaces the old one at the same index, so the row keeps
                // its place in the list. If no row with this Id is loaded, nothing is changed.
                InnerInventoryDeloVM deloVM = new InnerInventoryDeloVM(delo);

                InnerInventoryDeloVM old = _delos.FirstOrDefault(x => x.Id == deloId);
                if (old != null)
                {
                    _delos[_delos.IndexOf(old)] = deloVM;
                    OnPropertyChanged("Delos");
                    // The selection moves to the reloaded case even if another case was selected.
                    // In batch commands this means the last processed case ends up selected, and
                    // its documents are reloaded.
                    SelectedDelo = deloVM;
                    OnPropertyChanged("SelectedDelo");
                }
            }
        }

        /// <summary>
        /// Обновить в коллекции данные по внутренней описи дела для объекта визуализации
        /// </summary>
        private void UpdateDelo(int deloId)
        {
            // Same logic as the overload above, but with its own context. A fresh context reads
            // the row from the database instead of returning an entity that the command's context
            // is already tracking with older values.
            using (IPOContext context = new IPOContext(DepartmentTypeKind.ВНУТРЕННИЙ_ИНВЕНТАРЬ))
            {                
                DELO_LIST_ITEM delo = context.DELO_LIST_ITEMS.Include("LinkedInnInvXml.GeneratedIpoFile").Include("LinkedInnInvXml.DocxReport").FirstOrDefault(x => x.Id == deloId);
                if (delo == null)
                {
                    // When the case is missing, the row removed is the current selection, as in
                    // the other overload.
                    _delos.RemoveAt(_delos.IndexOf(SelectedDelo));
                    SelectedDelo = null;
                    OnPropertyChanged("SelectedDelo");
                    OnPropertyChanged("Delos");
                }
                else
                {
                    // The row is rebuilt and the selection moved to it, exactly as in the
                    // context-taking overload.
                    InnerInventoryDeloVM deloVM = new InnerInventoryDeloVM(delo);
                    InnerInventoryDeloVM old = _delos.FirstOrDefault(x => x.Id == deloId);
                    if (old != null)
                    {
                        _delos[_delos.IndexOf(old)] = deloVM;
                        OnPropertyChanged("Delos");
                        SelectedDelo = deloVM;
                        OnPropertyChanged("SelectedDelo");
                    }
                }
            }
        }
        #endregion Обновление данных в окне

        #region Команды

        /// <summary>
        /// Created on first access and cached, so the binding always gets the same command
        /// instance; the same pattern is used for every command below.
        /// </summary>
        private RelayCommand _viewDetailsOfTheInternalinventory;
        public RelayCommand ViewDetailsOfTheInternalinventory
        {
            get
            {
                return _viewDetailsOfTheInternalinventory ??
                  (_viewDetailsOfTheInternalinventory = new RelayCommand(() =>
                  {
                      #region Открывает окно для просмотра или редактирования внутренней описи
                      // Acts on the highlighted row (SelectedDelo), not on the checked rows;
                      // without a selection nothing happens.
                      if (SelectedDelo != null)
                      {
                          try
                          {
                              // The inventory window receives the case Id, and its title is built
                              // from the case index and title.
                              InnerInventoryWindow iiw = new InnerInventoryWindow(AppMainWindow.Instance, SelectedDelo.Id) { Title = "Внутренняя опись дела: " + SelectedDelo.DeloIndex + " " + SelectedDelo.DeloTitle };
                              iiw.ShowDialog();
                              // After the modal window closes, the case is reloaded so edits made
                              // in the window appear in its row.
                              using (IPOContext context = new IPOContext(DepartmentTypeKind.ВНУТРЕННИЙ_ИНВЕНТАРЬ))
                              {
                                  UpdateDelo(SelectedDelo.Id, context);
                              }
                          }
                          catch (NotFoundInDBException niex)
                          {
                              // When the window or the reload raises NotFoundInDBException, its
                              // text is shown as an error and the command ends.
                              DialogFactory.ShowError(niex.ErrorText);
                              return;
                          }
                      }
                      #endregion Открывает окно для просмотра или редактирования внутренней описи
                  }));
            }
        }

        private RelayCommand _deleteInnerInventory;
        public RelayCommand DeleteInnerInventory
        {
            get
            {
                return _deleteInnerInventory ??
                  (_deleteInnerInventory = new RelayCommand(() =>
                  {
                      #region Удаление внутренних описей
                      // Batch commands act on the rows whose IsSelected flag is set (the checked
                      // cases), not on SelectedDelo.
                      List<InnerInventoryDeloVM> deloVMs = _delos.Where(x => x.IsSelected).ToList();
                      // With nothing checked the command returns silently, before the confirmation
                      // dialog and before any log entry.
                      if (deloVMs.Count == 0) return;
                      if (DialogFactory.AskYesNo("Для удаления внутренних описей выбрано дел: " + deloVMs.Count + ".\r\nВы действительно хотите удалить внутренние описи?", "Удаление описи"))
                      {
                          #region Записи в лог-файл
                          // With exactly one case, each per-case result is shown as a dialog; with
                          // several cases, only the final summary is shown. For example, with 3
                          // cases checked, one locked and two deleted, the summary reports 3
                          // selected, 2 deleted and 1 not deleted.
                          bool showInfo = (deloVMs.Count == 1);
                          InnInvLogger.Instance.Write("\r\n");
                          InnInvLogger.Instance.Write("----------------------------------------------------------------------------------------------------");
                          InnInvLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);
                          InnInvLogger.Instance.Write(string.Format("Удаление вн. описи: выделено дел {0}", deloVMs.Count));
                          #endregion Записи в лог-файл

                          // Each case that finishes without an exception increments exactly one of
                          // these two counters; an exception leaves the loop and ends the command
                          // without the summary.
                          int delCount = 0;
                          int notDelCount = 0;

                          using (IPOContext context = new IPOContext(DepartmentTypeKind.ВНУТРЕННИЙ_ИНВЕНТАРЬ))
                          {
                              foreach (InnerInventoryDeloVM delo in deloVMs)
                              {
                                  #region Записи в лог-файл
                                  InnInvLogger.Instance.Write("Попытка удалить опись дела " + delo.DeloIndex + "  " + delo.DeloTitle);
                                  #endregion Записи в лог-файл

                                  // Проверка на занятость дела
                                  if (!CheckIn.CheckCheckIn(CheckInTargetType.ISNDelo, delo.ISN, context))
                                  {
                                      string errStr = CheckIn.GetError(CheckInTargetType.ISNDelo, delo.ISN, context);
                                      InnInvLogger.Instance.Write(errStr);
                                      notDelCount++;
                                      if (showInfo)
                                          DialogFactory.ShowWarning(errStr);
                                      continue;
                                  }
                                  try
                                  {
                                      // The check-in is taken inside the try so the finally block
                                      // releases it and reloads the row on every path, including
                                      // the continue statements below.
                                      CheckIn.CreateCheckIn(OperationType.Удаление_внутренней_описи, delo.ISN, CheckInTargetType.ISNDelo);
                                      // ActualInnInv is included because the deletion kind below
                                      // reads its Id and IdXmlDelo.
                                      DELO_LIST_ITEM deloItem = context.DELO_LIST_ITEMS.Include("ActualInnInv").FirstOrDefault(x => x.Id == delo.Id);
                                      // The case may have lost its inventory since the list was
                                      // loaded; this is reported and counted as not deleted.
                                      if (deloItem.IDXmlInInv == null)
                                      {
                                          string infoString = "В деле № " + deloItem.NumberIndex + " «" + deloItem.Title + "» отсутствует актуальная внутренняя опись.";
                                          InnInvLogger.Instance.Write(infoString);
                                          notDelCount++;
                                          if (showInfo)
                                              DialogFactory.ShowWarning(infoString);
                                          continue;
                                      }

                                      // True when any DELO_XML_ITEM refers to this inventory's XML
                                      // through XmlInInv.
                                      bool isDeletedFromDelo = context.DELO_XML_ITEMS.Any(x => x.XmlInInv != null && x.XmlInInv.Id == deloItem.ActualInnInv.Id);
                                      // Physical deletion is chosen only when the actual
                                      // inventory's IdXmlDelo is zero or negative and no
                                      // DELO_XML_ITEM refers to it. For example, IdXmlDelo 0 with
                                      // no references gives Физически, while IdXmlDelo 7, or any
                                      // reference, gives Логически.
                                      DeletionKind kind = (deloItem.ActualInnInv.IdXmlDelo <= 0 && !isDeletedFromDelo ? DeletionKind.Физически : DeletionKind.Логически);
                                      string error;
                                      // InnInvHelper.DeleteInventory reports success through its
                                      // return value and fills error when it fails.
                                      bool deleted = InnInvHelper.DeleteInventory(deloItem.IDXmlInInv.Value, kind, out error);
                                      if (deleted)
                                      {
                                          // The log and dialog text say which kind of deletion was
                                          // applied.
                                          string infoString = "Внутренняя опись дела № " + deloItem.NumberIndex + " «" + deloItem.Title + "» была удалена " + (kind == DeletionKind.Физически ? "физически" : "логически") + ".";
                                          InnInvLogger.Instance.Write(infoString);
                                          delCount++;
                                          if (showInfo)
                                              DialogFactory.ShowWarning(infoString);
                                          continue;                                          
                                      }
                                      else
                                      {
                                          // When the helper fails, its error text is logged,
                                          // followed by a line stating that the inventory was not
                                          // deleted.
                                          InnInvLogger.Instance.Write(error);
                                          InnInvLogger.Instance.Write("Опись не удалена");
                                          notDelCount++;
                                          if (showInfo)
                                              DialogFactory.ShowWarning(error);
                                      }
                                  }
                                  finally
                                  {
                                      // Runs for every case that passed the check-in test. It
                                      // releases the check-in, then reloads the row with a fresh
                                      // context; a case that no longer exists removes the selected
                                      // row instead.
                                      CheckIn.DeleteCheckIn(delo.ISN, CheckInTargetType.ISNDelo);
                                      UpdateDelo(delo.Id);
                                  }
                              }
                              // The summary is shown only in multi-case mode, because a single
                              // case has already had its own dialog.
                              if (!showInfo)
                              {
                                  DialogFactory.ShowInfo(string.Format("Удаление внутренних описей завершено:\r\n выделено дел для удаления: {0}\r\n удалено внутренних описей: {1} \r\n не удалено: {2}",
                                     deloVMs.Count, delCount, notDelCount));
                              }

                          }

                          // Called after the context is disposed and only when the deletion was
                          // confirmed, so the list can be sorted again after rows were replaced.
                          RepeatSort?.Invoke();
                      }
                      #endregion Удаление внутренних описей
                  }));
            }
        }

        private RelayCommand _unloadFiles;
        public RelayCommand UnloadFiles
        {
            get
            {
                return _unloadFiles ??
                  (_unloadFiles = new RelayCommand(() =>
                  {
                      #region Выгрузка на диск файлов внутренних описей
                      // Works on the checked cases; with none checked it returns before writing to
                      // the log.
                      List<InnerInventoryDeloVM> deloVMs = _delos.Where(x => x.IsSelected).ToList();
                      if (deloVMs.Count == 0) return;

                      InnInvLogger.Instance.Write("\r\n");
                      InnInvLogger.Instance.Write("");
                      InnInvLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);
                      InnInvLogger.Instance.Write(string.Format("Операция выгрузки файлов ВО. Выделено ВО: {0}", deloVMs.Count));

                      // The context stays open across the directory dialog and the whole unload
                      // loop.
                      using (IPOContext context = new IPOContext(DepartmentTypeKind.ВНУТРЕННИЙ_ИНВЕНТАРЬ))
                      {
                          // The dialog provides the target directory and three flags choosing
                          // whether XML, DOCX and signature files are written.
                          UnloadInnInvOnDiskWindow uiivow = new UnloadInnInvOnDiskWindow(Application.Current.MainWindow);
                          uiivow.ShowDialog();
                          // DialogResult is true only when the user confirms. Otherwise nothing is
                          // unloaded and no result window appears, although the header lines have
                          // already been logged.
                          if (uiivow.DialogResult == true)
                          {
                              string unloadDirectory = uiivow.FilePath;
                              bool isEds = uiivow.UnloadEds;
                              bool isXml = uiivow.UnloadXML;
                              bool isDocx = uiivow.UnloadDocx;
                              InnInvLogger.Instance.Write("Выбранные параметры: путь выгрузки - " + unloadDirectory + "; выгружать XML - " + (isXml ? "да" : "нет")
                                                                   + "; выгружать Docx - " + (isDocx ? "да" : "нет") + "; выгружать ЭЦП - " + (isEds ? "да" : "нет") + ".");
                              InnInvLogger.Instance.Write("=====================================================================================================================================");

                              int unloadCount = 0;
                              foreach (InnerInventoryDeloVM item in deloVMs)
                              {
                                  // The log line uses the tab's selected year, not the case's own
                                  // dates.
                                  InnInvLogger.Instance.Write(string.Format("Обработка дела {0} за {1}", item.DeloIndex, SelectedDepYear));
                                  // AsNoTracking is enough because the unload only reads data.
                                  DELO_LIST_ITEM delo = context.DELO_LIST_ITEMS.AsNoTracking().FirstOrDefault(x => x.Id == item.Id);
                                  if (delo != null && delo.IDXmlInInv != null)
                                  {
                                      // Loads the inventory XML with the generated file's content
                                      // and signatures and the DOCX report's content, so
                                      // FileUnloader has the bytes it needs.
                                      INNINV_XML_ITEM inv = context.INNINV_XML_ITEMS.AsNoTracking()
                                                                                    .Include("GeneratedIpoFile.FileContent")
                                                                                    .Include("GeneratedIpoFile.Edses")
                                                                                    .Include("DocxReport.FileContent")
                                                                                    .Include("DocxReport.FileContent")
                                                                                    .FirstOrDefault(x => x.Id == delo.IDXmlInInv);
                                      // Each case gets its own subfolder named from its number
                                      // index and the years of its open and close dates, placed
                                      // under the chosen directory.
                                      string directory = Path.Combine(unloadDirectory, string.Format("Дело {0} за [{1}-{2}]", delo.NumberIndex, delo.OpenTs.Year, delo.ClosedTs.Year));
                                      // unloadCount adds up the values returned by
                                      // FileUnloader.UnloadData; the total is reported as the
                                      // number of unloaded files.
                                      unloadCount = unloadCount + FileUnloader.UnloadData(inv, directory, isXml, isDocx, isEds);
                                      // The XML name is logged whenever XML output was requested,
                                      // whatever UnloadData returned. The DOCX name is logged only
                                      // if the inventory has a report.
                                      if (isXml)
                                          InnInvLogger.Instance.Write("Файл " + inv.GeneratedIpoFile.FullFileName + " выгружен.");
                                      if (isDocx && inv.DocxReport != null)
                                          InnInvLogger.Instance.Write("Файл " + inv.DocxReport.FullFileName + " выгружен.");
                                  }
                                  else
                                  {
                                      // Cases that are missing, or have no actual inventory, are
                                      // logged as errors and add nothing to the count.
                                      InnInvLogger.Instance.Write("Ошибка: " + (delo == null ? "Дело не найдено в БД." : "У дела нет актуальной описи."));
                                  }
                                  InnInvLogger.Instance.Write("=====================================================================================================================================");
                              }
                              InnInvLogger.Instance.Write(string.Format("Операция выгрузки файлов ВО завершена. Выгружено файлов {0}.", unloadCount));

                              // The result window receives the number of checked cases and the
                              // number of unloaded files, with zero for its other two counts.
                              OperationResultWindow window = new OperationResultWindow(Application.Current.MainWindow, ResultWindowKind.ВыгрузкаФайловВО, deloVMs.Count, unloadCount,
                                                                                                                                                        0, 0, LoggerType.InnInv);
                              window.ShowDialog();
                          }
                      }
                      #endregion Выгрузка на диск файлов внутренних описей
                  }));
            }
        }

        private RelayCommand _signFiles;
        public RelayCommand SignFiles
        {
            get
            {
                return _signFiles ??
                  (_signFiles = new RelayCommand(() =>
                  {
                      #region Подписание документов ЭЦП
                      // The context is opened before the empty check; the early return below still
                      // disposes it through the using block.
                      using (IPOContext context = new IPOContext(DepartmentTypeKind.ВНУТРЕННИЙ_ИНВЕНТАРЬ))
                      {
                          List<InnerInventoryDeloVM> deloVMs = _delos.Where(x => x.IsSelected).ToList();
                          if (deloVMs.Count == 0) return;

                          // The signer dialog is pre-filled with the creator name and position
                          // from the first checked case, passed both as the default and as the
                          // second pair of arguments.
                          SelectSignature window = new SelectSignature(false, deloVMs.FirstOrDefault().InnInvCreatorName, deloVMs.FirstOrDefault().InnInvCreatorPosition,
                                                                                        deloVMs.FirstOrDefault().InnInvCreatorName, deloVMs.FirstOrDefault().InnInvCreatorPosition);
                          // Signing starts only if the dialog returns true; the certificate,
                          // signer name and position are taken from it.
                          if (window.ShowDialog() == true)
                          {
                              EdsTypeKind edsType = window.EdsType;
                              StdCert certForSign = window.CertForEds;
                              string signerFIO = window.SignerFio;
                              string signerPosition = window.SignerPosition;

                              // okResult counts signatures created and saved. notOKResult counts
                              // cases where signing is not applicable, the save failed, or the
                              // user cancelled. cancelResult counts signing errors and exceptions.
                              int okResult = 0;
                              int notOKResult = 0;
                              int cancelResult = 0;

                              InnInvLogger.Instance.Write("\r\n");
                              InnInvLogger.Instance.Write("");
                              InnInvLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);
                              InnInvLogger.Instance.Write(string.Format("Операция подписания актуальных внутренних описей дел. Выделено дел: {0}", deloVMs.Count));
                              InnInvLogger.Instance.Write("Выбран тип ЭЦП: ЭЦП составителя ВО; ФИО - " + signerFIO + "; должность - " + signerPosition);
                              InnInvLogger.Instance.Write("Выбран СОК: " + certForSign.Subject);
                              InnInvLogger.Instance.Write("==========================================================================================");

                              foreach (InnerInventoryDeloVM item in deloVMs)
                              {
                                  try
                                  {
                                      // Reads the case, untracked, with the actual inventory's
                                      // generated file content and existing signatures, which the
                                      // pre-check and the signing use.
                                      DELO_LIST_ITEM deloItem = context.DELO_LIST_ITEMS.AsNoTracking()
                                                                                       .Include("ActualInnInv.GeneratedIpoFile.FileContent")
                                                                                       .Include("ActualInnInv.GeneratedIpoFile.Edses")
                                                                                       .FirstOrDefault(x => x.Id == item.Id);
                                      InnInvLogger.Instance.Write(string.Format("Выполняется подпись файла актуальной описи для дела {0} - {1} за [{2}-{3}] год",
                                                                         item.DeloIndex, item.DeloTitle, item.OpenYear, item.ClosedYear));
                                      // The temporary folder is emptied before each case so only
                                      // the current file is there.
                                      FileUnloader.ClearTempFolder();

                                      CheckSignatureResultMessage checkResult;
                                      // The pre-check with ПодписаниеXmlДела decides whether the
                                      // case may be signed. A refusal is logged with its message
                                      // and counted as not OK, and the finally block still runs.
                                      if (!SignaturesHelper.CheckForSignOperation(deloItem, SignatureCheckType.ПодписаниеXmlДела, false, false, out checkResult))
                                      {
                                          InnInvLogger.Instance.Write("Операция неприменима: " + checkResult.Message);
                                          notOKResult++;
                                          continue;
                                      }

                                      InnInvLogger.Instance.Write(string.Format("XML-документ от {0}, файл: {1}", deloItem.ActualInnInv.CREATE_DATE, deloItem.ActualInnInv.GeneratedIpoFile.FullFileName));

                                      // The temporary file name comes from the case's position in
                                      // the checked list: the third case becomes tempfile2. The
                                      // same path is built again as the argument to
                                      // UnloadDataOnDisk.
                                      string filePath = AppFolders.Folder_TEMP + string.Format(@"\tempfile{0}", deloVMs.IndexOf(item));
                                      FileUnloader.UnloadDataOnDisk(deloItem.ActualInnInv.GeneratedIpoFile.FileContent.Content,
                                                                    AppFolders.Folder_TEMP + string.Format(@"\tempfile{0}", deloVMs.IndexOf(item)));

                                      DateTime edsDate;
                                      AvCmResultModel avErr;
                                      // The file is signed with the certificate identified by its
                                      // serial number; the signature text, its date and a result
                                      // model come back.
                                      string sign = SignUtils.SignFile(certForSign.SerialNumber, filePath, out edsDate, out avErr);
                                      // Cancelling the password prompt stops the whole batch. The
                                      // current case and all later ones count as not OK: with 5
                                      // cases checked and a cancel on the second (index 1),
                                      // notOKResult grows by 4. The finally block runs for the
                                      // current case only.
                                      if (avErr.Code == AvCmResult.AVCMR_USER_CANCELLED)
                                      {
                                          InnInvLogger.Instance.Write("Операция неприменима: " + "Подписание XML-документов для ПСО отменено пользователем в окне ввода пароля к контейнеру НКИ");
                                          notOKResult = notOKResult + (deloVMs.Count - deloVMs.IndexOf(item));
                                          OperationResultWindow resultWindow = new OperationResultWindow(Application.Current.MainWindow, ResultWindowKind.ПодписаниеЭЦПXmlВО, deloVMs.Count, okResult, cancelResult,
                                                                                                                                                                 notOKResult, LoggerType.InnInv);
                                          resultWindow.ShowDialog();
                                          return;
                                      }

                                      // Code 0 means success. The signature is then attached to
                                      // the generated file as CreatorEds, together with the chosen
                                      // certificate and signer details.
                                      if (avErr.Code == 0)
                                      {
                                          bool edSaved = SignaturesHelper.AddSignToFile(deloItem.ActualInnInv.GeneratedIpoFile, sign, edsDate, EdsTypeKind.CreatorEds, certForSign, signerFIO, signerPosition);
                                          if (edSaved)
                                          {
                                              okResult++;
                                              InnInvLogger.Instance.Write(string.Format("Операция выполнена успешно: ЭЦП сформирована для XML-документа внутренней описи. Дата формирования ЭЦП: {0}", edsDate));
                                          }
                                          else
                                          {
                                              notOKResult++;
                                              InnInvLogger.Instance.Write("Операция выполнена с ошибкой: ошибка сохранения подписи в БД.");
                                          }
                                      }
                                      else
                                      {
                                          // Any other non-zero code counts in cancelResult, and
                                          // the verifier's text is logged.
                                          cancelResult++;
                                          InnInvLogger.Instance.Write("Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: " + certForSign.Subject + "). " + avErr.Text);
                                      }
                                  }
                                  catch (Exception ex)
                                  {
                                      // An exception during a case is logged in full and counted
                                      // in cancelResult; the continue still runs the finally
                                      // block.
                                      InnInvLogger.Instance.Write(ex.ToString());
                                      InnInvLogger.Instance.Write("Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: " + certForSign.Subject + ").");
                                      cancelResult++;
                                      continue;
                                  }
                                  finally
                                  {
                                      // Runs for every case that reaches the loop body: it
                                      // releases the case's check-in, writes a separator and
                                      // reloads the row through the command's context.
                                      CheckIn.DeleteCheckIn(item.ISN, CheckInTargetType.ISNDelo);
                                      InnInvLogger.Instance.Write("---------------------------------------------------------------------------------------------------------------------------------");
                                      UpdateDelo(item.Id, context);
                                  }
                              }
                              // Arguments here are total, okResult, cancelResult, notOKResult; the
                              // DOCX command passes its counters in the order ok, notOk, cancel.
                              OperationResultWindow window1 = new OperationResultWindow(Application.Current.MainWindow, ResultWindowKind.ПодписаниеЭЦПXmlВО, deloVMs.Count, okResult, cancelResult, notOKResult,
                                                                                                                                                                   LoggerType.InnInv);
                              window1.ShowDialog();
                          }
                      }
                      #endregion Подписание документов ЭЦП
                  }));
            }
        }

        private RelayCommand _checkSignature;
        public RelayCommand CheckSignature
        {
            get
            {
                return _checkSignature ??
                  (_checkSignature = new RelayCommand(() =>
                  {
                      #region Проверка ЭЦП для внутренних описей выделенных дел
                      // Checks signatures only: this command releases no check-ins and reloads no
                      // rows.
                      using (IPOContext context = new IPOContext(DepartmentTypeKind.ВНУТРЕННИЙ_ИНВЕНТАРЬ))
                      {
                          List<InnerInventoryDeloVM> deloVMs = _delos.Where(x => x.IsSelected).ToList();
                          if (deloVMs.Count == 0) return;

                          InnInvLogger.Instance.Write("\r\n");
                          InnInvLogger.Instance.Write("");
                          InnInvLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);
                          InnInvLogger.Instance.Write(string.Format("Производится проверка подписей: выделено дел {0}", deloVMs.Count));
                          InnInvLogger.Instance.Write("==========================================================================================");

                          // Collects one message per signature verified, or one message for a case
                          // that fails the pre-check or throws.
                          List<CheckSignatureMessage> mesList = new List<CheckSignatureMessage>();

                          foreach (InnerInventoryDeloVM item in deloVMs)
                          {
                              InnInvLogger.Instance.Write("Проверка подписи актуального XML-документа внутренней описи для дела " + item.DeloIndex + " - " + item.DeloTitle);

                              // The case is read with the generated file's content and signatures,
                              // which the pre-check and verification both need.
                              DELO_LIST_ITEM deloItem = context.DELO_LIST_ITEMS.Include("ActualInnInv.GeneratedIpoFile.FileContent")
                                                                               .Include("ActualInnInv.GeneratedIpoFile.Edses")
                                                                               .FirstOrDefault(x => x.Id == item.Id);
                              try
                              {
                                  CheckSignatureResultMessage checkResult;
                                  // A case refused by the ПроверкаXmlДела pre-check gets a single
                                  // message built by GetMessage from the check result, and no
                                  // verification runs.
                                  if (!SignaturesHelper.CheckForSignOperation(deloItem, SignatureCheckType.ПроверкаXmlДела, false, false, out checkResult))
                                  {
                                      InnInvLogger.Instance.Write("Операция неприменима: " + checkResult.Message);
                                      CheckSignatureMessage mes = CheckSignatureResultMessage.GetMessage(deloItem, checkResult.Result, item.DeloIndex);
                                      mesList.Add(mes);
                                      continue;
                                  }
                                  InnInvLogger.Instance.Write("Внутренняя опись от " + deloItem.ActualInnInv.CREATE_DATE.ToShortDateString() + ", файл: " + deloItem.ActualInnInv.GeneratedIpoFile.FullFileName);
                                  FileUnloader.ClearTempFolder();

                                  // Every case writes its XML to the same fixed path in the
                                  // temporary folder, after that folder has been emptied.
                                  string inputFile = Path.Combine(AppFolders.Folder_TEMP, "CheckedXML.xml");
                                  FileUnloader.UnloadDataOnDisk(deloItem.ActualInnInv.GeneratedIpoFile.FileContent.Content, inputFile);
                                  // Writes each stored signature to disk and returns, for every
                                  // signature record, the string that Verify takes next to the XML
                                  // file.
                                  Dictionary<IPO_FILE_EDS, string> dsDic = FileUnloader.UnloadEDSOnDiskForCheck(deloItem.ActualInnInv.GeneratedIpoFile);

                                  // A single verifier checks all signatures of the case and is
                                  // disposed afterwards.
                                  using (AvVerifier ver = new AvVerifier())
                                  {
                                      foreach (KeyValuePair<IPO_FILE_EDS, string> ds in dsDic)
                                      {
                                          InnInvLogger.Instance.Write(string.Format("Проверка ЭЦП составителя ВО: {0},{1},{2},{3}.",
                                                                                                       ds.Key.EdsOwner, ds.Key.EdsDate, ds.Key.SignerFIO, ds.Key.SignerPosition));
                                          AvCmResultModel result = ver.Verify(inputFile, ds.Value);
                                          // A null code is reported as an error with the
                                          // verifier's text.
                                          if (result.Code == null)
                                          {
                                              string infoStr = "Ошибка: " + result.Text;
                                              InnInvLogger.Instance.Write(infoStr);
                                              mesList.Add(new CheckSignatureMessage(false, item.DeloIndex, deloItem.ActualInnInv.GeneratedIpoFile.FullFileName,
                                                                                                                          "ЭЦП составителя ВО", ds.Key.EdsDate, ds.Key.EdsOwner, infoStr));
                                          }
                                          else if (result.Code == 0)
                                          {
                                              string infoStr = "Подпись действительна. Сертификат действителен.";
                                              InnInvLogger.Instance.Write(infoStr);
                                              mesList.Add(new CheckSignatureMessage(true, item.DeloIndex, deloItem.ActualInnInv.GeneratedIpoFile.FullFileName,
                                                                                                                          "ЭЦП составителя ВО", ds.Key.EdsDate, ds.Key.EdsOwner, infoStr));
                                          }
                                          else if (result.Code == (AvCmResult)(-399900377))
                                          {
                                              string infoStr = "Ошибка: Подпись недействительна. Сертификат не проверялся.";
                                              InnInvLogger.Instance.Write(infoStr);
                                              mesList.Add(new CheckSignatureMessage(false, item.DeloIndex, deloItem.ActualInnInv.GeneratedIpoFile.FullFileName,
                                                                                                                          "ЭЦП составителя ВО", ds.Key.EdsDate, ds.Key.EdsOwner, infoStr));
                                          }
                                          else if (result.Code == (AvCmResult)(-399900345) || result.Code == (AvCmResult)(-399900368) || result.Code == (AvCmResult)(-399900339) ||
                                                        result.Code == (AvCmResult)(-399900400) || result.Code == (AvCmResult)(-399900393) || result.Code == (AvCmResult)(-399900367) ||
                                                        result.Code == (AvCmResult)(-399900366))
                                          {
                                              string infoStr = "Ошибка: Подпись действительна. " + result.Text;
                                              InnInvLogger.Instance.Write(infoStr);
                                              mesList.Add(new CheckSignatureMessage(false, item.DeloIndex, deloItem.ActualInnInv.GeneratedIpoFile.FullFileName,
                                                                                                                          "ЭЦП составителя ВО", ds.Key.EdsDate, ds.Key.EdsOwner, infoStr));
                                          }
                                          else
                                          {
                                              // Every other code is reported as an error with the
                                              // verifier's text.
                                              string infoStr = "Ошибка: " + result.Text;
                                              InnInvLogger.Instance.Write(infoStr);
                                              mesList.Add(new CheckSignatureMessage(false, item.DeloIndex, deloItem.ActualInnInv.GeneratedIpoFile.FullFileName,
                                                                                                                        "ЭЦП составителя ВО", ds.Key.EdsDate, ds.Key.EdsOwner, infoStr));
                                          }
                                      }
                                  }

                              }
                              catch (Exception ex)
                              {
                                  // An exception produces one failed message for the whole case,
                                  // with "-" for the file and signature fields and the full
                                  // exception text.
                                  InnInvLogger.Instance.Write(ex.ToString());
                                  mesList.Add(new CheckSignatureMessage(false, item.DeloIndex, "-", "-", null, string.Empty, "Ошибка: " + ex.ToString()));
                                  continue;
                              }
                              finally
                              {
                                  InnInvLogger.Instance.Write("------------------------------------------------------------------------------------------------------------------------");
                              }
                          }


                          // All collected messages are shown together in one result window after
                          // the loop.
                          CheckSignatureResultWindow window = new CheckSignatureResultWindow(mesList, "Результат проверки ЭЦП XML-документов для ВО",
                                                                                                                                   LoggerType.InnInv);
                          window.ShowDialog();
                      }

                      #endregion Проверка ЭЦП для внутренних описей выделенных дел
                  }));
            }
        }

        private RelayCommand _deleteSignature;
        public RelayCommand DeleteSignature
        {
            get
            {
                return _deleteSignature ??
                  (_deleteSignature = new RelayCommand(() =>
                  {
                      #region Удаление ЭЦП актуальных внутренних описей дел
                      using (IPOContext context = new IPOContext(DepartmentTypeKind.ВНУТРЕННИЙ_ИНВЕНТАРЬ))
                      {
                          List<InnerInventoryDeloVM> deloVMs = _delos.Where(x => x.IsSelected).ToList();
                          // With no checked cases the command returns before asking for
                          // confirmation.
                          if (deloVMs.Count == 0) return;

                          // Declining the confirmation ends the command before any log entry is
                          // written.
                          if (!DialogFactory.AskYesNo("Вы действительно хотите удалить подписи с выбранных описей?", "Удаление подписей"))
                              return;

                          InnInvLogger.Instance.Write("\r\n");
                          InnInvLogger.Instance.Write("");
                          InnInvLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);
                          InnInvLogger.Instance.Write(string.Format("Операция удаления подписей актуальных внутренних описей дел. Выделено дел: {0}", deloVMs.Count));
                          InnInvLogger.Instance.Write("==========================================================================================");

                          List<CheckSignatureMessage> mesList = new List<CheckSignatureMessage>();
                          foreach (InnerInventoryDeloVM item in deloVMs)
                          {
                              InnInvLogger.Instance.Write(string.Format("Выполняется удаление подписи актуальной внутренней описи для дела {0} - {1} за [{2}-{3}] год",
                                                                              item.DeloIndex, item.DeloTitle, item.OpenYear, item.ClosedYear));

                              // A tracked query is used because the signatures removed below are
                              // saved through this context.
                              DELO_LIST_ITEM deloItem = context.DELO_LIST_ITEMS.Include("ActualInnInv.GeneratedIpoFile.FileContent")
                                                                                                           .Include("ActualInnInv.GeneratedIpoFile.Edses")
                                                                                                           .FirstOrDefault(x => x.Id == item.Id);
                              try
                              {
                                  CheckSignatureResultMessage checkResult;
                                  // The pre-check with УдалениеXmlДела decides whether signatures
                                  // may be removed from this case.
                                  if (!SignaturesHelper.CheckForSignOperation(deloItem, SignatureCheckType.УдалениеXmlДела, false, false, out checkResult))
                                  {
                                      // When removal is refused because of a check-in or
                                      // protection and the file has signatures, one message is
                                      // added per existing signature. Each uses null as its
                                      // success flag and the text produced by GetMessage.
                                      if (checkResult.Result == CheckSignatureResultKind.CheckIn || checkResult.Result == CheckSignatureResultKind.Protected)
                                      {
                                          if (deloItem != null && deloItem.ActualInnInv != null)
                                          {
                                              if (deloItem.ActualInnInv.GeneratedIpoFile.EdsCount > 0)
                                              {
                                                  foreach (IPO_FILE_EDS eds in deloItem.ActualInnInv.GeneratedIpoFile.Edses)
                                                  {
                                                      CheckSignatureMessage mes = new CheckSignatureMessage(null, deloItem.NumberIndex, deloItem.ActualInnInv.GeneratedIpoFile.FullFileName, eds.EdsType.GetDescription(), eds.EdsDate,
                                                                                                                                              eds.EdsOwner, CheckSignatureResultMessage.GetMessage(deloItem, checkResult.Result, deloItem.NumberIndex).CheckResult);
                                                      InnInvLogger.Instance.Write(string.Format("{0}: дата {1}, ФИО {2}, СОК {3}.", eds.EdsType.GetDescription(), eds.EdsDate, item.InnInvCreatorName, eds.EdsOwner));
                                                      InnInvLogger.Instance.Write(mes.CheckResult);
                                                      mesList.Add(mes);
                                                  }
                                                  // Skips the generic message below, because each
                                                  // signature has already been reported.
                                                  continue;
                                              }
                                          }
                                      }
                                      // For every other refusal, or when there are no signatures
                                      // to list, a single GetMessage message is logged and added.
                                      CheckSignatureMessage mes1 = CheckSignatureResultMessage.GetMessage(deloItem, checkResult.Result, deloItem.NumberIndex);
                                      InnInvLogger.Instance.Write(mes1.CheckResult);
                                      mesList.Add(mes1);
                                      continue;
                                  }

                                  // The first signature's date and owner are read before removal
                                  // so the success message can name them.
                                  DateTime edSignDate = deloItem.ActualInnInv.GeneratedIpoFile.Edses.FirstOrDefault().EdsDate;
                                  string ownerName = deloItem.ActualInnInv.GeneratedIpoFile.Edses.FirstOrDefault().EdsOwner;

                                  // Every signature record of the file is removed, EdsCount is
                                  // reset to 0 and the sign dates of both the inventory and the
                                  // case are cleared. Each case is saved separately.
                                  context.IPO_FILES_EDSES.RemoveRange(deloItem.ActualInnInv.GeneratedIpoFile.Edses);
                                  deloItem.ActualInnInv.GeneratedIpoFile.EdsCount = 0;
                                  deloItem.ActualInnInv.SignDate = null;
                                  deloItem.SignDate = null;

                                  context.SaveChanges();
                                  mesList.Add(new CheckSignatureMessage(true, deloItem.NumberIndex, deloItem.ActualInnInv.GeneratedIpoFile.FullFileName,
                                                                                                            "ЭЦП составителя ВО", edSignDate, ownerName, "ЭЦП удалена."));
                              }
                              catch (Exception ex)
                              {
                                  // On failure, one failed message is added per signature still
                                  // attached to the file, and the exception is logged once per
                                  // signature.
                                  string infoStr = "Ошибка: ЭЦП не удалена." + ex.Message + ".";
                                  foreach (IPO_FILE_EDS eds in deloItem?.ActualInnInv?.GeneratedIpoFile.Edses)
                                  {
                                      CheckSignatureMessage mes = new CheckSignatureMessage(false, deloItem?.NumberIndex, deloItem?.ActualInnInv?.GeneratedIpoFile.FullFileName,
                                                                                                                                    "ЭЦП составителя ВО", eds.EdsDate, eds.EdsOwner, infoStr);
                                      mesList.Add(mes);
                                      InnInvLogger.Instance.Write(ex.ToString());
                                  }
                              }
                              finally
                              {
                                  // Releases the case's check-in and reloads its row, whether
                                  // removal succeeded, was refused or failed.
                                  CheckIn.DeleteCheckIn(item.ISN, CheckInTargetType.ISNDelo);
                                  UpdateDelo(item.Id, context);
                              }
                          }

                          // All collected messages are shown in a single window at the end.
                          CheckSignatureResultWindow window = new CheckSignatureResultWindow(mesList, "Результат удаления ЭЦП XML-документов для внутренней описи", LoggerType.InnInv);
                          window.ShowDialog();
                      }
                      #endregion Удаление ЭЦП актуальных внутренних описей дел
                  }));
            }
        }

        private RelayCommand _createDocxReport;
        public RelayCommand CreateDocxReport
        {
            get
            {
                return _createDocxReport ??
                  (_createDocxReport = new RelayCommand(() =>
                  {
                      #region Формирует файл docx для актуальных внутренних описей выделенных дел
                      using (IPOContext context = new IPOContext(DepartmentTypeKind.ВНУТРЕННИЙ_ИНВЕНТАРЬ))
                      {
                          List<InnerInventoryDeloVM> deloVMs = _delos.Where(x => x.IsSelected).ToList();
                          // Unlike the other batch commands, an empty selection shows a message
                          // instead of returning silently.
                          if (deloVMs.Count == 0)
                          {
                              DialogFactory.ShowInfo("Необходимо выбрать дело(а).");
                              return;
                          }

                          // okResult counts DOCX files created, notOkResult counts exceptions and
                          // cancelResult counts cases refused by CanCreateDocx.
                          int okResult = 0;
                          int notOkResult = 0;
                          int cancelResult = 0;

                          InnInvLogger.Instance.Write("\r\n");
                          InnInvLogger.Instance.Write("");
                          InnInvLogger.Instance.Write(string.Format("Операция формирования внутренней описи в формате .docx. Выделено дел: {0}", deloVMs.Count));
                          InnInvLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);

                          foreach (InnerInventoryDeloVM deloVM in deloVMs)
                          {
                              InnInvLogger.Instance.Write("==========================================================================================================================");
                              InnInvLogger.Instance.Write(string.Format("Формирование внутренней описи в формате .docx  для дела {0} - {1} за [{2}-{3}] год",
                                                                                              deloVM.DeloIndex, deloVM.DeloTitle, deloVM.OpenYear, deloVM.ClosedYear));
                              try
                              {
                                  // The actual inventory is loaded with its generated file and
                                  // current DOCX report for the check and the build below.
                                  DELO_LIST_ITEM deloItem = context.DELO_LIST_ITEMS.Include("ActualInnInv.GeneratedIpoFile")
                                                                                   .Include("ActualInnInv.DocxReport")
                                                                                   .FirstOrDefault(x => x.Id == deloVM.Id);
                                  string infoStr;
                                  // CanCreateDocx returns the reason for a refusal, which is
                                  // logged; the case counts in cancelResult.
                                  if (!ObjectsCreator.CanCreateDocx(deloItem, out infoStr))
                                  {
                                      InnInvLogger.Instance.Write(infoStr);
                                      InnInvLogger.Instance.Write("Операция формирования неприменима.");
                                      cancelResult++;
                                      continue;
                                  }
                                  InnInvLogger.Instance.Write(string.Format("Создание .docx файла для актуальной внутренней описи за {0}.", deloItem.ActualInnInv.CREATE_DATE));
                                  // The new DOCX file is built from the case and its actual
                                  // inventory, set as the inventory's DocxReport and saved; any
                                  // earlier report reference is replaced.
                                  IPO_FILE docxFile = ObjectsCreator.CreateDocxForDelo(deloItem, deloItem.ActualInnInv);
                                  deloItem.ActualInnInv.DocxReport = docxFile;
                                  okResult++;
                                  context.SaveChanges();
                                  InnInvLogger.Instance.Write("Файл в формате .docx создан.");
                              }
                              catch (Exception ex)
                              {
                                  notOkResult++;
                                  InnInvLogger.Instance.Write(ex.ToString());
                                  InnInvLogger.Instance.Write("Файл в формате .docx не создан.");
                                  continue;
                              }
                              finally
                              {
                                  // Releases the check-in and reloads the row, so the updated
                                  // report state appears in the list.
                                  CheckIn.DeleteCheckIn(deloVM.ISN, CheckInTargetType.ISNDelo);
                                  UpdateDelo(deloVM.Id, context);
                              }
                          }
                          // Argument order here is total, okResult, notOkResult, cancelResult.
                          OperationResultWindow window = new OperationResultWindow(Application.Current.MainWindow, ResultWindowKind.СозданиеDocxВО, deloVMs.Count, okResult,
                                                                                                                                       notOkResult, cancelResult, LoggerType.InnInv);
                          window.ShowDialog();
                      }
                      #endregion Формирует файл docx для актуальных внутренних описей выделенных дел
                  }));
            }
        }

        private RelayCommand _viewDeloDetails;
        public RelayCommand ViewDeloDetails
        {
            get
            {
                return _viewDeloDetails ??
                  (_viewDeloDetails = new RelayCommand(() =>
                  {
                      #region Просмотр ревизитов дела
                      // Acts on the highlighted case; without one nothing happens.
                      if (SelectedDelo != null)
                      {
                          try
                          {
                              // The details window is opened by the case's ISN with the last
                              // argument false, and nothing is reloaded afterwards.
                              DeloDetailsWindow ddw = new DeloDetailsWindow(AppMainWindow.Instance, SelectedDelo.ISN, "Просмотр ревизитов дела: " + SelectedDelo.DeloIndex + " «" + SelectedDelo.DeloTitle + "»", false);
                              ddw.ShowDialog();
                          }
                          catch (NotFoundInDBException niex)
                          {
                              // A case missing from the database is reported with the exception's
                              // text.
                              DialogFactory.ShowError(niex.ErrorText);
                              return;
                          }
                      }
                      #endregion Просмотр ревизитов дела
                  }));
            }
        }

        private RelayCommand _editDeloDetails;
        public RelayCommand EditDeloDetails
        {
            get
            {
                return _editDeloDetails ??
                  (_editDeloDetails = new RelayCommand(() =>
                  {
                      #region Редактирование ревизитов дела
                      if (SelectedDelo != null)
                      {
                          try
                          {
                              // Same window opened with the last argument true; afterwards the row
                              // is reloaded so changed details appear.
                              DeloDetailsWindow ddw = new DeloDetailsWindow(AppMainWindow.Instance, SelectedDelo.ISN, "Редактирование ревизитов дела: " + SelectedDelo.DeloIndex + " «" + SelectedDelo.DeloTitle + "»", true);
                              ddw.ShowDialog();
                              // The reload uses a context created on the spot instead of one from
                              // a using block.
                              UpdateDelo(SelectedDelo.Id, new IPOContext(DepartmentTypeKind.ВНУТРЕННИЙ_ИНВЕНТАРЬ));
                              // Raised again after the reload so the filtered view is rebuilt from
                              // the updated collection.
                              OnPropertyChanged("Delos");
                          }
                          catch (NotFoundInDBException niex)
                          {
                              DialogFactory.ShowError(niex.ErrorText);
                              return;
                          }
                      }
                      #endregion Редактирование ревизитов дела
                  }));
            }
        }

        #endregion Команды

        #region Методы

        /// <summary>
        /// Re-enables loading, refreshes the department through the base class, then starts an
        /// asynchronous reload.
        /// </summary>
        public void Update()
        {
            inWork = true;
            RefreshDepartment();
            LoadDelos();
        }

        /// <summary>
        /// Only UpdateDelos reads the flag, and only at its start, so a query already past that
        /// check still fills the list.
        /// </summary>
        public void StopOperations()
        {
            inWork = false;
        }
        #endregion Методы
    }
}
