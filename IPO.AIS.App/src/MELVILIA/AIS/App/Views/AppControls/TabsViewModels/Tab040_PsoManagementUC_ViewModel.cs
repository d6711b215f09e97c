/*
 * Drives a WPF tab that lists PSO records for one department and year, shows the delos attached to
 * the selected PSO, and runs batch operations on the PSOs whose IsSelected flag is checked.
 * RefreshPsosList queries IPOContext with a LinqKit predicate, keeps only PSOs in departments the
 * user has deposit rights to, and rebuilds Psos. It then restores the selection by id, and the
 * SelectedPso setter reloads Delos through RefreshDelosList. Filter text properties rebuild the
 * PsosView and DelosView filters without touching the database. Every operation opens its own
 * short-lived context and most end with RefreshPsosList. The batch operations count outcomes,
 * write to PsoLogger and show a result window.
 */
using EdCryptoW.CryptAPI.Avest;
using System.Threading.Tasks;
using EdExtensions;
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Views.AppWindows;
using MELVILIA.AIS.App.Views.AppWindows.OperationResultWindow;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.Loggers;
using SolteTia.CommonUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    /// <summary>
    /// Single view model behind the PSO management tab; department and year selection (Department,
    /// SelectedDepYear, departmentUpdated) come from DepartmentContainerVM, and IUpdate lets the
    /// host ask it to reload.
    /// </summary>
    public sealed class Tab040_PsoManagementUC_ViewModel : DepartmentContainerVM, IUpdate
    {
        /// <summary>
        /// Separator for both filter boxes: the text is split on it and a row passes if any
        /// non-empty part matches, so "12+draft" keeps rows containing either "12" or "draft".
        /// </summary>
        private const char delimiter = '+';

        /// <summary>
        /// Raised at the very end of RefreshPsosList, after the selection has been restored and the
        /// PSO view rebuilt, so subscribers see the final state.
        /// </summary>
        public Action ListUpdated;

        /// <summary>
        /// Id of the PSO that was selected when RefreshPsosList began; null means nothing was
        /// selected, and the first PSO is then picked. The initial 0 is overwritten on the first
        /// refresh.
        /// </summary>
        private int? _previousId = 0;

        private PsoViewModel _selectedPso;

        /// <summary>
        /// Sum of DocsCount over the delos currently in Delos, i.e. after the signature combo
        /// filter but before the text filter; shown in DelosGroupTitle.
        /// </summary>
        private int _docsCnt;

        private PsoDeloViewModel _selectedDelo;

        private string _psosFilterValue;

        private string _delosFilterValue;

        /// <summary>
        /// When false, RefreshPsosList adds !IsDeleted to the database predicate, so logically
        /// deleted PSOs are never loaded rather than just hidden.
        /// </summary>
        private bool showDeleted;

        /// <summary>
        /// PSO-level commands; the CanExecute predicates wired in the constructor all key off
        /// SelectedPso, not off the checked PSOs that the batch operations use.
        /// </summary>
        public ICommand CreatePsoCommand { get; }
        public ICommand EditPsoCommand { get; }
        public ICommand CreatePsoXmlCommand { get; }
        public ICommand CreatePsoDocxCommand { get; }
        public ICommand DeletePsoCommand { get; }
        public ICommand RefreshPsosListCommand { get; }
        public ICommand ViewPsoCommand { get; }
        public ICommand DeletePsoXmlCommand { get; }

        /// <summary>
        /// Delo-level commands acting on the SelectedPso's delos; the ones that change membership
        /// or order are disabled once the PSO has XML.
        /// </summary>
        public ICommand AddDelosToPsoCommand { get; }
        public ICommand RemoveDeloFromPsoCommand { get; }
        public ICommand ViewDeloDetailsCommand { get; }
        public ICommand RenumberDelosCommand { get; }
        public ICommand RefreshDelosListCommand { get; }

        /// <summary>
        /// Reorder the on-screen Delos collection only; nothing is stored until RenumberDelos turns
        /// that order into IndexInInventory values.
        /// </summary>
        public ICommand MoveUpDeloCommand { get; }
        public ICommand MoveDownDeloCommand { get; }

        /// <summary>
        /// Signature commands working over every checked PSO, with their own applicability checks
        /// per PSO inside the loop.
        /// </summary>
        public ICommand SignFilesCommand { get; }
        public ICommand CheckSignaturesCommand { get; }
        public ICommand DeleteSignatureCommand { get; }

        public ICommand UnloadFilesCommand { get; }

        /// <summary>
        /// Creates the two collections, captures the default view of Delos once, and wires every
        /// command with its CanExecute predicate; no data is loaded here, InitVM or a department
        /// change does that.
        /// </summary>
        public Tab040_PsoManagementUC_ViewModel() : base("Tab040_PsoManagementUC_ViewModel")
        {
            Psos = new ObservableCollection<PsoViewModel>();

            Delos = new ObservableCollection<PsoDeloViewModel>();

            // DelosView is bound to the Delos instance created just above; RefreshDelosCollection
            // only resets its filter, it never fetches a new view.
            DelosView = CollectionViewSource.GetDefaultView(Delos);

            RefreshPsosListCommand = new RelayCommand(() => { RefreshPsosList(); });

            CreatePsoCommand = new RelayCommand(() => CreatePso());
            EditPsoCommand = new RelayCommand(() => EditPso(), x => IsPsoSelected());
            // XML generation is offered only once per PSO: the predicate turns false as soon as
            // SelectedPso.HasXml is true.
            CreatePsoXmlCommand = new RelayCommand(() => CreatePsoXml(), x => IsPsoSelected() && !IsPsoSelectedGotXml());
            CreatePsoDocxCommand = new RelayCommand(() => CreatePsoDocx(), x => IsPsoSelected());
            // Deletion is allowed only while the PSO is still in status _000_ПСОСоздана, per
            // CanDeletePso.
            DeletePsoCommand = new RelayCommand(() => DeletePso(), x => CanDeletePso());
            ViewPsoCommand = new RelayCommand(() => ViewPso(), x => IsPsoSelected());
            DeletePsoXmlCommand = new RelayCommand(() => DeletePsoXml(), x => IsPsoSelected());

            // Adding, removing, renumbering and moving delos all require !IsPsoSelectedGotXml, so
            // the delo list of a PSO is frozen once its XML exists.
            AddDelosToPsoCommand = new RelayCommand(() => AddDelosToPso(), x => IsPsoSelected() && !IsPsoSelectedGotXml());
            RemoveDeloFromPsoCommand = new RelayCommand(() => RemoveDeloFromPso(), x => IsDeloSelected() && !IsPsoSelectedGotXml());
            ViewDeloDetailsCommand = new RelayCommand(() => ViewDeloDetails(), x => IsDeloSelected());
            RenumberDelosCommand = new RelayCommand(() => RenumberDelos(), x => CanRenumber() && !IsPsoSelectedGotXml());
            RefreshDelosListCommand = new RelayCommand(() => RefreshDelosList(), x => IsPsoSelected());

            MoveUpDeloCommand = new RelayCommand(() => MoveUpDelo(), x => CanMoveUp() && !IsPsoSelectedGotXml());
            MoveDownDeloCommand = new RelayCommand(() => MoveDownDelo(), x => CanMoveDown() && !IsPsoSelectedGotXml());

            // These four commands have no CanExecute predicate; each method returns early when no
            // PSO is checked.
            SignFilesCommand = new RelayCommand(() => SignFiles());
            CheckSignaturesCommand = new RelayCommand(() => CheckSignatures());
            DeleteSignatureCommand = new RelayCommand(() => DeleteSignatures());

            UnloadFilesCommand = new RelayCommand(() => UnloadFiles());

            // A department change from the base class reloads the PSO list for the new department.
            departmentUpdated += () => { RefreshPsosList(); };
        }

        /// <summary>
        /// Entry point for the first load; it only triggers RefreshPsosList, which also selects a
        /// PSO and loads its delos.
        /// </summary>
        public void InitVM()
        {
            RefreshPsosList();
        }

        #region -- PSOS --

        /// <summary>
        /// Counts all loaded PSOs in Psos, not only the ones passing the text filter in PsosView.
        /// </summary>
        public string PsosGroupTitle => string.Format("ПРИЁМО-СДАТОЧНЫЕ ОПИСИ [{0}]", Psos?.Count ?? 0);

        public ObservableCollection<PsoViewModel> Psos { get; set; }

        public ICollectionView PsosView { get; private set; }

        /// <summary>
        /// Changing the selection clears the delo text filter and reloads the delos from the
        /// database. Both steps run after SetPropertyCustom, so the delo view is refreshed twice:
        /// once by the DelosFilterValue setter and once at the end of RefreshDelosList.
        /// </summary>
        public PsoViewModel SelectedPso
        {
            get => _selectedPso;
            set
            {
                SetPropertyCustom(ref _selectedPso, value);
                DelosFilterValue = null;
                RefreshDelosList();
            }
        }

        private bool IsPsoSelected() => SelectedPso != null;
        /// <summary>
        /// HasXml is filled from ActualXml != null in RefreshPsosList, so this reflects the state
        /// at the last reload.
        /// </summary>
        private bool IsPsoSelectedGotXml() => SelectedPso != null && SelectedPso.HasXml;
        private bool CanDeletePso() => SelectedPso != null && SelectedPso.Status == PsoStatusKind._000_ПСОСоздана;

        /// <summary>
        /// Creates a new PSO. Without a current department it first asks for one; the selector may
        /// also change the year through the ref argument, which is written back to SelectedDepYear.
        /// If no department was chosen it stops. The list reloads only when the editor dialog
        /// returns true.
        /// </summary>
        private void CreatePso()
        {
            if (Department == null)
            {
                var curYear = SelectedDepYear;

                Department = ItemSelectorHelper.SelectDepartment(null, ref curYear);

                SelectedDepYear = curYear;
            }

            if (Department == null)
                return;

            var window = new PsoEditorWindow(AppMainWindow.Instance, Department, SelectedDepYear);
            if (window.ShowDialog() == true)
                RefreshPsosList();
        }

        /// <summary>
        /// Re-reads the PSO before editing because the on-screen list can be stale. It refuses when
        /// the row is gone, when it is marked IsDeleted, or when any check-in exists for it. It
        /// then takes its own check-in for the edit and releases it in finally, so the lock is
        /// dropped even if the editor throws.
        /// </summary>
        private void EditPso()
        {
            // проверить, не удалена ли ПСО
            using (var ctx = new IPOContext())
            {
                var pso = ctx.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == SelectedPso.Id);
                if (pso == null)
                {
                    DialogFactory.ShowInfo($"ПСО с индексом {SelectedPso.Number}' и признаком хранения '{SelectedPso.StoreAttribute.GetDescription()}' удалена физически другим пользователем.\r\n" +
                        $"Редактирование реквизитов ПСО невозможно. Обновите " +
                        $"список ПСО.",
                        "Информация");
                    return;
                }

                if (pso.IsDeleted)
                {
                    DialogFactory.ShowInfo($"ПСО с индексом {pso.NumberIndex}' и признаком хранения '{pso.StoreAttribute.GetDescription()}' удалена логически.\r\n" +
                       $"Редактирование реквизитов ПСО невозможно. Обновите " +
                       $"список ПСО.",
                       "Информация");
                    return;
                }

                // Any check-in row for this PSO id blocks editing, whoever owns it; the query does
                // not compare UserId with the current user.
                var existingCheckIn = ctx.CheckIns.FirstOrDefault(x => x.TargetType == CheckInTargetType.PsoId && x.TargetTypeID == SelectedPso.Id);
                if (existingCheckIn != null)
                {
                    // If the user row behind the check-in is missing, the null-conditional leaves
                    // the name empty in the message instead of throwing.
                    var existingUser = ctx.IPO_USERS.FirstOrDefault(x => x.Id == existingCheckIn.UserId)?.FIO;
                    DialogFactory.ShowInfo($"Пользователь '{existingUser}' уже работает с ПСО с индексом {pso.NumberIndex}' и признаком хранения '{pso.StoreAttribute.GetDescription()}'. Повторите выполнение операции позже.",
                        "Информация");
                    return;
                }
            }

            // The check-in is created after the read context is disposed, through the static
            // helper, and is paired with DeleteCheckIn in the finally block below.
            CheckIn.CreateCheckIn(SolteTia.Enums.OperationType.Редактирование_ПСО, SelectedPso.Id, CheckInTargetType.PsoId);
            try
            {
                PsoLogger.Instance.Write($"Пользователь изменяет ПСО '{SelectedPso.Number}'");

                // The editor receives the PSO's own DepDue, not the tab's current Department, so
                // editing works even when the tab shows all departments.
                var window = new PsoEditorWindow(AppMainWindow.Instance, SelectedPso.DepDue, SelectedPso);
                if (window.ShowDialog() == true)
                    RefreshPsosList();
            }
            catch { }
            finally { CheckIn.DeleteCheckIn(SelectedPso.Id, CheckInTargetType.PsoId); }
        }

        /// <summary>
        /// Opens the XML details window for SelectedPso. CheckPsoPhysicallyDeleted reports a
        /// missing row through PsoPhysicallyDeletedException, which is shown as a warning. PSOCount
        /// 0 means no XML yet and gives a warning instead of the window. The window is opened after
        /// the context is disposed, using only the id. RefreshPsosList runs on every path,
        /// including after errors.
        /// </summary>
        private void ViewPso()
        {
            var show = false;
            var psoId = -1;

            // Collecting show and psoId inside the using block and opening the window afterwards
            // keeps the database context closed while the modal window is up.
            try
            {
                using (var ctx = new IPOContext())
                {
                    var pso = ctx.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == SelectedPso.Id);

                    PsoBaseLogic.CheckPsoPhysicallyDeleted(pso, SelectedPso.Number, SelectedPso.StoreAttributeName);

                    if (pso.PSOCount == 0)
                    {
                        DialogFactory.ShowWarning($"Для ПСО с индексом '{pso.NumberIndex}' и признаком хранения '{pso.StoreAttribute.GetDescription()}' еще не сформирован xml. Просмотр реквизитов XML для ПСО невозможен.",
                            "Предупреждение");
                    }
                    else
                    {
                        show = true;
                        psoId = pso.Id;
                    }
                }

                if (show)
                {
                    var window = new PsoViewDetailsWindow(psoId);
                    window.ShowDialog();
                }
            }
            catch (PsoPhysicallyDeletedException ex) { DialogFactory.ShowWarning(ex.Message, "Предупреждение"); }
            catch (Exception ex) { DialogFactory.ShowError(ex.Message); }

            RefreshPsosList();
        }

        /// <summary>
        /// Works on the checked PSOs, not on SelectedPso: one checked PSO goes through
        /// DeletePsoXmlOne, several through DeletePsoXmlMany in one controller call. With none
        /// checked, nothing is deleted but the list still reloads.
        /// </summary>
        private void DeletePsoXml()
        {
            try
            {
                var selectedPsos = Psos
                    .Where(x => x.IsSelected)
                    .ToList();

                if (selectedPsos.Count == 1)
                {
                    DeletePsoXmlOne(selectedPsos[0].Id);
                }

                if (selectedPsos.Count > 1)
                {
                    DeletePsoXmlMany(selectedPsos.Select(x => x.Id).ToArray());
                }

                RefreshPsosList();
            }
            catch (Exception ex) { DialogFactory.ShowError(ex.Message); }
        }

        /// <summary>
        /// Looks up the actual XML id in a throwaway context and hands both ids to
        /// PsoXmlController.DeleteOne. A PSO without actual XML only gets a log line and a message
        /// box.
        /// </summary>
        private void DeletePsoXmlOne(int psoId)
        {
            int? actualPsoXmlId;
            using (var ctx = new IPOContext())
            { actualPsoXmlId = ctx.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == psoId)?.ActualXml?.Id; }

            if (actualPsoXmlId != null)
            {
                PsoXmlController.DeleteOne(psoId, actualPsoXmlId.Value);
                RefreshPsosList();
            }
            else
            {
                PsoLogger.Instance.Write($"В ПСО нет актуального ХML-документа. Удаление ХML-документа невозможно");
                // The message text is built from SelectedPso's number and store attribute, not
                // from the PSO passed in as psoId.
                System.Windows.MessageBox.Show($"Удаление XML-документа для ПСО невозможно, так как в ПСО с индексом {SelectedPso.Number} и признаком хранения {SelectedPso.StoreAttribute.GetDescription()} нет актуального XML-документа.", "Удаление XML-документа для ПСО", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// Builds a PSO id to actual-XML id map for one DeleteMany call; PSOs that are missing or
        /// have no actual XML are left out without a message. If the map ends up empty, an
        /// information box is shown instead.
        /// </summary>
        private void DeletePsoXmlMany(int[] psosIds)
        {
            var dict = new Dictionary<int, int>();
            using (var ctx = new IPOContext())
            {
                foreach (var psoId in psosIds)
                {
                    var xmlId = ctx.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == psoId)?.ActualXml?.Id;
                    if (xmlId != null) dict.Add(psoId, xmlId.Value);
                }
            }

            if (dict.Count != 0) PsoXmlController.DeleteMany(dict);
            else System.Windows.MessageBox.Show("Не найдено объектов для удаления.", "Удаление XML-документа для ПСО", MessageBoxButton.OK, MessageBoxImage.Information);
        }






        /// <summary>
        /// Generates the XML for SelectedPso from the creation window. All form values are copied
        /// into locals after the dialog closes, and PsoXmlController.Create does the work. The list
        /// reloads only when Create returns true. Exceptions are reported by their root message.
        /// </summary>
        private void CreatePsoXml()
        {
            var window = new PsoXmlCreationWindow(SelectedPso.Id);
            try
            {
                if (window.ShowDialog() == true)
                {
                    var psoId = SelectedPso.Id;
                    var psoNumber = SelectedPso.Number;
                    var psoStoreAttrName = SelectedPso.StoreAttributeName;
                    var formNumIdx = window.noNumComboBox.SelectedIndex;
                    var formSostFio = window.sostFioTextBox.Text;
                    var formSostPos = window.sostPosTextBox.Text;
                    var formIsSign = window.doSignComboBox.IsChecked.Value;
                    // The certificate thumbprint is carried in the text box Tag; the
                    // null-conditional gives null when no certificate was picked, while the Text
                    // holds the human-readable description.
                    var formDefCertThumb = window.certTextBox.Tag?.ToString();
                    var formDefCertDesc = window.certTextBox.Text;
                    var formUtvrFio = window.utvrFioTextBox.Text;
                    var formUtvrPos = window.utvrPosTextBox.Text;
                    var passNoteInAis = window.passNoteInAisCheckBox.IsChecked.Value;
                    var createDocx = window.createDocxCheckBox.IsChecked.Value;
                    if (PsoXmlController.Create(psoId, psoNumber, psoStoreAttrName,
                         formNumIdx, formSostFio, formSostPos, formIsSign, formDefCertThumb, formDefCertDesc, formUtvrFio, formUtvrPos, passNoteInAis, createDocx))
                    {
                        RefreshPsosList();
                    }
                }
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.GetRootMessage());
            }
        }



        /// <summary>
        /// Builds a .docx for the actual XML of every checked PSO in one shared context. Each PSO
        /// ends up in one of three counters: cFail when CanCreateDocx rejects it, cException when
        /// anything throws, and cSuccess otherwise. Each success is saved on its own, so earlier
        /// results stay stored when a later PSO fails. The counts feed the result window, whose
        /// total is ps.Count.
        /// </summary>
        private void CreatePsoDocx()
        {
            var ps = Psos.Where(x => x.IsSelected).ToList();
            if (ps.Count == 0) return;

            using (var ctx = new IPOContext())
            {
                int cSuccess = 0, cFail = 0, cException = 0;

                // The blank lines and the version and user header separate this batch from earlier
                // entries in the shared PSO log.
                PsoLogger.Instance.Write("\r\n");
                PsoLogger.Instance.Write("");
                PsoLogger.Instance.Write($"Операция формирования ПСО в формате .docx. Выделено ПСО: {ps.Count}");
                PsoLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}");

                foreach (var p in ps)
                {
                    PsoLogger.Instance.Write("==========================================================================================================================");
                    PsoLogger.Instance.Write($"Формирование .docx файла для актуального XML-документа для ПСО - {p}");
                    try
                    {
                        // The two Include paths load the actual XML's DocxFile and IpoFile in the
                        // same query, because both CanCreateDocx and CreateDocxForPSO read them.
                        var pso = ctx.PSO_LIST_ITEMS.Include("ActualXml.DocxFile").Include("ActualXml.IpoFile").FirstOrDefault(x => x.Id == p.Id);
                        if (!ObjectsCreator.CanCreateDocx(pso, out var chkMsg))
                        {
                            PsoLogger.Instance.Write(chkMsg);
                            PsoLogger.Instance.Write("Операция формирования неприменима.");
                            ++cFail;
                            continue;
                        }

                        PsoLogger.Instance.Write($"Формирование .docx файла для актуального XML-документа для ПСО {pso.ActualXml.NumberIndex} за {pso.ActualXml.Year} год с признаком хранения {pso.ActualXml.StoreAttribute.GetDescription()}");
                        var depIpoFile = ObjectsCreator.CreateDocxForPSO(ctx, pso.ActualXml);
                        // Attaching the new file to ActualXml.DocxFile and saving right away
                        // commits this PSO before the loop moves on.
                        pso.ActualXml.DocxFile = depIpoFile;
                        ctx.SaveChanges();

                        PsoLogger.Instance.Write("Файл в формате .docx создан.");
                        ++cSuccess;
                    }
                    catch (Exception ex)
                    {
                        ++cException;

                        PsoLogger.Instance.Write(ex.ToString());
                        PsoLogger.Instance.Write("Файл в формате .docx не создан.");
                        continue;
                    }
                    finally { CheckIn.DeleteCheckIn(p.Id, CheckInTargetType.PsoId); }
                }

                var wnd = new OperationResultWindow(System.Windows.Application.Current.MainWindow,
                                            ResultWindowKind.СозданиеDocxПСО,
                                            ps.Count,
                                            cSuccess,
                                            cException,
                                            cFail,
                                            LoggerType.Pso);
                wnd.ShowDialog();
            }
        }

        /// <summary>
        /// Physically removes SelectedPso together with its actual XML chain. The removal goes from
        /// the leaves up: signatures, file content, file, XML record, then the PSO. Everything is
        /// committed with a single SaveChanges, so either all of it is stored or none is. Only the
        /// actual XML's files are removed explicitly.
        /// </summary>
        private void DeletePso()
        {
            try
            {
                if (SelectedPso == null)
                    return;

                using (var ctx = new IPOContext())
                {
                    var pso = ctx.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);

                    if (pso?.ActualXml?.IpoFile?.Edses != null)
                        ctx.IPO_FILES_EDSES.RemoveRange(pso.ActualXml.IpoFile.Edses);
                    if (pso?.ActualXml?.IpoFile?.FileContent != null)
                        ctx.IPO_FILES_CONTENTS.Remove(pso.ActualXml.IpoFile.FileContent);
                    if (pso?.ActualXml?.IpoFile != null)
                        ctx.IPO_FILES.Remove(pso.ActualXml.IpoFile);
                    if (pso?.ActualXml != null)
                        ctx.PSO_XML_ITEMS.Remove(pso.ActualXml);

                    ctx.PSO_LIST_ITEMS.Remove(pso);
                    ctx.SaveChanges();

                    // The log line reads SelectedPso after the save, which still holds the removed
                    // PSO because the list has not been reloaded yet.
                    PsoLogger.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Удалена ПСО: {SelectedPso.Title} с индексом {SelectedPso.Number} за {SelectedPso.Year} год с признаком хранения {SelectedPso.StoreAttribute.GetDescription()}");

                    RefreshPsosList();
                }
            }
            catch (Exception ex) { DialogFactory.ShowError(ex.Message); }
        }


        #endregion -- PSOS --

        #region -- DELOS in PSO --

        /// <summary>
        /// Counts the delos after the signature combo filter, and DocsCnt sums their documents; the
        /// text filter does not change either number.
        /// </summary>
        public string DelosGroupTitle => string.Format("ДЕЛА [{0}]; ВСЕГО ДОКУМЕНТОВ [{1}]", Delos?.Count ?? 0, DocsCnt);

        public int DocsCnt
        {
            get => _docsCnt;
            set => SetPropertyCustom(ref _docsCnt, value);
        }

        public ObservableCollection<PsoDeloViewModel> Delos { get; set; }

        public ICollectionView DelosView { get; private set; }

        public PsoDeloViewModel SelectedDelo
        {
            get => _selectedDelo; set => SetPropertyCustom(ref _selectedDelo, value);
        }

        /// <summary>
        /// Setting the text rebuilds the PSO view filter in memory; no database query is made.
        /// </summary>
        public string PsosFilterValue
        {
            get => _psosFilterValue;
            set
            {
                SetPropertyCustom(ref _psosFilterValue, value);
                RefreshPsosCollection();
            }
        }

        /// <summary>
        /// Same as PsosFilterValue but for delos; the SelectedPso setter resets it to null so a new
        /// PSO starts unfiltered.
        /// </summary>
        public string DelosFilterValue
        {
            get => _delosFilterValue;
            set
            {

                SetPropertyCustom(ref _delosFilterValue, value);
                RefreshDelosCollection();
            }
        }

        /// <summary>
        /// Uses a plain field and OnPropertyChanged, then reloads from the database, because
        /// deleted PSOs are excluded in the query and a view filter could not bring them back.
        /// </summary>
        public bool ShowDeleted
        {
            get => showDeleted;
            set
            {
                showDeleted = value;
                OnPropertyChanged();
                RefreshPsosList();
            }
        }

        /// <summary>
        /// Signature filter for delos, applied in RefreshDelosList: 0 keeps all, 1 keeps delos with
        /// both ActualInnInv and SignDate, and 2 keeps those missing either one. Any other value
        /// matches no case, so Delos stays empty.
        /// </summary>
        private int _delosComboFilterEcp = 0;
        public int DelosComboFilterEcp
        {
            get => _delosComboFilterEcp;
            set
            {
                SetPropertyCustom(ref _delosComboFilterEcp, value);
                RefreshDelosList();
            }
        }

        /// <summary>
        /// Renumbering needs at least one delo on screen, because RenumberDelos takes its order
        /// from Delos.
        /// </summary>
        private bool CanRenumber()
        {
            return SelectedPso != null && Delos.Count > 0;
        }
        private bool IsDeloSelected()
        {
            return SelectedDelo != null;
        }
        /// <summary>
        /// Moving up needs a predecessor, so the first row (index 0) cannot move up.
        /// </summary>
        private bool CanMoveUp()
        {
            return SelectedDelo != null && (Delos.IndexOf(SelectedDelo) > 0);
        }
        /// <summary>
        /// For three delos, selecting index 2 gives 2 &lt; 2, which is false, so the last row
        /// cannot move down.
        /// </summary>
        private bool CanMoveDown()
        {
            return SelectedDelo != null && (Delos.IndexOf(SelectedDelo) < Delos.Count - 1);
        }

        /// <summary>
        /// Reloads Delos for SelectedPso. It clears first, so with no PSO the list stays empty and
        /// DocsCnt keeps its previous value. The PSO's delos are sorted by IndexInInventory, then
        /// NumberIndex, then OpenTs, which is the order RenumberDelos starts from. Each delo passes
        /// through the signature combo filter and becomes a PsoDeloViewModel. Afterwards DocsCnt
        /// and the title are updated and the text filter is reapplied.
        /// </summary>
        public void RefreshDelosList()
        {
            Delos.Clear();

            if (SelectedPso == null)
                return;

            using (var ctx = new IPOContext())
            {
                // First requires the PSO row to exist; if another user removed it, this throws
                // instead of returning an empty list.
                var pso = ctx.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);

                var delos = pso.Delos
                    .OrderBy(x => x.IndexInInventory)
                    .ThenBy(x => x.NumberIndex)
                    .ThenBy(x => x.OpenTs)
                    .ToList();

                foreach (var delo in delos)
                {
                    // Collects the language codes of every document in the delo's current actual
                    // XML. For documents with codes [ru, be] and [ru], the list passed on below
                    // becomes ["be", "ru"] after Distinct and OrderBy; with no CurrentActualXml it
                    // is empty.
                    var l = delo.CurrentActualXml?.DocXmls.Select(x => x.DocLang).ToList();
                    var docsLangs = new List<string>();
                    l?.ForEach(x => docsLangs.AddRange(x.Select(y => y.Code)));

                    var addDelo = false;
                    switch (DelosComboFilterEcp)
                    {
                        case 0: addDelo = true; break;
                        case 1: addDelo = delo.ActualInnInv != null && delo.SignDate != null; break;
                        case 2: addDelo = delo.ActualInnInv == null || delo.SignDate == null; break;
                    }

                    if (addDelo)
                    {
                        // Missing BeginAkDocsTs and EndAkDocsTs are replaced with DateTime.Now, so
                        // the view model always gets a date.
                        Delos.Add(new PsoDeloViewModel(
                            delo.Id,
                            delo.IndexInInventory,
                            delo.NumberIndex,
                            delo.Title,
                            delo.OpenTs,
                            delo.ClosedTs,
                            delo.Status,
                            delo.StatusDate,
                            delo.AmountED,
                            delo.VolumeED,
                            delo.StorageTime,
                            delo.Note,
                            delo.AIS_akIndex,
                            delo.BeginAkDocsTs ?? DateTime.Now,
                            delo.EndAkDocsTs ?? DateTime.Now,
                            delo.StorageComment,
                            delo.StorageArticle,
                            delo.SubdivisionCode,
                            delo.Description,
                            docsLangs.Distinct().OrderBy(x => x).ToArray()));
                    }
                }
            }

            // Summed over what the signature filter let in, before the text filter is applied.
            DocsCnt = Delos.Sum(x => x.DocsCount);

            // Delos and DelosGroupTitle are raised by hand because adding items to the collection
            // does not notify these computed properties.
            OnPropertyChanged("Delos");
            OnPropertyChanged("DelosGroupTitle");

            RefreshDelosCollection();
        }

        /// <summary>
        /// Reapplies the delo text filter, refreshes the view and moves the current item to the
        /// first visible row.
        /// </summary>
        private void RefreshDelosCollection()
        {
            DelosView.Filter = new Predicate<object>(DelosContainsFilter);

            DelosView.Refresh();

            DelosView.MoveCurrentToFirst();

            OnPropertyChanged("DelosView");
        }


        /// <summary>
        /// Filter predicate for DelosView. An empty filter or a non-delo item always passes.
        /// Otherwise the text is split on '+', empty parts are skipped, and the row passes if any
        /// part occurs case-insensitively in Index, Title, Notes or StatusStr. With "05+draft", a
        /// delo whose Index contains "05" passes even if nothing else matches. Unlike the PSO
        /// filter, the text is not trimmed, so spaces around a part stay in the search string.
        /// </summary>
        public bool DelosContainsFilter(object target)
        {
            if (!string.IsNullOrEmpty(DelosFilterValue) && target is PsoDeloViewModel delo)
            {
                var arr = DelosFilterValue.Split(delimiter);
                foreach (var item in arr.Where(x => x.Length > 0))
                {
                    if (!string.IsNullOrEmpty(delo.Index) && delo.Index.ContainsIgnoreCase(item))
                        return true;
                    if (!string.IsNullOrEmpty(delo.Title) && delo.Title.ContainsIgnoreCase(item))
                        return true;
                    if (!string.IsNullOrEmpty(delo.Notes) && delo.Notes.ContainsIgnoreCase(item))
                        return true;
                    if (delo.StatusStr.ContainsIgnoreCase(item))
                        return true;
                }

                return false;
            }

            return true;
        }

        #endregion -- DELOS in PSO --

        /// <summary>
        /// Rebuilds Psos from the database and then restores the previous selection by id. The
        /// predicate always restricts the year, restricts the department when one is set, and
        /// excludes IsDeleted rows unless ShowDeleted is on. Setting SelectedPso at the end reloads
        /// the delos, after which the PSO view and ListUpdated follow.
        /// </summary>
        public void RefreshPsosList()
        {
            if (SelectedPso != null)
                _previousId = SelectedPso.Id;
            else
                _previousId = null;

            Psos.Clear();

            // The predicate starts from x => true so the optional And clauses can be appended one
            // by one.
            var filterPso = LinqKit.PredicateBuilder.New<PSO_LIST_ITEM>(x => true);
            filterPso = filterPso.And(x => x.Year == SelectedDepYear);
            if (Department != null)
                filterPso = filterPso.And(x => x.DepDue == Department.DUE);
            if (!ShowDeleted)
                filterPso = filterPso.And(x => !x.IsDeleted);

            // A read-only context is enough here because nothing in this method is saved.
            using (var ctx = new IPOContext(ContextHistoryKind.OnlyReading))
            {
                // The PSO query is run first. Then the departments with deposit right are fetched
                // by running the async API call on the thread pool and blocking for the result.
                // Running it there keeps the awaits off the UI synchronization context, so the
                // blocking wait does not deadlock.
                var psos =
                    ctx.PSO_LIST_ITEMS.Where(filterPso)
                    .ToList();

                // фильтруем по отделам в сессии текущего пользователя
                var localInnerDeps = Task.Run(() => ApiQueriesCustom.GetDepartmentsByDepositRightAsync()).GetAwaiter().GetResult();
                foreach (var pso in psos)
                {
                    // фильтруем ПСО только в тех отделах, к которым у текущего пользователя есть доступ
                    if (!localInnerDeps.Any(x => x.DUE == pso.DepDue))
                        continue;

                    // cur is null when there is no actual XML or file, so signedByCreator is true
                    // only when the actual XML file has at least one signature of any kind.
                    var cur = pso.ActualXml?.IpoFile?.EdsCount;
                    var signedByCreator = (cur != null) && (cur > 0);

                    // Fill copies the entity's columns into the row model; pso.Delos.Count is read
                    // here, so the delo count is the one stored at load time.
                    var ps = new PsoViewModel();
                    ps.Fill(pso.Id, pso.IsDeleted,
                        pso.NumberIndex,
                        pso.Title,
                        pso.StoreAttribute,
                        null,
                        pso.Status,
                        pso.StatusDate,
                        pso.Delos.Count,
                        pso.BeginDeloNumber,
                        pso.EndDeloNumber,
                        pso.ActualXml != null,
                        signedByCreator,
                        pso.AIS_invIndex,
                        pso.RequestId,
                        pso.SostavilFIO,
                        pso.SostavilPos,
                        pso.SostavilEdsDat,
                        pso.UtverdilFIO,
                        pso.UtverdilPos,
                        pso.UtverdilEdsDat,
                        pso.IsDeleted,
                        pso.IsProtected,
                        pso.SentProgressValue,
                        pso.SentProgressValue,
                        pso.Note,
                        pso.DepDue,
                        pso.DepName,
                        pso.Year);
                    Psos.Add(ps);
                }
            }

            // Clearing and refilling Psos does not notify these computed or bound properties, so
            // they are raised by hand.
            OnPropertyChanged("Psos");
            OnPropertyChanged("PsosGroupTitle");

            // Reset before restoring the selection: if the SelectedPso set below is null,
            // RefreshDelosList returns early without touching DocsCnt, and this keeps the title
            // from showing the old count.
            DocsCnt = 0;
            OnPropertyChanged("DelosGroupTitle");

            // восстановить ранее выбранный элемент
            if (_previousId != null)
                SelectedPso = Psos.FirstOrDefault(x => x.Id == _previousId);
            else
                SelectedPso = Psos.FirstOrDefault();

            RefreshPsosCollection();

            ListUpdated?.Invoke();
        }

        /// <summary>
        /// Assigns PsosView here, so it is null until the first call from RefreshPsosList or from
        /// the PsosFilterValue setter. Then it sets the text filter, refreshes and moves the
        /// current item to the first visible row.
        /// </summary>
        private void RefreshPsosCollection()
        {
            PsosView = CollectionViewSource.GetDefaultView(Psos);

            PsosView.Filter = new Predicate<object>(PsoContainsFilter);

            PsosView.Refresh();

            PsosView.MoveCurrentToFirst();

            OnPropertyChanged("PsosView");
        }

        /// <summary>
        /// Filter predicate for PsosView, with the same rules as the delo filter but on a trimmed
        /// text. A row passes if any '+'-separated part occurs case-insensitively in Number, Title,
        /// StatusStr, SostavilFIO or UtverdilPos. Only the last two fields are checked for empty
        /// values first.
        /// </summary>
        public bool PsoContainsFilter(object target)
        {
            if (!string.IsNullOrEmpty(PsosFilterValue) && target is PsoViewModel pso)
            {
                var arr = PsosFilterValue.Trim().Split(delimiter);
                foreach (var item in arr.Where(x => x.Length > 0))
                {
                    if (pso.Number.ToString().ContainsIgnoreCase(item))
                        return true;
                    if (pso.Title.ContainsIgnoreCase(item))
                        return true;
                    if (pso.StatusStr.ContainsIgnoreCase(item))
                        return true;
                    if (!string.IsNullOrEmpty(pso.SostavilFIO) && pso.SostavilFIO.ContainsIgnoreCase(item))
                        return true;
                    if (!string.IsNullOrEmpty(pso.UtverdilPos) && pso.UtverdilPos.ContainsIgnoreCase(item))
                        return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Attaches delos to SelectedPso. First it counts the delos of the PSO's department that
        /// have the same store attribute and were closed in the selected year; if there are none it
        /// shows a message and stops. Then the picker window returns the checked ids.
        /// </summary>
        private void AddDelosToPso()
        {
            if (SelectedPso == null)
                return;

            using (var ctx = new IPOContext())
            {
                // если дел с хранением нет, то сообщение и выход
                var delosList = ctx.DELO_LIST_ITEMS
                    .Where(x => x.DUE == SelectedPso.DepDue && x.StoreAttribute == SelectedPso.StoreAttribute && x.ClosedTs.Year == SelectedDepYear)
                    .Select(x => x.Id)
                    .Count();
                if (delosList == 0)
                {
                    DialogFactory.ShowInfo($"Дела с признаком хранения '{SelectedPso.StoreAttribute.GetDescription()}' отсутствуют.",
                        "Информация");
                    return;
                }
            }

            var window = new SelectDelosForPsoWindow(AppMainWindow.Instance, SelectedPso.DepDue, SelectedDepYear, SelectedPso.StoreAttribute);
            if (window.ShowDialog() == true)
            {
                using (var ctx = new IPOContext())
                {
                    // Each picked delo gets its IndexInInventory cleared and is linked to the PSO.
                    // New delos are therefore unnumbered until RenumberDelos runs. The first save
                    // commits the links; CalculateEndNumber then works on them and a second save
                    // stores its result.
                    var currPso = ctx.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);

                    var delos = new List<string>();
                    foreach (var id in window.CheckedDelosIds)
                    {
                        var currDelo = ctx.DELO_LIST_ITEMS.FirstOrDefault(x => x.Id == id);
                        currDelo.IndexInInventory = null;
                        currDelo.Pso = currPso;

                        delos.Add(currDelo.NumberIndex);
                    }

                    ctx.SaveChanges();

                    PsoLogger.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Добавил дела '{string.Join("; ", delos)}' в ПСО '{SelectedPso.Number}' за '{SelectedPso.Year}' год с признаком хранения '{SelectedPso.StoreAttribute.GetDescription()}'");

                    currPso.CalculateEndNumber();
                    ctx.SaveChanges();
                }

                RefreshPsosList();
            }
        }

        /// <summary>
        /// Detaches SelectedDelo from the PSO and recalculates the PSO's end number. If the PSO
        /// still has an EndDeloNumber, RenumberDelos runs. Delos still holds the removed delo at
        /// that point, but since the PSO's delos are re-read from the database, that id matches
        /// nothing and takes no number.
        /// </summary>
        private void RemoveDeloFromPso()
        {
            if (SelectedDelo == null)
                return;

            using (var ctx = new IPOContext())
            {
                // The Pso reference is loaded with Include so that setting it to null is tracked
                // by the context as a change to the foreign key.
                var currDelo = ctx.DELO_LIST_ITEMS.Include("Pso").First(x => x.Id == SelectedDelo.Id);

                currDelo.Pso = null;

                ctx.SaveChanges();

                PsoLogger.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Удалил дело {currDelo.NumberIndex} из ПСО {SelectedPso.Number} за {SelectedPso.Year} год с признаком хранения {SelectedPso.StoreAttribute.GetDescription()}");

                var currPso = ctx.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
                currPso.CalculateEndNumber();
                ctx.SaveChanges();

                if (currPso.EndDeloNumber != null)
                    RenumberDelos();
            }

            RefreshPsosList();

        }

        /// <summary>
        /// Opens the details window for SelectedDelo. It opens only if GetDeloById returns a model;
        /// a failed lookup has already shown its error there.
        /// </summary>
        private void ViewDeloDetails()
        {
            if (SelectedDelo == null)
                return;

            var delo = GetDeloById(SelectedDelo.Id);

            if (delo != null)
            {
                var title = "Просмотр ревизитов дела: " + delo.DeloIndex + $" «{delo.Title}»";
                var window = new DeloDetailsWindow(AppMainWindow.Instance, delo.ISN, title);
                window.ShowDialog();
            }
        }

        /// <summary>
        /// Loads the delo and wraps ISN, NumberIndex and Title in a DeloListItemVM. If the row is
        /// missing, the null dereference is caught like any other error: the root message is shown
        /// and null is returned.
        /// </summary>
        private DeloListItemVM GetDeloById(int id)
        {
            DeloListItemVM deloVm = null;
            try
            {
                using (var ctx = new IPOContext())
                {
                    var delo = ctx.DELO_LIST_ITEMS.FirstOrDefault(x => x.Id == id);

                    deloVm = new DeloListItemVM(delo.ISN, delo.NumberIndex, delo.Title);
                }
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.GetRootMessage());
            }

            return deloVm;
        }

        /// <summary>
        /// Writes consecutive IndexInInventory values starting at the PSO's BeginDeloNumber. For
        /// example, with Begin 5, Delos on screen in the order [B, A] and delo C hidden by the
        /// combo filter, B gets 5, A gets 6, C gets 7, and EndDeloNumber becomes 7.
        /// CalculateEndNumber then runs after the first save and its result is stored by a second
        /// save.
        /// </summary>
        private void RenumberDelos()
        {
            if (SelectedPso == null)
                return;

            using (var ctx = new IPOContext())
            {
                var currPso = ctx.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);

                var indexInInventory = currPso.BeginDeloNumber;

                var delos = currPso.Delos
                    .OrderBy(x => x.IndexInInventory)
                    .ThenBy(x => x.NumberIndex)
                    .ThenBy(x => x.OpenTs)
                    .ToList();

                // The order comes from the on-screen Delos collection, not from the database sort
                // above, so moves made with MoveUpDelo/MoveDownDelo are what get saved as numbers.
                // Cases hidden by the signature combo filter are not in Delos; they are numbered
                // after the shown cases, in their stored order.
                var ids = Delos.Select(x => x.Id).ToList();
                foreach (var id in ids)
                {
                    foreach (var delo in delos)
                    {
                        if (delo.Id == id)
                        {
                            delo.IndexInInventory = indexInInventory;

                            indexInInventory++;
                        }
                    }
                }

                foreach (var delo in delos.Where(x => !ids.Contains(x.Id)))
                {
                    delo.IndexInInventory = indexInInventory;

                    indexInInventory++;
                }

                // After the loops indexInInventory is one past the last number given, so
                // subtracting one gives the last number used.
                currPso.EndDeloNumber = indexInInventory - 1;

                ctx.SaveChanges();

                currPso.CalculateEndNumber();
                ctx.SaveChanges();

                // Logged only after both saves have succeeded; any exception before this point
                // propagates out of the command.
                PsoLogger.Instance.Write($"{DatabaseLogic.CurrentUser.FIO}: Перенумеровал дела в ПСО {SelectedPso.Number} за {SelectedPso.Year} год с признаком хранения {SelectedPso.StoreAttribute.GetDescription()}");
            }

            RefreshPsosList();
        }

        /// <summary>
        /// Swaps SelectedDelo with the row above it in Delos only; the database is untouched until
        /// RenumberDelos. For [A, B, C] with B selected, the result is [B, A, C], and B at index 0
        /// now disables Move Up. The item is re-selected by id so SelectedDelo refers to it again
        /// after the two indexer replacements.
        /// </summary>
        private void MoveUpDelo()
        {
            if (SelectedDelo == null)
                return;

            var selectedId = SelectedDelo.Id;

            var i = Delos.IndexOf(SelectedDelo);
            var t = Delos[i];
            Delos[i] = Delos[i - 1];
            Delos[i - 1] = t;

            OnPropertyChanged("Delos");

            SelectedDelo = Delos.First(x => x.Id == selectedId);
        }

        /// <summary>
        /// Mirror of MoveUpDelo: swaps with the row below. CanMoveDown keeps i + 1 within the list.
        /// </summary>
        private void MoveDownDelo()
        {
            if (SelectedDelo == null)
                return;

            var selectedId = SelectedDelo.Id;

            var i = Delos.IndexOf(SelectedDelo);
            var t = Delos[i];
            Delos[i] = Delos[i + 1];
            Delos[i + 1] = t;

            OnPropertyChanged("Delos");

            SelectedDelo = Delos.First(x => x.Id == selectedId);
        }

        /// <summary>
        /// IUpdate hook: refreshes the department data from the base class first, so the reload
        /// that follows filters by the current department.
        /// </summary>
        public void Update()
        {
            RefreshDepartment();
            RefreshPsosList();
        }

        /// <summary>
        /// Signs the actual XML of every checked PSO with one certificate and signature kind. The
        /// signature dialog is pre-filled with the signer names of the first checked PSO. For each
        /// PSO, CheckForSignOperation decides whether signing applies. The XML content is written
        /// to a temp file and signed, and on success the signature is stored and the status set to
        /// _020_XmlДляПСОПодпЭЦП. Outcomes go to cSuccess, cFail and cException.
        /// </summary>
        private void SignFiles()
        {
            using (var ctx = new IPOContext())
            {
                var checks = Psos.Where(x => x.IsSelected).ToList();
                if (checks.Count == 0) return;

                var selSignWnd = new SelectSignature(true,
                    checks.FirstOrDefault().SostavilFIO,
                    checks.FirstOrDefault().SostavilPos,
                    checks.FirstOrDefault().UtverdilFIO,
                    checks.FirstOrDefault().UtverdilPos);
                if (selSignWnd.ShowDialog() == true)
                {
                    EdsTypeKind selectedKind = selSignWnd.EdsType;
                    var selectedCert = selSignWnd.CertForEds;
                    var signerFio = selSignWnd.SignerFio;
                    var signerPosition = selSignWnd.SignerPosition;

                    int cSuccess = 0, cFail = 0, cException = 0;

                    PsoLogger.Instance.Write("\r\n");
                    PsoLogger.Instance.Write("");
                    PsoLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}");
                    PsoLogger.Instance.Write($"Операция подписания XML-документов для ПСО. Выделено ПСО: {checks.Count}");
                    PsoLogger.Instance.Write($"Выбран тип ЭЦП: {(selectedKind == EdsTypeKind.CreatorEds ? EdsTypeKind.CreatorEds.GetDescription() : EdsTypeKind.ApproverEds.GetDescription())}; ФИО - {signerFio}; должность - {signerPosition}");
                    PsoLogger.Instance.Write($"Выбран СОК: {selectedCert.Subject}");
                    PsoLogger.Instance.Write("==========================================================================================");

                    foreach (var c in checks)
                    {
                        try
                        {
                            // Loaded without tracking, with signatures and file content; the
                            // status change is therefore made through ChangePsoStatus in a
                            // separate context, not through this entity.
                            var pso = ctx.PSO_LIST_ITEMS.AsNoTracking().Include("ActualXml.IpoFile.Edses")
                                .Include("ActualXml.IpoFile.FileContent").FirstOrDefault(x => x.Id == c.Id);

                            PsoLogger.Instance.Write($"Подписание ЭЦП XML-документа для ПСО с индексом {c.Number} с признаком хранения {c.StoreAttributeCode} за {pso.ActualXml?.Year} год.");

                            // The temp folder is emptied before each PSO, so the file written
                            // below is the only one this step leaves there.
                            FileUnloader.ClearTempFolder();

                            var checkOp = false;
                            CheckSignatureResultMessage cMsg;
                            // The two signature kinds call the same check with the two boolean
                            // flags swapped.
                            if (selectedKind == EdsTypeKind.CreatorEds)
                            {
                                checkOp = SignaturesHelper.CheckForSignOperation(
                                    pso,
                                    SignatureCheckType.ПодписаниеXmlПСО,
                                    false, true, out cMsg);
                            }
                            else
                            {
                                checkOp = SignaturesHelper.CheckForSignOperation(
                                    pso,
                                    SignatureCheckType.ПодписаниеXmlПСО,
                                    true, false, out cMsg);
                            }

                            if (!checkOp)
                            {
                                PsoLogger.Instance.Write($"Операция неприменима: {cMsg.Message}");
                                ++cFail;

                                continue;
                            }

                            PsoLogger.Instance.Write($"XML-документ от {pso.ActualXml.CREATE_DATE}, файл: {pso.ActualXml.IpoFile.FullFileName}");

                            // The temp file name includes the PSO id, and it is the file that
                            // SignUtils.SignFile signs with the chosen certificate's serial
                            // number.
                            var tempFileName = AppFolders.Folder_TEMP + $"\\tempfile{pso.Id}";
                            FileUnloader.UnloadDataOnDisk(pso.ActualXml.IpoFile.FileContent.Content, tempFileName);

                            var signResult = SignUtils.SignFile(
                                       selectedCert.SerialNumber, tempFileName,
                                       out var signDateTime, out var cmResult);

                            // When the user cancels the password prompt, the current PSO and all
                            // later ones are counted as failed. With 5 checked and a cancel on the
                            // third (index 2), cFail grows by 3. The result window is shown and
                            // the method returns. The finally block still releases this PSO's
                            // check-in, but the closing RefreshPsosList is skipped.
                            if (cmResult.Code == AvCmResult.AVCMR_USER_CANCELLED)
                            {
                                PsoLogger.Instance.Write("Операция неприменима: Подписание XML-документов для ПСО отменено пользователем в окне ввода пароля к контейнеру НКИ");

                                cFail += (checks.Count - checks.IndexOf(c));
                                _ = new OperationResultWindow(System.Windows.Application.Current.MainWindow,
                                                            ResultWindowKind.ПодписаниеЭЦПXmlПСО,
                                                            checks.Count,
                                                            cSuccess,
                                                            cException,
                                                            cFail,
                                                            LoggerType.Pso).ShowDialog();
                                return;
                            }

                            if (cmResult.Code == AvCmResult.AVCMR_OK)
                            {
                                // AddSignToFile stores the signature with its date, kind,
                                // certificate and signer; only a true result moves the status
                                // forward and counts as success.
                                var addSignResult = SignaturesHelper.AddSignToFile(pso.ActualXml.IpoFile,
                                signResult,
                                signDateTime,
                                selectedKind,
                                selectedCert,
                                signerFio,
                                signerPosition);
                                if (addSignResult)
                                {
                                    ChangePsoStatus(pso.Id, PsoStatusKind._020_XmlДляПСОПодпЭЦП);

                                    ++cSuccess;

                                    PsoLogger.Instance.Write($"Операция выполнена успешно: ЭЦП сформирована для XML-документа ПСО. Дата формирования ЭЦП: {signDateTime}");
                                }
                                else
                                {
                                    ++cFail;

                                    PsoLogger.Instance.Write($"Операция выполнена с ошибкой: ощибка сохранения подписи в БД.");
                                }
                            }
                            else
                            {
                                // Any other code from the signing call counts as an exception,
                                // with the library's text in the log.
                                ++cException;

                                PsoLogger.Instance.Write($"Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: {selectedCert.Subject}). {cmResult.Text}");
                            }
                        }
                        catch (Exception ex)
                        {
                            PsoLogger.Instance.Write(ex.ToString());
                            PsoLogger.Instance.Write($"Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: {selectedCert.Subject}).");
                            ++cException;
                        }
                        finally
                        {
                            // Runs for each processed PSO on every path, including continue and
                            // the cancel return, releasing its check-in.
                            CheckIn.DeleteCheckIn(c.Id, CheckInTargetType.PsoId);
                            PsoLogger.Instance.Write("---------------------------------------------------------------------------------------------------------------------------------");
                        }
                    }

                    _ = new OperationResultWindow(System.Windows.Application.Current.MainWindow,
                                            ResultWindowKind.ПодписаниеЭЦПXmlПСО,
                                            checks.Count,
                                            cSuccess,
                                            cException,
                                            cFail,
                                            LoggerType.Pso).ShowDialog();

                    RefreshPsosList();
                }
            }
        }

        /// <summary>
        /// Sets a status through a fresh context so callers holding untracked entities can still
        /// save it; a missing PSO is ignored without error.
        /// </summary>
        private void ChangePsoStatus(int psoId, PsoStatusKind status)
        {
            using (var ctx = new IPOContext())
            {
                var pso = ctx.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == psoId);
                if (pso != null)
                {
                    pso.SetStatus(status);
                    ctx.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Verifies every signature on the actual XML of each checked PSO and collects one result
        /// row per signature for the result window. Nothing is changed in the database and no
        /// check-ins are touched. PSOs that fail CheckForSignOperation get a single summary row. An
        /// exception gives one row with "-" placeholders.
        /// </summary>
        private void CheckSignatures()
        {
            using (var ctx = new IPOContext())
            {
                var checks = Psos.Where(x => x.IsSelected).ToList();
                if (checks.Count == 0) return;

                PsoLogger.Instance.Write("\r\n");
                PsoLogger.Instance.Write("");
                PsoLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}");
                PsoLogger.Instance.Write($"Операция проверки подписей XML-документов для ПСО. Выделено ПСО: {checks.Count}");
                PsoLogger.Instance.Write("========================================================================================================================");

                var res = new List<CheckSignatureMessage>();
                foreach (var c in checks)
                {
                    PsoLogger.Instance.Write($"Проверка ЭЦП XML-документа для ПСО с индексом {c.Number} с признаком хранения {c.StoreAttributeCode}.");

                    var pso = ctx.PSO_LIST_ITEMS
                        .Include("ActualXml.IpoFile.FileContent")
                        .Include("ActualXml.IpoFile.Edses")
                        .FirstOrDefault(x => x.Id == c.Id);
                    try
                    {
                        if (!SignaturesHelper.CheckForSignOperation(pso,
                            SignatureCheckType.ПроверкаXmlПСО, false, false, out var cMsg))
                        {
                            PsoLogger.Instance.Write($"Операция неприменима: {cMsg.Message}");

                            var reMsg = CheckSignatureResultMessage.GetMessage(pso,
                                cMsg.Result,
                                c.Number,
                                false);
                            res.Add(reMsg);

                            continue;
                        }

                        PsoLogger.Instance.Write($"XML-документ от {pso.ActualXml.CREATE_DATE.ToShortDateString()}, файл: {pso.ActualXml.IpoFile.FullFileName}");

                        FileUnloader.ClearTempFolder();

                        // A fixed temp file name is reused for every PSO; clearing the folder
                        // first keeps the previous PSO's file from being checked against the next
                        // one's signatures.
                        var tempFileName = Path.Combine(AppFolders.Folder_TEMP, "CheckedXML.xml");
                        FileUnloader.UnloadDataOnDisk(pso.ActualXml.IpoFile.FileContent.Content, tempFileName);
                        // Each entry pairs a signature record (Key: kind, owner, date, signer)
                        // with the path of its unloaded signature file (Value), which Verify
                        // checks against the XML temp file.
                        var edsFiles = FileUnloader.UnloadEDSOnDiskForCheck(pso.ActualXml.IpoFile);
                        using (var av = new AvVerifier())
                        {
                            foreach (var f in edsFiles)
                            {
                                PsoLogger.Instance.Write($"Проверка {f.Key.EdsType.GetDescription()}:{f.Key.EdsOwner}, дата: {f.Key.EdsDate}, ФИО: {f.Key.SignerFIO}.");

                                // Default flags are passed. The result code decides the row: only
                                // AVCMR_OK produces a success row, and every other branch records
                                // a failure with its own text.
                                var cmVerifyResult = av.Verify(tempFileName, f.Value, default(AvCmVerifySignFlag));

                                // результат проверки подписи не получен
                                if (cmVerifyResult.Code == null)
                                {
                                    var text = "Ошибка: " + cmVerifyResult.Text;

                                    PsoLogger.Instance.Write(text);

                                    res.Add(new CheckSignatureMessage(false, c.Number, pso.ActualXml.IpoFile.FullFileName,
                                        f.Key.EdsType.GetDescription(), f.Key.EdsDate, f.Key.EdsOwner, text));
                                }
                                // подпись действительна и сертификат действителен
                                else if (cmVerifyResult.Code == AvCmResult.AVCMR_OK)
                                {
                                    var text = "Подпись действительна. Сертификат действителен.";
                                    PsoLogger.Instance.Write(text);

                                    res.Add(new CheckSignatureMessage(true, c.Number, pso.ActualXml.IpoFile.FullFileName,
                                        f.Key.EdsType.GetDescription(), f.Key.EdsDate, f.Key.EdsOwner, text));
                                }
                                // подпись недействительна, сертификат не проверялся
                                else if (cmVerifyResult.Code == AvCmResult.AVCMR_SIGN_INVALID)
                                {
                                    var text = "Ошибка: Подпись недействительна. Сертификат не проверялся.";
                                    PsoLogger.Instance.Write(text);

                                    res.Add(new CheckSignatureMessage(false, c.Number, pso.ActualXml.IpoFile.FullFileName,
                                        f.Key.EdsType.GetDescription(), f.Key.EdsDate, f.Key.EdsOwner, text));
                                }
                                // подпись действительна, сертификат недействителен, т.к. сертификат отозван, аннулирован, закрыт или приостановлен
                                else if (cmVerifyResult.Code == AvCmResult.AVCMR_CERT_NOT_TRUSTED
                                    || cmVerifyResult.Code == AvCmResult.AVCMR_CERT_REVOKED
                                    || cmVerifyResult.Code == AvCmResult.AVCMR_CERT_EXPIRED
                                    || cmVerifyResult.Code == AvCmResult.AVCMR_CERT_ALREADY_EXPIRED
                                    || cmVerifyResult.Code == AvCmResult.AVCMR_CERT_TEMPORARY_REVOKED
                                    || cmVerifyResult.Code == AvCmResult.AVCMR_CRL_EXPIRED
                                    || cmVerifyResult.Code == AvCmResult.AVCMR_CRL_NOT_FOUND)
                                {
                                    var text = "Ошибка: Подпись действительна. " + cmVerifyResult.Text;

                                    PsoLogger.Instance.Write(text);

                                    res.Add(new CheckSignatureMessage(false, c.Number, pso.ActualXml.IpoFile.FullFileName,
                                        f.Key.EdsType.GetDescription(), f.Key.EdsDate, f.Key.EdsOwner, text));
                                }
                                // для остальных ошибок просто пишем в лог и сообщение
                                else
                                {
                                    var text = "Ошибка: " + cmVerifyResult.Text;

                                    PsoLogger.Instance.Write(text);

                                    res.Add(new CheckSignatureMessage(false, c.Number, pso.ActualXml.IpoFile.FullFileName,
                                        f.Key.EdsType.GetDescription(), f.Key.EdsDate, f.Key.EdsOwner, text));
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        PsoLogger.Instance.Write(ex.ToString());

                        res.Add(new CheckSignatureMessage(false, c.Number, "-", "-", null, "", "Ошибка: " + ex.ToString()));
                    }
                    finally
                    {
                        PsoLogger.Instance.Write("------------------------------------------------------------------------------------------------------------------------");
                    }
                }

                var wnd = new CheckSignatureResultWindow(res, "Результат проверки ЭЦП XML-документов для ПСО", LoggerType.Pso);
                wnd.ShowDialog();
            }
        }

        /// <summary>
        /// Removes the creator and/or approver signatures from the actual XML of each checked PSO.
        /// The options dialog is shown before checking whether any PSO is checked. Each removal
        /// decrements EdsCount and clears the matching EdsDat field on both the XML and the PSO. If
        /// no signature of either kind remains, the status drops back to _010. Every PSO gets one
        /// result row per removed signature, or per existing signature when blocked or on error.
        /// </summary>
        private void DeleteSignatures()
        {
            var selSignWnd = new DeleteSignatureSelectWindow("Удаление ЭЦП XML-документа для ПСО");

            var useSel = selSignWnd.ShowDialog() == false ? false : true;
            if (!useSel) return;

            var deleteAproveEds = selSignWnd.IsDeleteAproveEds;
            var deleteCreatorEds = selSignWnd.IsDeleteCreatorEds;

            using (var ctx = new IPOContext())
            {
                var checks = Psos.Where(x => x.IsSelected).ToList();
                if (checks.Count == 0) return;

                PsoLogger.Instance.Write("\r\n");
                PsoLogger.Instance.Write("");
                PsoLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}");
                PsoLogger.Instance.Write($"Операция удаления подписей XML-документов для ПСО. Выделено ПСО: {checks.Count}");
                PsoLogger.Instance.Write($"Выбран тип ЭЦП для удаления: ЭЦП утверждающего ПСО - {(deleteAproveEds ? "удалить" : "не удалять")}, ЭЦП составляющего ПСО - {(deleteCreatorEds ? "удалить" : "не удалять")}.");
                PsoLogger.Instance.Write("==========================================================================================");

                var res = new List<CheckSignatureMessage>();
                foreach (var c in checks)
                {
                    PsoLogger.Instance.Write($"Удаление ЭЦП XML-документа для ПСО с индексом {c.Number} с признаком хранения {c.StoreAttributeCode} за {c.Year} год.");

                    // Tracked load, unlike SignFiles, because the removals and field changes below
                    // are saved through this same context.
                    var pso = ctx.PSO_LIST_ITEMS.Include("ActualXml.IpoFile.Edses").Include("ActualXml.DocxFile.Edses").FirstOrDefault(x => x.Id == c.Id);

                    try
                    {
                        var checkOp = SignaturesHelper.CheckForSignOperation(
                            pso,
                            SignatureCheckType.УдалениеXmlПСО,
                            deleteAproveEds, deleteCreatorEds, out var cMsg);

                        if (!checkOp)
                        {
                            // For CheckIn and Protected results with signatures present, a row is
                            // listed for each signature and the success value is null. The rows
                            // are neither a success nor a failure, and the shared message explains
                            // why nothing was removed.
                            if (cMsg.Result == CheckSignatureResultKind.CheckIn ||
                                cMsg.Result == CheckSignatureResultKind.Protected)
                            {
                                if (pso != null && pso.ActualXml != null && pso.ActualXml.IpoFile.EdsCount > 0)
                                {
                                    foreach (var eds in pso.ActualXml.IpoFile.Edses)
                                    {
                                        var p = new CheckSignatureMessage(null, c.Number,
                                            pso.ActualXml.IpoFile.FullFileName,
                                            eds.EdsType.GetDescription(),
                                            eds.EdsDate,
                                            eds.EdsOwner,
                                            CheckSignatureResultMessage.GetMessage(pso, cMsg.Result, c.Number, false).CheckResult);

                                        PsoLogger.Instance.Write($"{eds.EdsType.GetDescription()}: дата {eds.EdsDate}, ФИО {(eds.EdsType == EdsTypeKind.CreatorEds ? c.SostavilFIO : c.UtverdilFIO)}, СОК {eds.EdsOwner}.");
                                        PsoLogger.Instance.Write(p.CheckResult);

                                        res.Add(p);
                                    }

                                    continue;
                                }
                            }

                            // All other refusals give a single summary row for the PSO, with the
                            // matching error string in the log.
                            var reMsg = CheckSignatureResultMessage.GetMessage(pso, cMsg.Result, c.Number, false);

                            PsoLogger.Instance.Write(CheckSignatureResultMessage.GetErrorString(pso, cMsg.Result, c.Number, false));

                            res.Add(reMsg);

                            continue;
                        }

                        // Only the first signature of each kind is looked up, so at most one
                        // approver and one creator signature are removed per PSO.
                        var approveEds = pso.ActualXml.IpoFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.ApproverEds);
                        var creatorEds = pso.ActualXml.IpoFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.CreatorEds);

                        CheckSignatureMessage checkMsgApprove = null;
                        CheckSignatureMessage checkMsgCreator = null;
                        if (deleteAproveEds)
                        {
                            if (approveEds != null)
                            {
                                ctx.IPO_FILES_EDSES.Remove(approveEds);
                                pso.ActualXml.IpoFile.EdsCount -= 1;
                                pso.ActualXml.UtverdilEdsDat = null;
                                pso.UtverdilEdsDat = null;
                                checkMsgApprove = new CheckSignatureMessage(true, c.Number,
                                                pso.ActualXml.IpoFile.FullFileName,
                                                approveEds.EdsType.GetDescription(),
                                                approveEds.EdsDate,
                                                approveEds.EdsOwner,
                                                "ЭЦП удалена.");
                            }
                        }
                        if (deleteCreatorEds)
                        {
                            if (creatorEds != null)
                            {
                                ctx.IPO_FILES_EDSES.Remove(creatorEds);
                                pso.ActualXml.IpoFile.EdsCount -= 1;
                                pso.ActualXml.SostavilEdsDat = null;
                                pso.SostavilEdsDat = null;
                                checkMsgCreator = new CheckSignatureMessage(true, c.Number,
                                                pso.ActualXml.IpoFile.FullFileName,
                                                creatorEds.EdsType.GetDescription(),
                                                creatorEds.EdsDate,
                                                creatorEds.EdsOwner,
                                                "ЭЦП удалена.");
                            }
                        }

                        // One save commits both removals and the cleared dates together, before
                        // the remaining signatures are inspected below.
                        ctx.SaveChanges();

                        var approveExist = pso.ActualXml.IpoFile.Edses.Any(x => x.EdsType == EdsTypeKind.ApproverEds);
                        var creatorExist = pso.ActualXml.IpoFile.Edses.Any(x => x.EdsType == EdsTypeKind.CreatorEds);
                        // Status drops back to the unsigned XML (_010) only when neither the approval nor the
                        // creator signature remains; with one left the status stays as it was.
                        if (!approveExist && !creatorExist)
                        {
                            // сброс статуса только в случае когда подписи нет вообще, даже если одна из двух осталась, то сброс статуса не нужен
                            pso.SetStatus(PsoStatusKind._010_СформXmlДляПСО);
                            // The status change needs its own save because it comes after the
                            // first SaveChanges.
                            ctx.SaveChanges();
                        }

                        // информация
                        if (checkMsgApprove != null)
                        {
                            res.Add(checkMsgApprove);

                            // The log line uses the signer name kept on the row model
                            // (UtverdilFIO), not a name read from the removed signature.
                            PsoLogger.Instance.Write($"ЭЦП утверждающего ПСО: дата {checkMsgApprove.SignDate}, ФИО {c.UtverdilFIO}, СОК {approveEds.EdsOwner}.");
                            PsoLogger.Instance.Write($"Операция выполнена успешно: ЭЦП удалена");
                        }
                        if (checkMsgCreator != null)
                        {
                            res.Add(checkMsgCreator);

                            PsoLogger.Instance.Write($"ЭЦП составителя ПСО: дата {checkMsgCreator.SignDate}, ФИО {c.SostavilFIO}, СОК {creatorEds.EdsOwner}.");
                            PsoLogger.Instance.Write($"Операция выполнена успешно: ЭЦП удалена");
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure, a row is listed for each signature still on the file, each
                        // carrying the full exception text.
                        var text = $"Ошибка: ЭЦП не удалена.{ex}.";
                        foreach (var eds in pso.ActualXml.IpoFile.Edses)
                        {
                            var p = new CheckSignatureMessage(false, c.Number,
                                pso.ActualXml.IpoFile.FullFileName,
                                eds.EdsType.GetDescription(),
                                eds.EdsDate,
                                eds.EdsOwner,
                                text);

                            res.Add(p);

                            PsoLogger.Instance.Write(ex.ToString());
                        }
                    }
                    finally
                    {
                        // Releases the PSO's check-in on every path, including the early continues
                        // above.
                        CheckIn.DeleteCheckIn(c.Id, CheckInTargetType.PsoId);

                        PsoLogger.Instance.Write("------------------------------------------------------------------------------------------------------------------------");
                    }
                }

                var wnd = new CheckSignatureResultWindow(res, "Результат удаления ЭЦП XML-документов для ПСО", LoggerType.Pso);
                wnd.ShowDialog();

                RefreshPsosList();
            }
        }

        /// <summary>
        /// Exports files of each checked PSO that has an actual XML into a subfolder of the chosen
        /// path, named after the PSO's text and the XML's year. The options dialog chooses XML,
        /// docx and signature files. count adds up the number of files FileUnloader.UnloadData
        /// reports, and the result window shows it as the success figure against ps.Count.
        /// </summary>
        private void UnloadFiles()
        {
            var ps = Psos.Where(x => x.IsSelected).ToList();
            if (ps.Count == 0) return;

            PsoLogger.Instance.Write("\r\n");
            PsoLogger.Instance.Write("");
            PsoLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}");
            PsoLogger.Instance.Write($"Операция выгрузки файлов ПСО. Выделено ПСО: {ps.Count}");

            using (var ctx = new IPOContext())
            {
                var unloadEdsFiles = new UnloadInnInvOnDiskWindow(System.Windows.Application.Current.MainWindow);
                unloadEdsFiles.ShowDialog();
                if (unloadEdsFiles.DialogResult == true)
                {
                    var savePath = unloadEdsFiles.FilePath;
                    var unloadEds = unloadEdsFiles.UnloadEds;
                    var unloadXML = unloadEdsFiles.UnloadXML;
                    var unloadDocx = unloadEdsFiles.UnloadDocx;

                    PsoLogger.Instance.Write($"Выбранные параметры: путь выгрузки - {savePath}; выгружать XML - {(unloadXML ? "да" : "нет")}; выгружать Docx - {(unloadDocx ? "да" : "нет")}; выгружать ЭЦП - {(unloadEds ? "да" : "нет")}.");
                    PsoLogger.Instance.Write("=====================================================================================================================================");

                    int count = 0;
                    foreach (var p in ps)
                    {
                        PsoLogger.Instance.Write($"Обработка ПСО {p} за {SelectedDepYear}");
                        // Loaded untracked only to find the actual XML; the XML record is then
                        // queried separately with its file contents and signatures.
                        var pso = ctx.PSO_LIST_ITEMS.AsNoTracking().FirstOrDefault(x => x.Id == p.Id);
                        if (pso != null && pso.ActualXml != null)
                        {
                            var pXml = ctx.PSO_XML_ITEMS
                                .AsNoTracking()
                                .Include("IpoFile.FileContent")
                                .Include("IpoFile.Edses")
                                .Include("DocxFile.FileContent")
                                .Include("DocxFile.FileContent")
                                .FirstOrDefault(x => x.Id == pso.ActualXml.Id);

                            var curSavePath = Path.Combine(savePath, $"ПСО {p} за [{pXml.Year}]");

                            count += FileUnloader.UnloadData(
                                pXml,
                                curSavePath,
                                unloadXML,
                                unloadDocx,
                                unloadEds);
                            // These log lines follow the chosen options and the DocxFile being
                            // present, not the count returned by UnloadData.
                            if (unloadXML)
                                PsoLogger.Instance.Write("Файл " + pXml.IpoFile.FullFileName + " выгружен.");
                            if (unloadDocx && pXml.DocxFile != null)
                                PsoLogger.Instance.Write("Файл " + pXml.DocxFile.FullFileName + " выгружен.");
                        }
                        else
                        {
                            // PSOs without a row or without actual XML are only logged; they add
                            // nothing to count and are not reported as failures in the result
                            // window.
                            PsoLogger.Instance.Write($"Операция неприменима: {(pso == null ? "ПСО не найдено в БД." : "У ПСО нет актуального XML-документа.")}");
                        }


                        PsoLogger.Instance.Write("=====================================================================================================================================");
                    }

                    PsoLogger.Instance.Write($"Операция выгрузки файлов ПСО завершена. Выгружено файлов {count}.");

                    var wnd = new OperationResultWindow(System.Windows.Application.Current.MainWindow,
                        ResultWindowKind.ВыгрузкаФайловПСО,
                        ps.Count,
                        count,
                        0,
                        0,
                        LoggerType.Pso);
                    wnd.ShowDialog();
                }
            }
        }
    }
}
