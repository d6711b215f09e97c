/*
 * Backs the WPF tab that lists PSO records for the chosen department and year, shows the delos
 * attached to the selected PSO, and runs the commands that edit, number, export, sign, verify and
 * unload them. Most commands open a short-lived IPOContextA for their own work and finish by
 * calling RefreshPsosListAsync. That method rebuilds Psos, restores the earlier selection by Id
 * and, through the SelectedPso setter, rebuilds Delos. Bulk commands act on rows whose IsSelected
 * flag is ticked, while single-item commands use SelectedPso or SelectedDelo. The move commands
 * reorder Delos in memory only, and RenumberDelosAsync is what writes that order to the database.
 */
using EdCryptoW;
using EdCryptoW.CryptAPI.Avest;
using EdExtensions;
using EdWpfPack;
using EdWpfPack.GlobalTypes;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.Loggers;
using SolteTia.Reports;
using LinqKit;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;

namespace SolteTia
{
  /// <summary>
  /// IUpdate is met by UpdateAsync, which refreshes the department before reloading the PSO list.
  /// </summary>
  sealed class Tab040_PsoManagementUC_ViewModel : DepartmentContainerVM, IUpdate
  {
    #region [.constants, fields, constructor.]

    /// <summary>
    /// Separator for both filter boxes. A filter such as 12+act is split into 12 and act, and a row
    /// stays visible when any part matches.
    /// </summary>
    const char delimiter = '+';
    /// <summary>
    /// Invoked at the very end of RefreshPsosListAsync, after the list is rebuilt and the selection
    /// restored. Having no subscriber is allowed.
    /// </summary>
    public Action ListUpdated;
    /// <summary>
    /// Id of the PSO that was selected before a reload, so RefreshPsosListAsync can select it
    /// again. Null means nothing was selected, and the first row is then taken.
    /// </summary>
    int? _previousId = 0;
    PsoViewModel _selectedPso;
    /// <summary>
    /// Backing field for DocsCnt, the total shown in DelosGroupTitle.
    /// </summary>
    int _docsCnt;
    PsoDeloViewModel _selectedDelo;
    /// <summary>
    /// Text of the PSO filter box, applied by PsoContainsFilter.
    /// </summary>
    string _psosFilterValue;
    /// <summary>
    /// Text of the delos filter box, applied by DelosContainsFilter. It is reset whenever another
    /// PSO is selected.
    /// </summary>
    string _delosFilterValue;
    /// <summary>
    /// When false, RefreshPsosListAsync leaves out PSOs marked IsDeleted.
    /// </summary>
    bool showDeleted;

    /// <summary>
    /// Collections and commands are built only when Prog.IsRun is true; otherwise they stay null.
    /// DelosView is taken once here over Delos, while PsosView is fetched again on each
    /// RefreshPsosCollection.
    /// </summary>
    public Tab040_PsoManagementUC_ViewModel() : base("Tab040_PsoManagementUC_ViewModel")
    {
      if (Prog.IsRun)
      {
        Psos = new ObservableCollection<PsoViewModel>();
        Delos = new ObservableCollection<PsoDeloViewModel>();
        DelosView = CollectionViewSource.GetDefaultView(Delos);

        // The CanExecute predicates below act as the access rules: most PSO actions need a
        // selected PSO, and having an XML document locks the content of that PSO.
        RefreshPsosListCommand = new EdRelayCommand(async (x) => { await RefreshPsosListAsync(); });
        CreatePsoCommand = new EdRelayCommand(async (x) => await CreatePsoAsync());
        EditPsoCommand = new EdRelayCommand(async (x) => await EditPsoAsync(), (x) => IsPsoSelected());
        // XML can be built only while the selected PSO has none, because HasXml true disables this
        // command.
        CreatePsoXmlCommand = new EdRelayCommand(async (x) => await CreatePsoXmlAsync(), (x) => IsPsoSelected() && !IsPsoSelectedGotXml());
        CreatePsoDocxCommand = new EdRelayCommand((x) => CreatePsoDocx(), (x) => IsPsoSelected());
        // Deletion is allowed only in the default PSO status; see CanDeletePso.
        DeletePsoCommand = new EdRelayCommand(async (x) => await DeletePsoAsync(), (x) => CanDeletePso());
        ViewPsoCommand = new EdRelayCommand(async (x) => await ViewPsoAsync(), (x) => IsPsoSelected());
        DeletePsoXmlCommand = new EdRelayCommand(async (x) => await DeletePsoXmlAsync(), (x) => IsPsoSelected());

        // для Delos
        AddDelosToPsoCommand = new EdRelayCommand(async (x) => await AddDelosToPsoAsync(), (x) => IsPsoSelected() && !IsPsoSelectedGotXml());
        // Every command that changes the delos of a PSO also requires !IsPsoSelectedGotXml, so the
        // delos list is frozen once an XML document exists.
        RemoveDeloFromPsoCommand = new EdRelayCommand(async (x) => await RemoveDeloFromPsoAsync(), (x) => IsDeloSelected() && !IsPsoSelectedGotXml());
        ViewDeloDetailsCommand = new EdRelayCommand((x) => ViewDeloDetails(), (x) => IsDeloSelected());
        RenumberDelosCommand = new EdRelayCommand(async (x) => await RenumberDelosAsync(), (x) => CanRenumber() && !IsPsoSelectedGotXml());
        RefreshDelosListCommand = new EdRelayCommand((x) => RefreshDelosList(), (x) => IsPsoSelected());
        MoveUpDeloCommand = new EdRelayCommand((x) => MoveUpDelo(), (x) => CanMoveUp() && !IsPsoSelectedGotXml());
        MoveDownDeloCommand = new EdRelayCommand((x) => MoveDownDelo(), (x) => CanMoveDown() && !IsPsoSelectedGotXml());

        // These commands have no CanExecute and act on ticked rows. Each returns without effect
        // when no row is ticked; DeleteSignaturesAsync does so only after its dialog.
        SignFilesCommand = new EdRelayCommand(async x => await SignFilesAsync());
        CheckSignaturesCommand = new EdRelayCommand(x => CheckSignatures());
        DeleteSignatureCommand = new EdRelayCommand(async x => await DeleteSignaturesAsync());
        UnloadFilesCommand = new EdRelayCommand(x => UnloadFiles());

        // A department change reloads the PSO list, and that reload also resets the selected PSO
        // and its delos.
        departmentUpdated += async () => { await RefreshPsosListAsync(); };
      }
    }

    /// <summary>
    /// Performs the first load of the tab, because the constructor itself reads no data.
    /// </summary>
    public async Task InitVMAsync()
    {
      await RefreshPsosListAsync();
    }

    #endregion

    /// <summary>
    /// Counts every loaded PSO, including rows hidden by the text filter.
    /// </summary>
    public string PsosGroupTitle => $"ПРИЁМО-СДАТОЧНЫЕ ОПИСИ [{Psos?.Count ?? 0}]";
    public ObservableCollection<PsoViewModel> Psos { get; set; }
    public ICollectionView PsosView { get; private set; }
    /// <summary>
    /// Changing the selection clears the delos text filter and reloads Delos from the database for
    /// the new PSO. With null, Delos is simply cleared.
    /// </summary>
    public PsoViewModel SelectedPso { get => _selectedPso; set { SetPropertyCustom(ref _selectedPso, value); DelosFilterValue = null; RefreshDelosList(); } }
    /// <summary>
    /// The delos count covers the rows kept by the signature combo filter, text-filtered rows
    /// included. DocsCnt is the sum of their document counts.
    /// </summary>
    public string DelosGroupTitle => $"ДЕЛА [{Delos?.Count ?? 0}]; ВСЕГО ДОКУМЕНТОВ [{DocsCnt}]";
    public int DocsCnt { get => _docsCnt; set => SetPropertyCustom(ref _docsCnt, value); }
    public ObservableCollection<PsoDeloViewModel> Delos { get; set; }
    public ICollectionView DelosView { get; private set; }
    public PsoDeloViewModel SelectedDelo { get => _selectedDelo; set => SetPropertyCustom(ref _selectedDelo, value); }
    /// <summary>
    /// Each change re-applies PsoContainsFilter to PsosView. The filter only hides rows and leaves
    /// Psos unchanged.
    /// </summary>
    public string PsosFilterValue { get => _psosFilterValue; set { SetPropertyCustom(ref _psosFilterValue, value); RefreshPsosCollection(); } }
    /// <summary>
    /// Each change re-runs DelosContainsFilter on DelosView, so hidden rows stay in Delos and still
    /// take part in renumbering.
    /// </summary>
    public string DelosFilterValue { get => _delosFilterValue; set { SetPropertyCustom(ref _delosFilterValue, value); RefreshDelosCollection(); } }
    /// <summary>
    /// When the change is reported under the name ShowDeleted, the OnPropertyChanged override below
    /// reloads the list with or without logically deleted PSOs.
    /// </summary>
    public bool ShowDeleted { get => showDeleted; set => SetPropertyCustom(ref showDeleted, value); }

    /// <summary>
    /// Combo filter for delos rows. A value of 0 shows all rows, 1 shows those with ActualInnInv
    /// and a SignDate, and 2 shows the rest; any other value shows none. Unlike the text filter, it
    /// removes rows from Delos itself.
    /// </summary>
    int _delosComboFilterEcp = 0;
    public int DelosComboFilterEcp
    {
      get => _delosComboFilterEcp;
      set
      {
        SetPropertyCustom(ref _delosComboFilterEcp, value);
        RefreshDelosList();
      }
    }

    #region [.overriden methods.]

    /// <summary>
    /// Uses async void so the override keeps the base signature while still awaiting the reload.
    /// The base notification is raised first.
    /// </summary>
    public override async void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "")
    {
      base.OnPropertyChanged(callerMemberName);

      switch (callerMemberName)
      {
        case "ShowDeleted":
          await RefreshPsosListAsync();
          break;
      }
    }

    #endregion

    #region [.security rules.]

    /// <summary>
    /// Renumbering needs at least one delo in Delos, which holds only the rows kept by the combo
    /// filter.
    /// </summary>
    bool CanRenumber()
    {
      return SelectedPso != null && Delos.Count > 0;
    }

    /// <summary>
    /// Used by the delo commands that need a selected row: removal and viewing details.
    /// </summary>
    bool IsDeloSelected()
    {
      return SelectedDelo != null;
    }

    /// <summary>
    /// Bounds check for the swap in MoveUpDelo: the selected delo must not be the first row.
    /// </summary>
    bool CanMoveUp()
    {
      return SelectedDelo != null && Delos.IndexOf(SelectedDelo) > 0;
    }

    /// <summary>
    /// Bounds check for the swap in MoveDownDelo: the selected delo must be before the last row.
    /// </summary>
    bool CanMoveDown()
    {
      return SelectedDelo != null && Delos.IndexOf(SelectedDelo) < Delos.Count - 1;
    }

    bool IsPsoSelected()
    {
      return SelectedPso != null;
    }

    /// <summary>
    /// HasXml marks a PSO whose XML document has already been built. It locks the delos commands
    /// and XML creation.
    /// </summary>
    bool IsPsoSelectedGotXml()
    {
      return SelectedPso != null && SelectedPso.HasXml;
    }

    /// <summary>
    /// Only a PSO whose Status is still the default PsoStatusKind value can be deleted; any later
    /// status disables the command.
    /// </summary>
    bool CanDeletePso()
    {
      return SelectedPso != null && SelectedPso.Status == default(PsoStatusKind);
    }

    #endregion

    #region [.Command implementation.]

    public ICommand RefreshPsosListCommand { get; }

    public ICommand CreatePsoCommand { get; }

    /// <summary>
    /// With no department chosen, the user first picks a department and year. The returned tuple
    /// carries the year in Item1 and the department in Item2. If Department is still null
    /// afterwards, no editor opens, and the list reloads only when the editor closes with a true
    /// result.
    /// </summary>
    async Task CreatePsoAsync()
    {
      if (Department == null)
      {
        int depYear = SelectedDepYear;
        var dud = await ItemSelectorHelper.SelectDepartmentAsync(null, depYear, null);
        Department = dud.Item2;
        SelectedDepYear = dud.Item1;
      }
      if (Department != null)
      {
        var wnd = new PsoEditorWindow(AppMainWindow.Instance, Department, SelectedDepYear);
        bool? wndDr = wnd.ShowDialog();
        if (wndDr.GetValueOrDefault()) await RefreshPsosListAsync();
      }
    }

    public ICommand EditPsoCommand { get; }

    /// <summary>
    /// Refuses to edit when the PSO row no longer exists, is logically deleted, or already has a
    /// PSO CheckIn row, whose user is named in the message. Otherwise it places its own CheckIn for
    /// the edit and removes it in finally.
    /// </summary>
    async Task EditPsoAsync()
    {
      // запрет редактирования, если объект физически удален
      using (IPOContextA db = new IPOContextA())
      {
        // The row is reread from the database because the list in memory can be older than another
        // user's changes.
        PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == SelectedPso.Id);
        if (pso == null)
        {
          DialogFactory.ShowInfo($"ПСО с индексом {SelectedPso.Number}' и признаком хранения '{SelectedPso.StoreAttribute.GetCaption()}' удалена физически другим пользователем.\r\nРедактирование реквизитов ПСО невозможно. Обновите список ПСО.");
          return;
        }
        if (pso.IsDeleted)
        {
          DialogFactory.ShowInfo($"ПСО с индексом {pso.NumberIndex}' и признаком хранения '{pso.StoreAttribute.GetCaption()}' удалена логически.\r\nРедактирование реквизитов ПСО невозможно. Обновите список ПСО.");
          return;
        }
        // Any existing CheckIn for this PSO blocks editing, whichever user created it.
        CheckIn checkin = db.CheckIns.FirstOrDefault(x => x.TargetType == CheckInTargetType.PSO && x.TargetTypeID == SelectedPso.Id);
        if (checkin != null)
        {
          string usr = db.IPO_USERS.FirstOrDefault(x => x.Id == checkin.UserId)?.FIO;
          DialogFactory.ShowInfo($"Пользователь '{usr}' уже работает с ПСО с индексом {pso.NumberIndex}' и признаком хранения '{pso.StoreAttribute.GetCaption()}'. Повторите выполнение операции позже.");
          return;
        }
      }

      // The CheckIn is created before the try, so the finally below removes it whether the editor
      // succeeds, is cancelled or throws.
      CheckIn.CreateCheckIn(OperationType.PSO_Edit, SelectedPso.Id, CheckInTargetType.PSO);
      try
      {
        PsoLogger.Instance.Write($"Пользователь изменяет ПСО '{SelectedPso.Number}'");

        PsoEditorWindow wnd = new PsoEditorWindow(AppMainWindow.Instance, SelectedPso.DepDue, SelectedPso);
        bool? wndDr = wnd.ShowDialog();
        if (wndDr.GetValueOrDefault()) await RefreshPsosListAsync();
      }
      catch
      {
        // Any exception from logging or the editor ends the method silently; the finally block
        // still runs.
        return;
      }
      finally // удаление признака проверки выполнения задачи, что редактор закрыт
      {
        CheckIn.DeleteCheckIn(SelectedPso.Id, CheckInTargetType.PSO);
      }
    }

    public ICommand ViewPsoCommand { get; }

    /// <summary>
    /// A PSOCount of zero means no XML document yet, and then the details window is skipped with a
    /// warning. The PSO list is reloaded afterwards in every case, including after an error.
    /// </summary>
    async Task ViewPsoAsync()
    {
      bool allowViewDetails = false;
      int psoId = -1;
      try
      {
        // исключаем просмотр реквизитов XML-документа ПСО, если у ПСО нет этого документа в БД
        using (IPOContextA db = new IPOContextA())
        {
          PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == SelectedPso.Id);

          // A physically removed PSO surfaces as PsoPhysicallyDeletedException, which the first
          // catch shows as a warning and not as an error.
          PsoBaseLogic.CheckPsoPhysicallyDeleted(pso, SelectedPso.Number, SelectedPso.StoreAttributeName);

          if (pso.PSOCount == 0)
            DialogFactory.ShowWarning($"Для ПСО с индексом '{pso.NumberIndex}' и признаком хранения '{pso.StoreAttribute.GetCaption()}' еще не сформирован xml. Просмотр реквизитов XML для ПСО невозможен.");
          else
          {
            allowViewDetails = true;
            psoId = pso.Id;
          }
        }

        if (allowViewDetails)
        {
          // The window receives only the PSO id and reads the XML details itself; the database
          // context above is already closed here.
          var w = new PsoViewDetailsWindow(psoId);
          w.ShowDialog();
        }
      }
      catch (PsoPhysicallyDeletedException psoPhysDeleEx)
      {
        DialogFactory.ShowWarning(psoPhysDeleEx.GetRootMessage());
      }
      catch (Exception ex)
      {
        DialogFactory.ShowError(ex.GetRootMessage());
      }

      await RefreshPsosListAsync();
    }

    public ICommand DeletePsoXmlCommand { get; }

    /// <summary>
    /// Works on ticked rows, not on SelectedPso. One ticked row goes to DeletePsoXmlOneAsync and
    /// several go to DeletePsoXmlMany. With none ticked, nothing is deleted but the list is still
    /// reloaded.
    /// </summary>
    async Task DeletePsoXmlAsync()
    {
      try
      {
        List<PsoViewModel> selectedPsos = Psos.Where(x => x.IsSelected).ToList();
        if (selectedPsos.Count == 1)
        {
          await DeletePsoXmlOneAsync(selectedPsos[0].Id);
        }
        if (selectedPsos.Count > 1)
        {
          DeletePsoXmlMany(selectedPsos.Select(x => x.Id).ToArray());
        }

        await RefreshPsosListAsync();
      }
      catch (Exception ex)
      {
        DialogFactory.ShowError(ex.GetRootMessage());
      }
    }

    /// <summary>
    /// Reads the id of the actual XML document in a context that is closed before deleting. A
    /// missing PSO and a PSO without ActualXml both give null and end in the warning branch.
    /// </summary>
    async Task DeletePsoXmlOneAsync(int psoId)
    {
      int? xmlId;
      using (IPOContextA db = new IPOContextA())
      {
        xmlId = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == psoId)?.ActualXml?.Id;
      }

      if (xmlId != null)
      {
        PsoXmlController.DeleteOne(psoId, xmlId.Value);
        await RefreshPsosListAsync();
      }
      else
      {
        PsoLogger.Instance.Write("В ПСО нет актуального ХML-документа. Удаление ХML-документа невозможно", "DeletePsoXmlOneAsync");
        MessageBox.Show($"Удаление XML-документа для ПСО невозможно, так как в ПСО с индексом {SelectedPso.Number} и признаком хранения {SelectedPso.StoreAttribute.GetCaption()} нет актуального XML-документа.",
          "Удаление XML-документа для ПСО",
          MessageBoxButton.OK, MessageBoxImage.Warning);
      }
    }

    /// <summary>
    /// Builds psoId-to-XML-id pairs and skips PSOs that have no actual XML. For example, ids 5, 6
    /// and 7 where only 6 lacks XML give two pairs for DeleteMany. An empty map only shows a
    /// notice.
    /// </summary>
    void DeletePsoXmlMany(int[] psosIds)
    {
      Dictionary<int, int> psosActXmls = new Dictionary<int, int>();
      using (IPOContextA db = new IPOContextA())
      {
        foreach (int psoId in psosIds)
        {
          // The ids come from list rows loaded by one query on PSO_LIST_ITEMS, so each key reaches
          // Dictionary.Add only once.
          int? xmlId = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == psoId)?.ActualXml?.Id;
          if (xmlId != null) psosActXmls.Add(psoId, xmlId.Value);
        }
      }

      if (psosActXmls.Count != 0)
        PsoXmlController.DeleteMany(psosActXmls);
      else
        MessageBox.Show("Не найдено объектов для удаления.", "Удаление XML-документа для ПСО",
          MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public ICommand CreatePsoXmlCommand { get; }

    /// <summary>
    /// First refuses when delos with a different storage attribute are attached. If that check
    /// itself throws, the error is shown and logged, and the flow still goes on to the creation
    /// window. The window fields are read only after it closes with a true result, and they are
    /// passed to PsoXmlController.CreateAsync.
    /// </summary>
    async Task CreatePsoXmlAsync()
    {
      try
      {
        // A false result fills psoIndex and psoStorageKind for the warning text; a true result
        // leaves both null.
        bool isStorageKindEquals = IsStorageKindEquals(out string psoIndex, out string psoStorageKind);
        if (!isStorageKindEquals)
        {
          EdMessageBox.ShowWarning($"В ПСО с индексом \"{psoIndex}\" и признаком хранения \"{psoStorageKind}\" включены дела с отличным от ПСО признаком хранения (выделены красным шрифтом в списке дел).\r\n\r\nОбновите список дел, удалите из него дела, выделенные красным шрифтом, и повторите формирование XML-документа для ПСО.", "Формирование XML-документа для ПСО");
          return;
        }
      }
      catch (Exception ex)
      {
        EdMessageBox.ShowError(ex.GetRootMessage(), "Проверка типов хранения");
        TraceLogger.Instance.Write($"Проверка типов хранения: {ex.GetRootMessage()}", "CreatePsoXmlAsync");
      }

      // The window gets the PSO id only; numbering, signer fields, certificate and options all
      // come from its controls below.
      PsoXmlCreationWindow frm = new PsoXmlCreationWindow(SelectedPso.Id);

      try
      {
        bool? wndDr = frm.ShowDialog();
        if (wndDr.GetValueOrDefault())
        {
          bool res = await PsoXmlController.CreateAsync(
              SelectedPso.Id, SelectedPso.Number, SelectedPso.StoreAttributeName
            , frm.noNumComboBox.SelectedIndex
            , frm.sostFioTextBox.Text
            , frm.sostPosTextBox.Text
            , frm.doSignComboBox.IsChecked.Value
            , frm.SelectedCert
            , frm.SelectedAcs
            , frm.certTextBox.Text
            , frm.utvrFioTextBox.Text
            , frm.utvrPosTextBox.Text
            , frm.passNoteInAisCheckBox.IsChecked.Value
            , frm.createDocxCheckBox.IsChecked.Value
            );

          // The list reloads only when CreateAsync reports true; an exception goes to the error
          // dialog.
          if (res) await RefreshPsosListAsync();
        }
      }
      catch (Exception ex)
      {
        DialogFactory.ShowError(ex.GetRootMessage());
      }
    }

    /// <summary>
    /// Compares the StoreAttribute of each non-deleted delo with the PSO's own, and a single
    /// mismatch makes the result false. For example, a PSO with attribute A and delos A, A, B
    /// returns false, while a PSO with no delos returns true. First() throws when the PSO row no
    /// longer exists, and that exception is handled by the caller's catch.
    /// </summary>
    private bool IsStorageKindEquals(out string psoIndex, out string psoStorageKind)
    {
      bool result = true;
      psoIndex = null;
      psoStorageKind = null;

      using (IPOContextA context = new IPOContextA())
      {
        var pso = context.PSO_LIST_ITEMS.Where(x => x.Id == SelectedPso.Id)
          .Select(x => new {
            x.Id,
            x.NumberIndex,
            x.StoreAttribute,
            x.Delos
          })
          .First();

        // Logically deleted delos are ignored, so they never block XML creation.
        StoreAttributeKind[] innInvStoreKinds = pso.Delos.Where(x => !x.IsDeleted).Select(x => x.StoreAttribute).ToArray();

        if (innInvStoreKinds.Any(x => x != pso.StoreAttribute))
        {
          result = false;
          psoIndex = pso.NumberIndex;
          psoStorageKind = pso.StoreAttribute.GetCaption();
        }
      }

      return result;
    }

    public ICommand CreatePsoDocxCommand { get; }

    /// <summary>
    /// For each ticked PSO, it loads the actual XML with its docx and source file and asks
    /// ObjectsCreator.CanCreateDocx whether a docx can be made. It then builds the docx and saves
    /// it with its own SaveChanges, so earlier items stay saved when a later one fails. Outcomes
    /// are counted as success, fail (not applicable) and errorCount (exception), and all are shown
    /// at the end.
    /// </summary>
    void CreatePsoDocx()
    {
      List<PsoViewModel> selectedItems = Psos.Where(x => x.IsSelected).ToList();
      if (selectedItems.Count == 0) return;

      using (IPOContextA context = new IPOContextA())
      {
        int success = 0;
        int fail = 0;
        int errorCount = 0;

        // The empty writes separate this run from earlier entries in the log.
        PsoLogger.Instance.Write($"\r\n", "CreatePsoDocx");
        PsoLogger.Instance.Write($"", "CreatePsoDocx");
        PsoLogger.Instance.Write($"Операция формирования ПСО в формате .docx. Выделено ПСО: {selectedItems.Count}", "CreatePsoDocx");
        PsoLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}", "CreatePsoDocx");

        // распарсим документы, включенные в ПСО
        foreach (PsoViewModel item in selectedItems)
        {
          PsoLogger.Instance.Write($"==========================================================================================================================", "CreatePsoDocx");
          PsoLogger.Instance.Write($"Формирование .docx файла для актуального XML-документа для ПСО - {item}", "CreatePsoDocx");

          try
          {
            // загружаем ПСО с ХМЛ документом, связанными файлами и данные о документе
            PSO_LIST_ITEM _pso = context.PSO_LIST_ITEMS.Include("ActualXml.DocxFile").Include("ActualXml.IpoFile").FirstOrDefault(x => x.Id == item.Id);

            // проверяем возможность формирования
            string _msg;
            if (!ObjectsCreator.CanCreateDocx(_pso, out _msg))
            {
              PsoLogger.Instance.Write(_msg, "CreatePsoDocx");
              PsoLogger.Instance.Write("Операция формирования неприменима.", "CreatePsoDocx");
              fail++;
              continue;
            }

            PsoLogger.Instance.Write($"Формирование .docx файла для актуального XML-документа для ПСО {_pso.ActualXml.NumberIndex} за {_pso.ActualXml.Year} год с признаком хранения {_pso.ActualXml.StoreAttribute.GetCaption()}", "CreatePsoDocx");

            // формируем .docx и сохраняем
            IPO_FILE dbFileDocx = ObjectsCreator.CreateDocxForPSO(context, _pso.ActualXml);
            // The new file is linked to the XML document and saved immediately, one item at a
            // time.
            _pso.ActualXml.DocxFile = dbFileDocx;
            context.SaveChanges();

            PsoLogger.Instance.Write($"Файл в формате .docx создан.", "CreatePsoDocx");
            success++;
          }
          catch (Exception exc)
          {
            errorCount++;

            PsoLogger.Instance.Write($"{exc.ToString()}", "CreatePsoDocx");
            PsoLogger.Instance.Write($"Файл в формате .docx не создан.", "CreatePsoDocx");
          }
          finally
          {
            // Any CheckIn for the PSO is removed after each item, whatever its outcome.
            CheckIn.DeleteCheckIn(item.Id, CheckInTargetType.PSO);
          }
        }

        // покажем результат
        OperationResultWindow dialog = new OperationResultWindow(Application.Current.MainWindow, ResultWindowKind.PsoCreateDocx,
          selectedItems.Count, success, errorCount, fail);
        dialog.ShowDialog();
      }
    }

    public ICommand DeletePsoCommand { get; }

    /// <summary>
    /// Deletes the PSO physically together with its actual XML. Signatures, file content, file, XML
    /// row and PSO are removed in that order, children before parents, and written in one
    /// SaveChanges. The delos attached to the PSO are not removed here.
    /// </summary>
    async Task DeletePsoAsync()
    {
      try
      {
        if (SelectedPso != null)
        {
          using (IPOContextA db = new IPOContextA())
          {
            PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
            // The signature rows are removed only when the XML file has any, so a PSO without XML
            // skips straight to the PSO row.
            if (pso?.ActualXml?.IpoFile?.Edses != null && pso.ActualXml.IpoFile.Edses.Any()) 
              db.IPO_FILES_EDSES.RemoveRange(pso.ActualXml.IpoFile.Edses);
            if(pso?.ActualXml?.IpoFile?.FileContent != null) db.IPO_FILES_CONTENTS.Remove(pso.ActualXml.IpoFile.FileContent);
            if(pso?.ActualXml?.IpoFile != null) db.IPO_FILES.Remove(pso.ActualXml.IpoFile);
            if(pso?.ActualXml != null) db.PSO_XML_ITEMS.Remove(pso.ActualXml);
            db.PSO_LIST_ITEMS.Remove(pso);
            db.SaveChanges();
            // SelectedPso still refers to the deleted row here, because the list is reloaded only
            // on the next line.
            PsoLogger.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Удалена ПСО: {SelectedPso.Title} с индексом {SelectedPso.Number} за {SelectedPso.Year} год с признаком хранения {SelectedPso.StoreAttribute.GetCaption()}");
            await RefreshPsosListAsync();
          }
        }
      }
      catch (Exception ex)
      {
        DialogFactory.ShowError(ex.GetRootMessage());
      }
    }

    public ICommand AddDelosToPsoCommand { get; }

    /// <summary>
    /// First counts delos of the same department (DUE) and storage attribute that were closed in
    /// SelectedDepYear; with none, the picker is not shown. The checked delos are then attached
    /// with IndexInInventory cleared. Because null sorts first in the stored order, they appear at
    /// the top of the list until RenumberDelosAsync gives them numbers.
    /// </summary>
    async Task AddDelosToPsoAsync()
    {
      if (SelectedPso == null) return;
      using (IPOContextA ic = new IPOContextA())
      {
        // The count uses the same three conditions that are passed to the picker window below.
        // Whether a delo already belongs to a PSO is not part of this count.
        int delos = ic.DELO_LIST_ITEMS
          .Where(x => 
          // ПСО и внутренняя опись существуют в одной и той же организации
          x.DUE == SelectedPso.DepDue &&
          // а также у них одинаковый тип хранения
          x.StoreAttribute == SelectedPso.StoreAttribute &&
          // и год закрытия равен году действия организации (УППД)
          x.ClosedTs.Year == SelectedDepYear)
          .Select(x => x.Id)
          .Count();
        if (delos == 0)
        {
          DialogFactory.ShowInfo($"Дела с признаком хранения '{SelectedPso.StoreAttribute.GetCaption()}' отсутствуют.");
          return;
        }
      }
      var wnd = new SelectDelosForPsoWindow(AppMainWindow.Instance, SelectedPso.DepDue, SelectedDepYear, SelectedPso.StoreAttribute);
      bool? wndDr = wnd.ShowDialog();
      if (wndDr.GetValueOrDefault())
      {
        using (IPOContextA db = new IPOContextA())
        {
          PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
          List<string> delosStr = new List<string>();
          foreach (int id in wnd.CheckedDelosIds)
          {
            DELO_LIST_ITEM delo = db.DELO_LIST_ITEMS.FirstOrDefault(x => x.Id == id);
            // Clearing the position keeps a number from an earlier assignment out of this PSO's
            // numbering.
            delo.IndexInInventory = null;
            delo.Pso = pso;
            delosStr.Add(delo.NumberIndex);
          }
          db.SaveChanges();

          PsoLogger.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Добавил дела '{string.Join("; ", delosStr)}' в ПСО '{SelectedPso.Number}' за '{SelectedPso.Year}' год с признаком хранения '{SelectedPso.StoreAttribute.GetCaption()}'");

          // Runs after the delos are linked and saved, and its own changes are written by the
          // second SaveChanges.
          pso.CalculateEndNumber();
          db.SaveChanges();
        }
        await RefreshPsosListAsync();
      }
    }

    public ICommand RemoveDeloFromPsoCommand { get; }

    /// <summary>
    /// Detaches SelectedDelo from the PSO and recalculates the end number. When EndDeloNumber is
    /// still set, it renumbers the remaining delos so their numbers run consecutively again. The
    /// removed delo stays in Delos until the reload, but RenumberDelosAsync reads the PSO's delos
    /// anew and skips it.
    /// </summary>
    async Task RemoveDeloFromPsoAsync()
    {
      if (SelectedDelo == null)
        return;

      using (IPOContextA db = new IPOContextA())
      {
        // Pso is loaded with the delo so that assigning null is tracked as a change of the
        // relation.
        DELO_LIST_ITEM poDelo = db.DELO_LIST_ITEMS.Include(nameof(DELO_LIST_ITEM.Pso)).First(x => x.Id == SelectedDelo.Id);
        poDelo.Pso = null;
        db.SaveChanges();

        PsoLogger.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Удалил дело {poDelo.NumberIndex} из ПСО {SelectedPso.Number} за {SelectedPso.Year} год с признаком хранения {SelectedPso.StoreAttribute.GetCaption()}");

        PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
        pso.CalculateEndNumber();
        db.SaveChanges();
        if (pso.EndDeloNumber != null) await RenumberDelosAsync();
      }

      await RefreshPsosListAsync();
    }

    // Просмотр реквизитов дела
    public ICommand ViewDeloDetailsCommand { get; }

    void ViewDeloDetails()
    {
      if (SelectedDelo == null) return;
      // Reads ISN, index and title from the database. GetDeloById returns null after showing an
      // error, and then no window opens.
      DeloListItemVM delo = GetDeloById(SelectedDelo.Id);

      if (delo != null)
      {
        string title = $"Просмотр ревизитов дела: {delo.DeloIndex} «{delo.Title}»";
        DeloDetailsWindow wnd = new DeloDetailsWindow(AppMainWindow.Instance, delo.ISN, title, false);
        wnd.ShowDialog();
      }
    }

    /// <summary>
    /// Any failure, including a delo no longer present (dbDelo null), is shown as an error and
    /// yields null.
    /// </summary>
    DeloListItemVM GetDeloById(int id)
    {
      DeloListItemVM result = null;
      try
      {
        using (var context = new IPOContextA())
        {
          var dbDelo = context.DELO_LIST_ITEMS.FirstOrDefault(x => x.Id == id);
          result = new DeloListItemVM(dbDelo.ISN, dbDelo.NumberIndex, dbDelo.Title);
        }
      }
      catch (Exception ex)
      {
        DialogFactory.ShowError(ex.GetRootMessage());
      }

      return result;
    }

    public ICommand RenumberDelosCommand { get; }

    /// <summary>
    /// Assigns consecutive IndexInInventory values from BeginDeloNumber in the current order of
    /// Delos, which MoveUpDelo and MoveDownDelo may have changed without saving. For example, with
    /// Begin 1 and Delos ids in the order 7, 3, 9, they get 1, 2 and 3. Rows hidden only by the
    /// text filter are still in Delos and are numbered in their place.
    /// </summary>
    async Task RenumberDelosAsync()
    {
      if (SelectedPso == null) return;

      using (IPOContextA db = new IPOContextA())
      {
        PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
        int index = pso.BeginDeloNumber;

        // This is the stored order: IndexInInventory, then index, then open date. It decides the
        // order of the delos that are not in Delos.
        List<DELO_LIST_ITEM> poDelos = pso.Delos.OrderBy(x => x.IndexInInventory).ThenBy(x => x.NumberIndex).ThenBy(x => x.OpenTs).ToList();

        // нумерация дел в порядке их следования в списке
        foreach (int indId in Delos.Select(x => x.Id))
        {
          // The match is by Id. An id in Delos that is no longer linked to this PSO matches
          // nothing and uses no number.
          foreach (DELO_LIST_ITEM poDelo in poDelos)
          {
            if (poDelo.Id == indId)
            {
              poDelo.IndexInInventory = index;
              index += 1;
            }
          }
        }

        // Cases hidden by the signature filter are numbered after the shown ones, in their stored order.
        foreach (DELO_LIST_ITEM poDelo in poDelos.Where(x => !Delos.Any(y => y.Id == x.Id)))
        {
          poDelo.IndexInInventory = index;
          index += 1;
        }

        // After the loops, index is one past the last assigned number. For example, with
        // BeginDeloNumber 10 and 3 cases, the cases get 10, 11 and 12 and EndDeloNumber becomes
        // 12. With no cases, the end number is Begin - 1.
        pso.EndDeloNumber = index - 1;
        db.SaveChanges();

        // Runs on top of the explicitly saved end number, and its result is written by the next
        // SaveChanges.
        pso.CalculateEndNumber();
        db.SaveChanges();

        PsoLogger.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Перенумеровал дела в ПСО {SelectedPso.Number} за {SelectedPso.Year} год с признаком хранения {SelectedPso.StoreAttribute.GetCaption()}");
      }

      await RefreshPsosListAsync();
    }

    public ICommand RefreshDelosListCommand { get; }

    /// <summary>
    /// Clears Delos and rebuilds it from the selected PSO's delos in stored order, keeping only
    /// rows allowed by DelosComboFilterEcp. Each row gets the language codes of its current XML
    /// documents and a StoreKindMismatch flag. Afterwards DocsCnt, the title and the text filter
    /// are refreshed.
    /// </summary>
    public void RefreshDelosList()
    {
      Delos.Clear();
      if (SelectedPso == null) return;

      using (IPOContextA db = new IPOContextA())
      {
        // Requires the selected PSO to still exist in the database, because First throws
        // otherwise.
        PSO_LIST_ITEM pso = db.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);

        var query = pso.Delos.OrderBy(x => x.IndexInInventory).ThenBy(x => x.NumberIndex).ThenBy(x => x.OpenTs);

        var delos = query.ToList();

        foreach (var item in delos)
        {
          // save docs langs from current InnInv
          List<List<DOC_LANGUAGE>> docsToAdd = item.CurrentActualXml?.DocXmls.Select(x => x.DocLang).ToList();
          List<string> docsLangs = new List<string>();
          docsToAdd?.ForEach(x => docsLangs.AddRange(x.Select(y => y.Code)));

          bool showRow = false;
          switch (DelosComboFilterEcp)
          {
            // Case 0 keeps every row, while cases 1 and 2 are exact complements of each other.
            case 0:
              showRow = true;
              break;
            case 1:
              showRow = item.ActualInnInv != null && item.SignDate.HasValue;
              break;
            case 2:
              showRow = item.ActualInnInv == null || !item.SignDate.HasValue;
              break;
          }

          if (showRow)
          {
            // Missing BeginAkDocsTs or EndAkDocsTs are shown as the current time. The language
            // codes are sorted and then de-duplicated, so a, b, a becomes a, b.
            PsoDeloViewModel deloItem = new PsoDeloViewModel(
              item.Id,
              item.IndexInInventory,
              item.NumberIndex,
              item.Title,
              item.OpenTs,
              item.ClosedTs,
              item.Status,
              item.StatusDate,
              item.AmountED,
              item.VolumeED,
              item.StorageTime,
              item.Note,
              item.AIS_akIndex,
              item.BeginAkDocsTs ?? DateTime.Now,
              item.EndAkDocsTs ?? DateTime.Now,
              item.StorageComment,
              item.StorageArticle,
              item.SubdivisionCode,
              item.Description,
              docsLangs.OrderBy(x => x).Distinct().ToArray());
            // Shows the storage attribute in its short code form.
            deloItem.StoreAttributeStr = item.StoreAttribute.GetStorageCodeV2();
            // Marks a delo whose storage attribute differs from the PSO's. CreatePsoXmlAsync
            // refuses such a PSO and asks for these rows to be removed.
            deloItem.StoreKindMismatch = pso.StoreAttribute != item.StoreAttribute;
            Delos.Add(deloItem);
          }
        }
      }

      // DocsCnt sums DocsCount over the rows kept in Delos, so the combo filter changes it but the
      // text filter does not.
      DocsCnt = Delos.Sum(x => x.DocsCount);
      OnPropertyChanged(nameof(Delos));
      OnPropertyChanged(nameof(DelosGroupTitle));
      RefreshDelosCollection();
    }

    void RefreshDelosCollection()
    {
      // The predicate is set again and Refresh re-evaluates every row, then the first visible row
      // is made current.
      DelosView.Filter = new Predicate<object>(DelosContainsFilter);
      DelosView.Refresh();
      DelosView.MoveCurrentToFirst();

      OnPropertyChanged(nameof(DelosView));
    }

    /// <summary>
    /// Filter text is split on '+' without trimming, and empty parts are skipped. A delo matches if
    /// any part occurs, ignoring case, in its index, title, notes or status text. An empty filter
    /// or a non-delo item always passes.
    /// </summary>
    public bool DelosContainsFilter(object target)
    {
      if (!string.IsNullOrEmpty(DelosFilterValue) && target is PsoDeloViewModel item)
      {
        var strings = DelosFilterValue.Split(delimiter);
        foreach (var str in strings.Where(x => x.Length > 0))
        {
          if (!string.IsNullOrEmpty(item.Index) && item.Index.ContainsIgnoreCase(str)) return true;
          if (!string.IsNullOrEmpty(item.Title) && item.Title.ContainsIgnoreCase(str)) return true;
          if (!string.IsNullOrEmpty(item.Notes) && item.Notes.ContainsIgnoreCase(str)) return true;
          if (item.StatusStr.ContainsIgnoreCase(str)) return true;
        }
        return false;
      }
      return true;
    }

    public ICommand MoveUpDeloCommand { get; }

    /// <summary>
    /// Swaps the selected delo with the one above it inside Delos only, and nothing is saved until
    /// RenumberDelosAsync. CanMoveUp guarantees an index above 0. The selection is restored by Id
    /// after the swap.
    /// </summary>
    void MoveUpDelo()
    {
      if (SelectedDelo == null) return;

      int selectedId = SelectedDelo.Id;
      int index = Delos.IndexOf(SelectedDelo);
      PsoDeloViewModel temp = Delos[index];
      Delos[index] = Delos[index - 1];
      Delos[index - 1] = temp;

      OnPropertyChanged(nameof(Delos));
      SelectedDelo = Delos.First(x => x.Id == selectedId);
    }

    public ICommand MoveDownDeloCommand { get; }

    /// <summary>
    /// Mirror of MoveUpDelo: it swaps with the row below, relies on CanMoveDown for the upper
    /// bound, and changes only the in-memory order.
    /// </summary>
    void MoveDownDelo()
    {
      if (SelectedDelo == null) return;

      int selectedId = SelectedDelo.Id;
      int index = Delos.IndexOf(SelectedDelo);
      PsoDeloViewModel temp = Delos[index];
      Delos[index] = Delos[index + 1];
      Delos[index + 1] = temp;

      OnPropertyChanged(nameof(Delos));
      SelectedDelo = Delos.First(x => x.Id == selectedId);
    }

    /// <summary>
    /// Remembers the selected PSO, reloads the list for SelectedDepYear under the department and
    /// ShowDeleted conditions, and keeps only PSOs of departments the user has deposit rights for.
    /// It then raises the list notifications, reselects, reapplies the text filter and invokes
    /// ListUpdated.
    /// </summary>
    public async Task RefreshPsosListAsync()
    {
      if (SelectedPso != null) _previousId = SelectedPso.Id;
      else _previousId = null;

      Psos.Clear();

      // выводить ПСО в году действия отчётного года для выбранной опред. организации
      var expr = PredicateBuilder.New<PSO_LIST_ITEM>(x => true);
      // The predicate starts from true and each condition is joined with And. For example, year Y
      // with no department and ShowDeleted off gives Year == Y && !IsDeleted.
      expr = expr.And(x => x.Year == SelectedDepYear);
      if (Department != null) expr = expr.And(x => x.DepDue == Department.DUE);
      if (!ShowDeleted) expr = expr.And(x => !x.IsDeleted);

      using (IPOContextA db = new IPOContextA())
      {
        List<PSO_LIST_ITEM> psos = db.PSO_LIST_ITEMS.Where(expr).ToList();
        // The department list comes from an API call. A PSO whose DepDue is not in it is skipped
        // even though it matched the query.
        List<DepartmentModel> deps = await ApiQueriesCustom.GetDepartmentsByDepositRightAsync();

        foreach (PSO_LIST_ITEM pso in psos)
        {
          if (!deps.Any(x => x.DUE == pso.DepDue)) continue;

          // A PSO counts as signed when its actual XML file has an EdsCount above zero. A missing
          // XML or file gives null and therefore false.
          int? edsCnt = pso.ActualXml?.IpoFile?.EdsCount;
          bool hasEds = edsCnt.HasValue && edsCnt.Value > 0;

          PsoViewModel item = new PsoViewModel();
          item.Fill(
            id: pso.Id, 
            isDeleted: pso.IsDeleted, 
            number: pso.NumberIndex, 
            title: pso.Title, 
            storeAttr: pso.StoreAttribute, 
            reqStatus: null, 
            status: pso.Status, 
            status_ts: pso.StatusDate, 
            docsCount: pso.Delos.Count, 
            deloNumBegin: pso.BeginDeloNumber, 
            deloNumEnd: pso.EndDeloNumber, 
            hasCreatedXml: pso.ActualXml != null, 
            hasAttachedSign: hasEds, 
            AIS_Id: pso.AIS_invIndex, 
            RequestId: pso.RequestId, 
            sostFio: pso.SostavilFIO, 
            sostPos: pso.SostavilPos, 
            sostEdt: pso.SostavilEdsDat, 
            utvFio: pso.UtverdilFIO, 
            utvPos: pso.UtverdilPos, 
            utvEdt: pso.UtverdilEdsDat, 
            deleted: pso.IsDeleted, 
            protect: pso.IsProtected, 
            progress: pso.SentProgressValue, 
            AIS_Progress: pso.SentProgressValue, 
            notes: pso.Note, 
            DepDue: pso.DepDue,
            DepName: pso.DepName,
            Year: pso.Year
            );

          this.Psos.Add(item);
        }
      }

      OnPropertyChanged(nameof(Psos));
      OnPropertyChanged(nameof(PsosGroupTitle));

      // DocsCnt is reset here. Selecting a PSO below rebuilds Delos and sums it again.
      DocsCnt = 0;
      OnPropertyChanged(nameof(DelosGroupTitle));

      // If the earlier PSO is no longer in the list, FirstOrDefault gives null and the delos list
      // stays empty; the selection does not jump to another PSO.
      if (_previousId.HasValue)
        SelectedPso = Psos.FirstOrDefault(x => x.Id == _previousId);
      else
        SelectedPso = Psos.FirstOrDefault();

      RefreshPsosCollection();
      ListUpdated?.Invoke();
    }

    /// <summary>
    /// PsosView is fetched anew from CollectionViewSource on each call. The filter is reassigned,
    /// the view refreshed and the first visible row made current.
    /// </summary>
    void RefreshPsosCollection()
    {
      PsosView = CollectionViewSource.GetDefaultView(Psos);
      PsosView.Filter = new Predicate<object>(PsoContainsFilter);
      PsosView.Refresh();
      PsosView.MoveCurrentToFirst();

      OnPropertyChanged(nameof(PsosView));
    }

    /// <summary>
    /// Filter text is trimmed and split on '+'. A PSO matches if any non-empty part occurs,
    /// ignoring case, in its number, title, status text, SostavilFIO or UtverdilPos. An empty
    /// filter or a non-PSO item always passes.
    /// </summary>
    public bool PsoContainsFilter(object target)
    {
      if (!string.IsNullOrEmpty(PsosFilterValue) && target is PsoViewModel item)
      {
        var strings = PsosFilterValue.Trim().Split(delimiter);
        foreach (var str in strings.Where(x => x.Length > 0))
        {
          if (item.Number.ToString().ContainsIgnoreCase(str))
            return true;
          if (item.Title.ContainsIgnoreCase(str))
            return true;
          if (item.StatusStr.ContainsIgnoreCase(str))
            return true;
          if (!string.IsNullOrEmpty(item.SostavilFIO) && item.SostavilFIO.ContainsIgnoreCase(str))
            return true;
          if (!string.IsNullOrEmpty(item.UtverdilPos) && item.UtverdilPos.ContainsIgnoreCase(str))
            return true;
        }
        return false;
      }
      return true;
    }

    #endregion

    #region [.ECp methods.]

    /// <summary>
    /// The department is refreshed first so the PSO query below uses its current value.
    /// </summary>
    public async Task UpdateAsync()
    {
      await RefreshDepartmentAsync();
      await RefreshPsosListAsync();
    }

    public ICommand SignFilesCommand { get; }

    /// <summary>
    /// Asks once for signature kind, certificate, attribute certificates and signer, then signs the
    /// actual XML of each ticked PSO. For each PSO it checks applicability, writes the XML to a
    /// temp file, signs it and stores the signature. Outcomes are counted as success, fail and
    /// errorCount. A cancelled password prompt stops the whole run.
    /// </summary>
    async Task SignFilesAsync()
    {
      using (IPOContextA context = new IPOContextA())
      {
        List<PsoViewModel> selectedItems = Psos.Where(x => x.IsSelected).ToList();
        if (selectedItems.Count == 0) return;

        PsoViewModel spso = selectedItems.FirstOrDefault();
        // The dialog is prefilled with the signer names and posts of the first ticked PSO only.
        SelectSignatureDialog selectSignatureWindow = new SelectSignatureDialog(true, spso?.SostavilFIO, spso?.SostavilPos, spso?.UtverdilFIO, spso?.UtverdilPos);

        bool? dialogResult = selectSignatureWindow.ShowDialog();

        if (dialogResult.GetValueOrDefault())
        {
          EdsTypeKind EdsType = selectSignatureWindow.EdsType;
          StdCert CertForEds = selectSignatureWindow.CertForEds;
          AtrCert[] AcsForEds = selectSignatureWindow.AcsForEds;
          string SignerFio = selectSignatureWindow.SignerFio;
          string SignerPosition = selectSignatureWindow.SignerPosition;
          int success = 0;
          int fail = 0;
          int errorCount = 0;

          // Without a certificate nothing is signed or logged, and no result window appears.
          if (CertForEds == null)
          {
            EdMessageBox.ShowStop("Не выбран сертификат для подписания", "Стоп");
            return;
          }

          PsoLogger.Instance.Write($"\r\n", "SignFilesAsync");
          PsoLogger.Instance.Write($"", "SignFilesAsync");
          PsoLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}", "SignFilesAsync");
          PsoLogger.Instance.Write($"Операция подписания XML-документов для ПСО. Выделено ПСО: {selectedItems.Count}", "SignFilesAsync");
          PsoLogger.Instance.Write($"Выбран тип ЭЦП: {(EdsType == EdsTypeKind.CreatorEds ? EdsTypeKind.CreatorEds.GetCaption() : EdsTypeKind.ApproveEds.GetCaption())}" +
          $"; ФИО - {SignerFio}; должность - {SignerPosition}", "SignFilesAsync");
          PsoLogger.Instance.Write($"Выбран СОК: {CertForEds.HolderName}", "SignFilesAsync");
          PsoLogger.Instance.Write($"Выбраны АСы: {string.Join(", ", AcsForEds.Select(x => x.SerialNumber))}", "SignFilesAsync");
          PsoLogger.Instance.Write($"==========================================================================================", "SignFilesAsync");

          string pathToFile;
          foreach (var item in selectedItems)
          {
            try
            {
              // Loaded with AsNoTracking, so no change to this pso is saved through context. The
              // status change goes through ChangePsoStatus in a separate context.
              PSO_LIST_ITEM pso = context.PSO_LIST_ITEMS.AsNoTracking().Include("ActualXml.IpoFile.Edses").Include("ActualXml.IpoFile.FileContent").FirstOrDefault(x => x.Id == item.Id);

              PsoLogger.Instance.Write($"Подписание ЭЦП XML-документа для ПСО с индексом {item.Number} с признаком хранения {item.StoreAttributeCode} за {pso.ActualXml?.Year} год.", "SignFilesAsync");

              // Cleared per item, before the XML of that PSO is written there.
              FileUnloader.ClearTempFolder();

              bool checkResult = false;
              CheckSignatureResultMessage result;

              // The two flags passed to CheckForSignOperation depend on the chosen kind: (false,
              // true) for CreatorEds and (true, false) for any other kind.
              if (EdsType == EdsTypeKind.CreatorEds)
              {
                checkResult = SignaturesHelper.CheckForSignOperation(pso, SignatureCheckType.SignatureOperation, false, true, out result);
              }
              else
              {
                checkResult = SignaturesHelper.CheckForSignOperation(pso, SignatureCheckType.SignatureOperation, true, false, out result);
              }
              
              if (!checkResult)
              {
                PsoLogger.Instance.Write($"Операция неприменима: {result.Message}", "SignFilesAsync");
                fail++;
                continue;
              }

              PsoLogger.Instance.Write($"XML-документ от {pso.ActualXml.CREATE_DATE}, файл: {pso.ActualXml.IpoFile.FullFileName}", "SignFilesAsync");

              // The temp file is named by the PSO id, for example tempfile42 for id 42.
              pathToFile = Path.Combine(AppFolders.Folder_TEMP, $"tempfile{pso.Id}");
              FileUnloader.UnloadDataOnDisk(pso.ActualXml.IpoFile.FileContent.Content, pathToFile);

              // Item1 is the path of the signature file, Item2 the signing time and Item3 the
              // result code and text.
              var signFileResult = await SignUtils.SignFileAsync(CertForEds, AcsForEds, pathToFile);
              string pathToSig = signFileResult.Item1;
              DateTime date = signFileResult.Item2;
              AvCmResultModel signResult = signFileResult.Item3;

              if (signResult.Code == AvCmResult.USER_CANCELLED)
              {
                PsoLogger.Instance.Write("Операция неприменима: Подписание XML-документов для ПСО отменено пользователем в окне ввода пароля к контейнеру НКИ", "SignFilesAsync");
                // The current item and all later ones count as failures. For example, cancelling
                // at index 2 of 5 ticked rows adds 3 to fail.
                fail += (selectedItems.Count - selectedItems.IndexOf(item));
                bool? resultDialog = new OperationResultWindow(Application.Current.MainWindow, ResultWindowKind.SignOperation,
                  selectedItems.Count, success, errorCount, fail).ShowDialog();
                // The finally still removes this item's CheckIn. Later items are left unprocessed,
                // and the list is not reloaded.
                return;
              }

              if (signResult.Code == AvCmResult.AV_CM_SUCCESS)
              {
                // A failed write of the signature to the database counts as fail, not errorCount,
                // and the status stays unchanged.
                if (SignaturesHelper.AddSignToFile(pso.ActualXml.IpoFile, pathToSig, date, EdsType, CertForEds, SignerFio, SignerPosition))
                {
                  // A successfully stored signature moves the PSO to Undelivered.
                  ChangePsoStatus(pso.Id, PsoStatusKind.Undelivered);
                  success++;
                  PsoLogger.Instance.Write($"Операция выполнена успешно: ЭЦП сформирована для XML-документа ПСО. Дата формирования ЭЦП: {date}", "SignFilesAsync");
                }
                else
                {
                  fail++;
                  PsoLogger.Instance.Write("Операция выполнена с ошибкой: ощибка сохранения подписи в БД.", "SignFilesAsync");
                  continue;
                }
              }
              else
              {
                // Any code other than success or user cancellation counts as an error, with the
                // library text written to the log.
                errorCount++;
                PsoLogger.Instance.Write($"Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: {CertForEds.HolderName}). {signResult.Text}", "SignFilesAsync");
              }
            }
            catch (Exception ex)
            {
              PsoLogger.Instance.Write(ex.ToString(), "SignFilesAsync");
              PsoLogger.Instance.Write($"Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: {CertForEds.HolderName}).", "SignFilesAsync");
              errorCount++;
              continue;
            }
            finally
            {
              // Runs for every item, including skipped, failed and cancelled ones, so any CheckIn
              // on a processed PSO is released.
              CheckIn.DeleteCheckIn(item.Id, CheckInTargetType.PSO);
              PsoLogger.Instance.Write($"---------------------------------------------------------------------------------------------------------------------------------", "SignFilesAsync");
            }
          }

          bool? dialog = new OperationResultWindow(Application.Current.MainWindow, ResultWindowKind.SignOperation,
            selectedItems.Count, success, errorCount, fail).ShowDialog();

          await RefreshPsosListAsync();
        }
      }
    }

    /// <summary>
    /// Updates the status in its own context. A PSO no longer present is silently ignored.
    /// </summary>
    private void ChangePsoStatus(int psoId, PsoStatusKind status)
    {
      using (IPOContextA context = new IPOContextA())
      {
        PSO_LIST_ITEM pso =
                context.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == psoId);

        if (pso != null)
        {
          pso.SetStatus(status);
          context.SaveChanges();
        }
      }
    }

    public ICommand CheckSignaturesCommand { get; }

    /// <summary>
    /// Verifies every stored signature of the actual XML of each ticked PSO against the XML
    /// content. It collects one message per signature, or one per PSO when the check is not
    /// applicable or throws, and shows them in a single result window. Nothing in the database is
    /// changed.
    /// </summary>
    void CheckSignatures()
    {
      using (IPOContextA context = new IPOContextA())
      {
        List<PsoViewModel> selectedItems = Psos.Where(x => x.IsSelected).ToList();
        if (selectedItems.Count == 0) return;

        PsoLogger.Instance.Write($"\r\n", "CheckSignatures");
        PsoLogger.Instance.Write($"", "CheckSignatures");
        PsoLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}", "CheckSignatures");
        PsoLogger.Instance.Write($"Операция проверки подписей XML-документов для ПСО. Выделено ПСО: {selectedItems.Count}", "CheckSignatures");
        PsoLogger.Instance.Write("========================================================================================================================", "CheckSignatures");

        List<CheckSignatureMessage> checkMessages = new List<CheckSignatureMessage>();

        foreach (var item in selectedItems)
        {
          PsoLogger.Instance.Write($"Проверка ЭЦП XML-документа для ПСО с индексом {item.Number} " +
            $"с признаком хранения {item.StoreAttributeCode}.", "CheckSignatures");

          PSO_LIST_ITEM pso = context.PSO_LIST_ITEMS.Include("ActualXml.IpoFile.FileContent").Include("ActualXml.IpoFile.Edses").FirstOrDefault(x => x.Id == item.Id);

          try
          {
            // Both flags are false for a check, unlike signing and deletion, where they select
            // signature kinds.
            if (!SignaturesHelper.CheckForSignOperation(pso, SignatureCheckType.CheckOperation,
              false, false, out CheckSignatureResultMessage result))
            {
              PsoLogger.Instance.Write($"Операция неприменима: {result.Message}", "CheckSignatures");

              CheckSignatureMessage notApplicableMess = CheckSignatureResultMessage
              .GetMessage(pso, result.Result, item.Number, false);

              checkMessages.Add(notApplicableMess);

              continue;
            }
            else
            {
              PsoLogger.Instance.Write($"XML-документ от " + pso.ActualXml.CREATE_DATE.ToShortDateString() +
                $", файл: {pso.ActualXml.IpoFile.FullFileName}", "CheckSignatures");

              FileUnloader.ClearTempFolder();
              // The same file name is reused for every PSO; the temp folder is cleared just before
              // each write.
              string pathToFile = Path.Combine(AppFolders.Folder_TEMP, $"CheckedXML.xml");
              FileUnloader.UnloadDataOnDisk(pso.ActualXml.IpoFile.FileContent.Content, pathToFile);

              // Maps each stored signature record to the path of its file written to disk for
              // verification.
              Dictionary<IPO_FILE_EDS, string> filesEds = FileUnloader.UnloadEDSOnDiskForCheck(pso.ActualXml.IpoFile);

              foreach (var eds in filesEds)
              {
                PsoLogger.Instance.Write($"Проверка {eds.Key.EdsType.GetCaption()}:" +
                  $"{eds.Key.EdsOwner}, дата: {eds.Key.EdsDate}, ФИО: {eds.Key.SignerFIO}.", "CheckSignatures");

                AvCmResultModel signResult = AvVerifier.AvVerifyEdsAsFile_ForSolteTia(pathToFile, eds.Value);

                // A null code is reported as an error with the library text and is not treated as
                // success.
                if (signResult.Code == null)
                {
                  string mess = $"Ошибка: {signResult.Text}";
                  PsoLogger.Instance.Write(mess, "CheckSignatures");

                  checkMessages.Add(new CheckSignatureMessage(false, item.Number, 
                    pso.ActualXml.IpoFile.FullFileName, eds.Key.EdsType.GetCaption(), 
                    eds.Key.EdsDate, eds.Key.EdsOwner, mess));
                }
                else if (signResult.Code == AvCmResult.AV_CM_SUCCESS)
                {
                  string message = $"Подпись действительна. Сертификат действителен.";
                  PsoLogger.Instance.Write(message, "CheckSignatures");

                  checkMessages.Add(new CheckSignatureMessage(true, item.Number, 
                    pso.ActualXml.IpoFile.FullFileName, eds.Key.EdsType.GetCaption(), 
                    eds.Key.EdsDate, eds.Key.EdsOwner, message));
                }
                else if (signResult.Code == AvCmResult.AV_CM_WARN_EDS_NOT_VERIFIED)
                {
                  string mess = $"Ошибка: Подпись недействительна. Сертификат не проверялся.";
                  PsoLogger.Instance.Write(mess, "CheckSignatures");

                  checkMessages.Add(new CheckSignatureMessage(false, item.Number, 
                    pso.ActualXml.IpoFile.FullFileName, eds.Key.EdsType.GetCaption(),
                    eds.Key.EdsDate, eds.Key.EdsOwner, mess));
                }
                else if (signResult.Code == AvCmResult.E_DATA_SIGNATURE_EXPIRED ||
                  signResult.Code == AvCmResult.E_EDS_NOT_VALID_EDS_SIGNER_CERT ||
                  signResult.Code == AvCmResult.E_CERTIFICATE_IS_NOT_VALID ||
                  signResult.Code == AvCmResult.E_VERIFY_CERT_EXPIRED ||
                  signResult.Code == AvCmResult.E_ACS_PREV_POLICY_VALIDATE_NOT_DEFINED ||
                  signResult.Code == AvCmResult.E_ACS_INVALID_EMBEDDED_DATA ||
                  signResult.Code == AvCmResult.E_CERTIFICATE_IS_REVOKED)
                {
                  // This group of codes is reported as a failed check whose text begins by stating
                  // that the signature is valid, followed by the library's text for the problem.
                  string mess = $"Ошибка: Подпись действительна. {signResult.Text}";
                  PsoLogger.Instance.Write(mess, "CheckSignatures");

                  checkMessages.Add(new CheckSignatureMessage(false, item.Number, 
                    pso.ActualXml.IpoFile.FullFileName, eds.Key.EdsType.GetCaption(),
                    eds.Key.EdsDate, eds.Key.EdsOwner, mess));
                }
                else
                {
                  // Any code not named above is reported as an error with the library text.
                  string mess = $"Ошибка: {signResult.Text}";
                  PsoLogger.Instance.Write(mess, "CheckSignatures");

                  checkMessages.Add(new CheckSignatureMessage(false, item.Number,
                    pso.ActualXml.IpoFile.FullFileName, eds.Key.EdsType.GetCaption(),
                    eds.Key.EdsDate, eds.Key.EdsOwner, mess));
                }
              }
            }
          }
          catch (Exception ex)
          {
            PsoLogger.Instance.Write(ex.ToString(), "CheckSignatures");

            // A thrown exception gives one failed message for the PSO, with placeholder file and
            // kind fields and the full exception text.
            checkMessages.Add(new CheckSignatureMessage(false, item.Number, 
              "-", "-", null, "", "Ошибка: " + ex.ToString()));
          }
          finally
          {
            PsoLogger.Instance.Write("------------------------------------------------------------------------------------------------------------------------", "CheckSignatures");
          }
        }

        CheckSignatureResultWindow resultWindow = new CheckSignatureResultWindow(checkMessages, 
          $"Результат проверки ЭЦП XML-документов для ПСО");
        resultWindow.ShowDialog();
      }
    }

    public ICommand DeleteSignatureCommand { get; }

    /// <summary>
    /// Asks which signature kinds to remove, then for each ticked PSO removes the chosen kinds from
    /// its actual XML and clears the matching signing dates on both the XML and the PSO. When no
    /// signature of either kind remains, the status goes back to AddedToPso. Every outcome is
    /// collected into one result window, and the list reloads afterwards.
    /// </summary>
    async Task DeleteSignaturesAsync()
    {
      DeleteSignatureSelectWindow dialog = new DeleteSignatureSelectWindow("Удаление ЭЦП XML-документа для ПСО");
      // Only an explicit false result cancels the operation.
      if (dialog.ShowDialog() == false)
      {
        return;
      }

      bool isDeleteAproveEds = dialog.IsDeleteAproveEds;
      bool isDeleteCreatorEds = dialog.IsDeleteCreatorEds;

      using (IPOContextA context = new IPOContextA())
      {
        List<PsoViewModel> selecteditems = Psos.Where(x => x.IsSelected).ToList();
        if (selecteditems.Count == 0) return;

        PsoLogger.Instance.Write($"\r\n", "DeleteSignaturesAsync");
        PsoLogger.Instance.Write($"", "DeleteSignaturesAsync");
        PsoLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}", "DeleteSignaturesAsync");
        PsoLogger.Instance.Write($"Операция удаления подписей XML-документов для ПСО. " +
          $"Выделено ПСО: {selecteditems.Count}", "DeleteSignaturesAsync");
        PsoLogger.Instance.Write($"Выбран тип ЭЦП для удаления: ЭЦП утверждающего ПСО - " +
          $"{(isDeleteAproveEds ? "удалить" : "не удалять")}, ЭЦП составляющего ПСО - " +
          $"{(isDeleteCreatorEds ? "удалить" : "не удалять")}.", "DeleteSignaturesAsync");
        PsoLogger.Instance.Write($"==========================================================================================", "DeleteSignaturesAsync");

        List<CheckSignatureMessage> checkMessages = new List<CheckSignatureMessage>();

        foreach (var item in selecteditems)
        {
          PsoLogger.Instance.Write($"Удаление ЭЦП XML-документа для ПСО с индексом {item.Number}" +
            $" с признаком хранения {item.StoreAttributeCode} за {item.Year} год.", "DeleteSignaturesAsync");

          // Loaded with tracking so that removals and date changes on this pso are written by
          // SaveChanges.
          PSO_LIST_ITEM pso = context.PSO_LIST_ITEMS
            .Include("ActualXml.IpoFile.Edses")
            .Include("ActualXml.DocxFile.Edses")
            .FirstOrDefault(x => x.Id == item.Id);

          try
          {
            if (!SignaturesHelper.CheckForSignOperation(pso, SignatureCheckType.DeleteOperation,
              isDeleteAproveEds, isDeleteCreatorEds, out CheckSignatureResultMessage result))
            {
              // For a PSO that is checked in or protected, each existing signature gets its own
              // message with a null result, marking it as neither removed nor failed.
              if (result.Result == CheckSignatureResultKind.CheckIn || 
                result.Result == CheckSignatureResultKind.Protected)
              {
                if (pso != null && pso.ActualXml != null && pso.ActualXml.IpoFile.EdsCount > 0)
                {
                  foreach (var eds in pso.ActualXml.IpoFile.Edses)
                  {
                    CheckSignatureMessage mes = new CheckSignatureMessage(null, item.Number,
                      pso.ActualXml.IpoFile.FullFileName, eds.EdsType.GetCaption(), 
                      eds.EdsDate, eds.EdsOwner, CheckSignatureResultMessage
                      .GetMessage(pso, result.Result, item.Number, false).CheckResult);
                    PsoLogger.Instance.Write($"{eds.EdsType.GetCaption()}: дата {eds.EdsDate}, ФИО {(eds.EdsType == EdsTypeKind.CreatorEds ? item.SostavilFIO : item.UtverdilFIO)}, СОК {eds.EdsOwner}.", "DeleteSignaturesAsync");
                    PsoLogger.Instance.Write(mes.CheckResult, "DeleteSignaturesAsync");
                    checkMessages.Add(mes);
                  }
                  continue;
                }
              }

              // Any other refusal, or a checked-in or protected PSO without signatures, gives a
              // single message for the PSO.
              CheckSignatureMessage resultMessage = CheckSignatureResultMessage.GetMessage(pso, result.Result, item.Number, false);
              PsoLogger.Instance.Write(CheckSignatureResultMessage
                .GetErrorString(pso, result.Result, item.Number, false), "DeleteSignaturesAsync");
              checkMessages.Add(resultMessage);
              continue;
            }

            // Only the first signature of each kind is considered for removal.
            IPO_FILE_EDS approveEds = pso.ActualXml.IpoFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.ApproveEds);
            IPO_FILE_EDS creatorEds = pso.ActualXml.IpoFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.CreatorEds);

            CheckSignatureMessage approveMessage = null;
            CheckSignatureMessage creatorMessage = null;

            if (isDeleteAproveEds)
            {
              if (approveEds != null)
              {
                context.IPO_FILES_EDSES.Remove(approveEds);
                // EdsCount is decremented with each removed signature, so RefreshPsosListAsync can
                // read it back as the signed flag.
                pso.ActualXml.IpoFile.EdsCount--;
                pso.ActualXml.UtverdilEdsDat = null;
                pso.UtverdilEdsDat = null;
                approveMessage = new CheckSignatureMessage(true, item.Number, pso.ActualXml.IpoFile.FullFileName, 
                  approveEds.EdsType.GetCaption(), approveEds.EdsDate, approveEds.EdsOwner, $"ЭЦП удалена.");
              }
            }

            if (isDeleteCreatorEds)
            {
              if (creatorEds != null)
              {
                context.IPO_FILES_EDSES.Remove(creatorEds);
                pso.ActualXml.IpoFile.EdsCount--;
                pso.ActualXml.SostavilEdsDat = null;
                pso.SostavilEdsDat = null;
                creatorMessage = new CheckSignatureMessage(true, item.Number, pso.ActualXml.IpoFile.FullFileName, creatorEds.EdsType.GetCaption(), creatorEds.EdsDate, creatorEds.EdsOwner, $"ЭЦП удалена.");
              }
            }

            // One SaveChanges writes both removals and the cleared dates together.
            context.SaveChanges();

            // The remaining signatures are read after saving. When neither kind remains, the
            // status returns to AddedToPso.
            bool approveEdsExists = pso.ActualXml.IpoFile.Edses.Any(x => x.EdsType == EdsTypeKind.ApproveEds);
            bool creatorEdsExists = pso.ActualXml.IpoFile.Edses.Any(x => x.EdsType == EdsTypeKind.CreatorEds);

            if (!approveEdsExists && !creatorEdsExists)
            {
              pso.SetStatus(PsoStatusKind.AddedToPso);
              context.SaveChanges();
            }

            if (approveMessage != null)
            {
              checkMessages.Add(approveMessage);
              PsoLogger.Instance.Write($"ЭЦП утверждающего ПСО: дата {approveMessage.SignDate}, ФИО {item.UtverdilFIO}, СОК {approveEds.EdsOwner}.", "DeleteSignaturesAsync");
              PsoLogger.Instance.Write($"Операция выполнена успешно: ЭЦП удалена", "DeleteSignaturesAsync");
            }

            if (creatorMessage != null)
            {
              checkMessages.Add(creatorMessage);
              PsoLogger.Instance.Write($"ЭЦП составителя ПСО: дата {creatorMessage.SignDate}, ФИО {item.SostavilFIO}, СОК {creatorEds.EdsOwner}.", "DeleteSignaturesAsync");
              PsoLogger.Instance.Write($"Операция выполнена успешно: ЭЦП удалена", "DeleteSignaturesAsync");
            }
          }
          catch (Exception ex)
          {
            string message = $"Ошибка: ЭЦП не удалена." +
              $"{ex}.";

            // The error message is added once per signature still on the file. A PSO without
            // signatures gets no message and no log entry here.
            foreach (var eds in pso.ActualXml.IpoFile.Edses)
            {
              CheckSignatureMessage mes = new CheckSignatureMessage(false, item.Number,
                pso.ActualXml.IpoFile.FullFileName, eds.EdsType.GetCaption(), eds.EdsDate, eds.EdsOwner, message);
              checkMessages.Add(mes);

              PsoLogger.Instance.Write($"{ex.ToString()}", "DeleteSignaturesAsync");
            }
          }
          finally
          {
            // Any CheckIn for the PSO is removed after each item, whatever the outcome.
            CheckIn.DeleteCheckIn(item.Id, CheckInTargetType.PSO);
            PsoLogger.Instance.Write("------------------------------------------------------------------------------------------------------------------------", "DeleteSignaturesAsync");
          }
        }

        CheckSignatureResultWindow resultWindow = new CheckSignatureResultWindow
          (checkMessages, $"Результат удаления ЭЦП XML-документов для ПСО");
        resultWindow.ShowDialog();

        await RefreshPsosListAsync();
      }
    }

    #endregion

    #region [.unload files.]

    public ICommand UnloadFilesCommand { get; }

    /// <summary>
    /// After one dialog chooses the target folder and whether to include the XML, the docx and the
    /// signatures, it writes the actual XML documents of the ticked PSOs to disk. A PSO that is
    /// missing or has no actual XML is only logged.
    /// </summary>
    void UnloadFiles()
    {
      var selectedItems = Psos.Where(x => x.IsSelected).ToList();
      if (selectedItems.Count == 0) return;

      PsoLogger.Instance.Write($"\r\n", "UnloadFiles");
      PsoLogger.Instance.Write($"", "UnloadFiles");
      PsoLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}", "UnloadFiles");
      PsoLogger.Instance.Write($"Операция выгрузки файлов ПСО. Выделено ПСО: {selectedItems.Count}", "UnloadFiles");

      using (IPOContextA context = new IPOContextA())
      {
        UnloadInnInvOnDiskWindow unloadWindow = new UnloadInnInvOnDiskWindow(Application.Current.MainWindow);
        unloadWindow.ShowDialog();

        // Only an explicit true result from the dialog starts the unload.
        if (unloadWindow.DialogResult == true)
        {
          string pathToUnload = unloadWindow.FilePath;
          bool unloadEds = unloadWindow.UnloadEds;
          bool unloadXML = unloadWindow.UnloadXML;
          bool unloadDocx = unloadWindow.UnloadDocx;

          PsoLogger.Instance.Write($"Выбранные параметры: путь выгрузки - {pathToUnload}; выгружать XML - {(unloadXML == true ? "да" : "нет")}; выгружать Docx - {(unloadDocx == true ? "да" : "нет")}; выгружать ЭЦП - {(unloadEds == true ? "да" : "нет")}.", "UnloadFiles");
          PsoLogger.Instance.Write($"=====================================================================================================================================", "UnloadFiles");

          int cntUnloadedFiles = 0;

          foreach (var item in selectedItems)
          {
            PsoLogger.Instance.Write($"Обработка ПСО {item} за {SelectedDepYear}", "UnloadFiles");

            // Read without tracking because nothing is changed during an unload.
            PSO_LIST_ITEM pso = context.PSO_LIST_ITEMS.AsNoTracking().FirstOrDefault(x => x.Id == item.Id);

            if (pso != null && pso.ActualXml != null)
            {
              // Loads the XML item again with file content and signatures, because the PSO query
              // above did not include them.
              PSO_XML_ITEM fileDb = context.PSO_XML_ITEMS.AsNoTracking().Include("IpoFile.FileContent").Include("IpoFile.Edses").Include("DocxFile.FileContent").Include("DocxFile.FileContent").FirstOrDefault(x => x.Id == pso.ActualXml.Id);

              // Each PSO gets its own subfolder, named from the row text and the XML document's
              // year.
              string pathToItem = Path.Combine(pathToUnload, string.Format("ПСО {0} за [{1}]", item, fileDb.Year));

              // UnloadData returns the number of files it wrote, and these are summed across PSOs.
              cntUnloadedFiles += FileUnloader.UnloadData(fileDb, pathToItem, unloadXML, unloadDocx, unloadEds);

              if (unloadXML) PsoLogger.Instance.Write($"Файл {fileDb.IpoFile.FullFileName} выгружен.", "UnloadFiles");

              // The docx is logged only when it was requested and exists.
              if (unloadDocx && fileDb.DocxFile != null) PsoLogger.Instance.Write($"Файл {fileDb.DocxFile.FullFileName} выгружен.", "UnloadFiles");
            }
            else
            {
              PsoLogger.Instance.Write($"Операция неприменима: {(pso == null ? "ПСО не найдено в БД." : "У ПСО нет актуального XML-документа.")}", "UnloadFiles");
            }

            PsoLogger.Instance.Write($"=====================================================================================================================================", "UnloadFiles");
          }

          PsoLogger.Instance.Write($"Операция выгрузки файлов ПСО завершена. Выгружено файлов {cntUnloadedFiles}.", "UnloadFiles");

          // The success figure is the file count from UnloadData, not the number of PSOs
          // processed, and the error and fail figures are always zero.
          OperationResultWindow dialog = new OperationResultWindow(Application.Current.MainWindow, ResultWindowKind.UnloadFiles,
            selectedItems.Count, cntUnloadedFiles, 0, 0);
          dialog.ShowDialog();
        }
      }
    }

    #endregion
  }
}
