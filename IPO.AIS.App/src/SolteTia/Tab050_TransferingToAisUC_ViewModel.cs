/*
 * Drives a WPF tab that lists PSO records for transfer to the AIS and the packets exchanged for
 * the selected one, and lets the user start, pause, stop or query a transfer and register the
 * organisation. The start, pause, stop and status commands change PSO status and WEB_REQUESTS rows
 * through IPOContextA. PacketAutoSender raises cycle, progress and registration events, and this
 * class turns them into in-place row and packet updates on the UI thread. InitVMAsync must be
 * awaited first: it stores the sort callback that every full reload calls, reads licence data and
 * subscribes to department and sender events. A full reload rebuilds Psos and restores the
 * selection by Id, each selection change reloads PsoPackets, and text filters are applied through
 * the collections' default views.
 */
using EdExtensions;
using EdWpfPack;
using SolteTia.CommonUI;
using SolteTia.Database;
using SolteTia.TelleNor;
using SolteTia.Enums;
using SolteTia.Loggers;
using SolteTia.Reports;
using LinqKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Data;
using SolteTia.WebService.IntegraService;
using EdCryptoW;
using System.Collections.ObjectModel;
using EdCryptoW.Mand;


namespace SolteTia
{
    /// <summary>
    /// Implements IUpdate through UpdateAsync, and uses Department, SelectedDepYear,
    /// departmentUpdated and RefreshDepartmentAsync from DepartmentContainerVM to filter and
    /// trigger reloads.
    /// </summary>
    sealed class Tab050_TransferingToAisUC_ViewModel : DepartmentContainerVM, IUpdate
    {
        #region fields
        /// <summary>
        /// Gates both list reloads: while true, RefreshPsosListAsync and UpdatePsosList return at
        /// once. InitVMAsync sets it to false before the first load.
        /// </summary>
        bool _init = false;
        /// <summary>
        /// Id of the PSO selected before a full reload, used to re-select the same row afterwards;
        /// null means the first row is selected instead.
        /// </summary>
        int? _previousId = 0;

        /// <summary>
        /// Backs GettingStatus; true while GetPsoStatus runs, which keeps GetPsoStatusCommand
        /// disabled.
        /// </summary>
        bool _gettingStatus = false;
        //====
        const char delimiter = '+';

        /// <summary>
        /// Organisation name and the two UNP values, copied from the first LICENCE_ITEMS row by
        /// InitVMAsync.
        /// </summary>
        string _LicenseOrgName;
        string _LicenseUNP;
        string _LicenseUNPF;
        /// <summary>
        /// Sort callback supplied by the view through InitVMAsync and invoked with true after every
        /// full reload. RefreshPsosListAsync calls it without a null check, so InitVMAsync must run
        /// before any reload.
        /// </summary>
        Action<bool> _doSort;
        #endregion

        #region commands
        /// <summary>
        /// Commands bound by the view and created in the constructor. After list or packet updates
        /// the code calls CommandManager.InvalidateRequerySuggested so the CanExecute predicates
        /// can be read again.
        /// </summary>
        public ICommand RefreshPsosCommand { get; private set; }
        public ICommand SendRegOrgCommand { get; private set; }
        public ICommand AddSendRequestCommand { get; private set; }
        public ICommand PauseSendingCommand { get; private set; }
        public ICommand StopSendingCommand { get; private set; }
        public ICommand GetPsoStatusCommand { get; private set; }
        public ICommand RefreshPacketsCommand { get; private set; }
        public ICommand ViewPacketInfoCommand { get; private set; }
        public ICommand ExportPacketsOnDiskCommand { get; private set; }
        public ICommand ViewRegInfoCommand { get; private set; }
        public ICommand ViewPsoCommand { get; private set; }
        #endregion

        public Tab050_TransferingToAisUC_ViewModel() : base("Tab050_TransferingToAisUC_ViewModel")
        {
            // When Prog.IsRun is false, construction stops here, leaving every command, both
            // collections and TransferStatusesList null.
            if (!Prog.IsRun)
                return;

            RefreshPsosCommand = new EdRelayCommand(async (x) => await RefreshPsosListAsync());
            SendRegOrgCommand = new EdRelayCommand((x) => SendRegOrg());

            AddSendRequestCommand = new EdRelayCommand(async (x) => await AddSendRequestAsync(), (x) => AddSendRequest_IsEnabled);
            PauseSendingCommand = new EdRelayCommand(async (x) => await PauseSendingAsync(), (x) => PauseSending_IsEnabled);
            StopSendingCommand = new EdRelayCommand(async (x) => await StopSendingAsync(), (x) => StopSending_IsEnabled);

            // Status can be requested only for a selected PSO, while no request is running, and
            // only in one of six states: stopped, deserialized, status requested, rejected,
            // request not ready or accepted.
            GetPsoStatusCommand = new EdRelayCommand((x) => GetPsoStatus(), (x) => SelectedPso != null && !GettingStatus && (SelectedPso.Status == PsoStatusKind.PsoTransferStopped || SelectedPso.Status == PsoStatusKind.Deserialized || SelectedPso.Status == PsoStatusKind.StatusRequested || SelectedPso.Status == PsoStatusKind.Rejected || SelectedPso.Status == PsoStatusKind.RequestNotReady || SelectedPso.Status == PsoStatusKind.Accepted));

            RefreshPacketsCommand = new EdRelayCommand((x) => RefreshPacketsListForPso());
            ViewPacketInfoCommand = new EdRelayCommand((x) => ViewPacketInfo(), (x) => SelectedPacket != null);
            ExportPacketsOnDiskCommand = new EdRelayCommand((x) => ExportPacketsOnDisk(), (x) => SelectedPacket != null);
            ViewRegInfoCommand = new EdRelayCommand((x) => ViewRegInfo());
            ViewPsoCommand = new EdRelayCommand(async (x) => await ViewPsoAsync(), (x) => SelectedPso != null);

            // The collections are created once and afterwards only cleared and refilled, so the
            // default views taken from them keep referring to the same instances.
            Psos = new ObservableCollection<PsoViewModel>();
            PsoPackets = new ObservableCollection<PsoPacketViewModel>();

            // --- DocType
            TransferStatusesList = new List<string>
            {"Все результаты", "Принят успешно", "Принят с ошибками", "Отклонён"};
        }

        #region view1
        public ObservableCollection<PsoViewModel> Psos { get; set; }
        public ICollectionView PsosView { get; private set; }
        public ObservableCollection<PsoPacketViewModel> PsoPackets { get; set; }
        public ICollectionView PsoPacketsView { get; private set; }
        /// <summary>
        /// Counts every row in Psos, not just the rows left visible by PsosFilterValue.
        /// </summary>
        public string PsosGroupTitle { get => string.Format("ПСО ДЛЯ ПЕРЕДАЧИ В АИС [{0}]", Psos.Count); }
        /// <summary>
        /// Shows the packet count next to OkPackCnt, the number of successful LetterKP packets.
        /// </summary>
        public string PacketsGroupTitle { get => string.Format("ПАКЕТЫ [{0}]; ПРИНЯТО ДОКУМЕНТОВ [{1}]", PsoPackets.Count, OkPackCnt); }

        PsoViewModel _selectedPso;
        public PsoViewModel SelectedPso
        {
            get { return _selectedPso; }
            // Any change of selection clears PsoPackets and reloads the packets for the new PSO.
            set { SetPropertyCustom(ref _selectedPso, value); RefreshPacketsList(); }
        }

        int _okPackCnt;
        /// <summary>
        /// Number of rows in PsoPackets of type LetterKP whose send result is Success; recomputed
        /// by both the PSO reload and the packet reload.
        /// </summary>
        public int OkPackCnt
        {
            get { return _okPackCnt; }
            set { SetPropertyCustom(ref _okPackCnt, value); }
        }

        PsoPacketViewModel _selectedPacket;
        public PsoPacketViewModel SelectedPacket
        {
            get { return _selectedPacket; }
            set { SetPropertyCustom(ref _selectedPacket, value); }
        }

        string _psosFilterValue;
        public string PsosFilterValue
        {
            get { return _psosFilterValue; }
            set
            {
                SetPropertyCustom(ref _psosFilterValue, value);
                // Changing the text re-applies PsoContainsFilter to the default view of Psos.
                RefreshPsosCollection();
            }
        }

        string _psosPacketsFilterValue;
        public string PsosPacketsFilterValue
        {
            get { return _psosPacketsFilterValue; }
            set { SetPropertyCustom(ref _psosPacketsFilterValue, value); RefreshPsoPacketsCollection(); }
        }

        string _regStatus;
        public string RegStatus { get => _regStatus; set => SetPropertyCustom(ref _regStatus, value); }

        bool _orgRegistered;
        public bool OrgRegistered { get => _orgRegistered; set => SetPropertyCustom(ref _orgRegistered, value); }

        public bool GettingStatus { get => _gettingStatus; set => SetPropertyCustom(ref _gettingStatus, value); }

        bool _showAllPsos;
        /// <summary>
        /// The setters of this and HideAcceptedPsos do not reload; the reload comes from the
        /// OnPropertyChanged override when it is raised with either name.
        /// </summary>
        public bool ShowAllPsos
        {
            get { return _showAllPsos; }
            set { SetPropertyCustom(ref _showAllPsos, value); }
        }

        bool _hideAcceptedPsos;
        public bool HideAcceptedPsos
        {
            get { return _hideAcceptedPsos; }
            set { SetPropertyCustom(ref _hideAcceptedPsos, value); }
        }

        bool _showAllPackets;
        public bool ShowAllPackets
        {
            get { return _showAllPackets; }
            // Switching between all packets and only the packets of the current RequestId clears
            // and reloads the packet list.
            set { SetPropertyCustom(ref _showAllPackets, value); RefreshPacketsList(); }
        }
        #endregion

        #region doc
        /// <summary>
        /// Four result captions, announced to the view in InitVMAsync.
        /// </summary>
        public List<string> TransferStatusesList { get; set; }
        #endregion doc

        /// <summary>
        /// Extends the base notification so that a change notified for ShowAllPsos or
        /// HideAcceptedPsos triggers a full reload. Being async void, it returns to its caller
        /// before that reload finishes.
        /// </summary>
        public override async void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string callerMemberName = "")
        {
            base.OnPropertyChanged(callerMemberName);
            switch (callerMemberName)
            {
                case ("ShowAllPsos"):
                case ("HideAcceptedPsos"):
                    await RefreshPsosListAsync();
                    break;
            }
        }

        /// <summary>
        /// If AIS_ITEMS is empty, an error is shown and the method returns before subscribing to
        /// anything or loading the list. LICENCE_ITEMS is read with First, so at least one row is
        /// required. Each call adds another handler to departmentUpdated and to the three
        /// PacketAutoSender events.
        /// </summary>
        public async Task InitVMAsync(Action<bool> doSort)
        {
            _doSort = doSort;
            using (var db = new IPOContextA())
            {
                var ais = db.AIS_ITEMS.FirstOrDefault();
                if (ais == null)
                {
                    DialogFactory.ShowError("Не задан URL для взаимодействия в АИС Ведомственный Архив. Внесите данные в настройки и перезапустите приложение.", "Проверка параметров");
                    return;
                }
                var lic = db.LICENCE_ITEMS.First();
                _LicenseOrgName = lic.OrgName;
                _LicenseUNP = lic.UNP;
                _LicenseUNPF = lic.UNPF;
            }
            // A department change triggers a full reload with the new year and department filters.
            departmentUpdated += async () => { await RefreshPsosListAsync(); };
            _init = false;
            OnPropertyChanged("TransferStatusesList");
            await RefreshPsosListAsync();
            // Sender events are hooked only after the first load, so their handlers find Psos
            // already filled.
            PacketAutoSender.OnCompleteCycleIteration += PacketSenderTask_OnCompleteCycleIteration;
            PacketAutoSender.OnPsoSentProgressChanged += PacketSenderTask_OnPsoSentProgressChanged;
            PacketAutoSender.AfterSuccessRegistration += PacketSenderTask_AfterSuccessRegistration;
        }

        /// <summary>
        /// Runs after each PacketAutoSender cycle. Existing rows are updated in place instead of
        /// rebuilding Psos, so the selection survives, and any new packets of the selected PSO are
        /// appended. The requery afterwards lets the command predicates see the new statuses.
        /// </summary>
        private void PacketSenderTask_OnCompleteCycleIteration(object sender, EventArgs e)
        {
            // The rows and packets are updated on the UI thread because Psos and PsoPackets are
            // ObservableCollections bound to the view, which the UI thread also rebuilds.
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdatePsosList();
                OnPropertyChanged(nameof(SelectedPso));
                RefreshPacketsListForPso();
            });
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Runs when the sending progress of one PSO changes. Only that row's progress and note are
        /// read again, marshalled to the UI thread like the cycle handler.
        /// </summary>
        private void PacketSenderTask_OnPsoSentProgressChanged(object sender, OnPsoSentProgressChangedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdatePsoSentProgress(e.PsoId);
                OnPropertyChanged(nameof(SelectedPso));
                CommandManager.InvalidateRequerySuggested();
            });
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// After a successful registration, shows a confirmation and reads SEDINAIS_ITEMS again so
        /// RegStatus and OrgRegistered reflect it.
        /// </summary>
        void PacketSenderTask_AfterSuccessRegistration(object sender, EventArgs e)
        {
            DialogFactory.ShowInfo("OK", "Информация");
            IsRegistered();
        }

        #region actions
        /// <summary>
        /// Full reload: rebuilds Psos from PSO_LIST_ITEMS for the selected year and department,
        /// restores the previous selection by Id and re-applies the text filter. It also refreshes
        /// the registration status on every call.
        /// </summary>
        async Task RefreshPsosListAsync()
        {
            if (_init) return;
            IsRegistered();
            if (SelectedPso != null)
                _previousId = SelectedPso.Id;
            else
                _previousId = null;

            Psos.Clear();

            // LinqKit PredicateBuilder starts from an always-true predicate, so each condition
            // below can be added with And and the combined expression can still be passed to the
            // database query.
            var filter = PredicateBuilder.New<PSO_LIST_ITEM>(x => true);
            //  Возможно фильтруем по департаменту
            filter = filter.And(x => x.Year == base.SelectedDepYear);
            if (Department != null)
                filter = filter.And(x => x.DepDue == Department.DUE);

            // ShowAllPsos decides whether PSOs in NotCompiled, Compile_Process or LinkReceived are
            // shown, and HideAcceptedPsos removes Accepted ones in either branch. Example: with
            // ShowAllPsos false and HideAcceptedPsos true, every status except those four passes.
            if (ShowAllPsos)
            {
                if (HideAcceptedPsos)
                    filter = filter.And(x => x.Status != PsoStatusKind.Accepted);
            }
            else
            {
                filter = filter.And(x => x.Status != PsoStatusKind.NotCompiled && x.Status != PsoStatusKind.Compile_Process && x.Status != PsoStatusKind.LinkReceived);
                if (HideAcceptedPsos)
                    filter = filter.And(x => x.Status != PsoStatusKind.Accepted);
            }

            using (var db = new IPOContextA())
            {
                //Получаем списки ПСО и документов по заявкам
                var psos = db.PSO_LIST_ITEMS.Where(filter).Select(x => new { x.Id, x.IsDeleted, x.NumberIndex, x.Title, x.StoreAttribute, x.Status, x.StatusDate, x.ActualXml, x.BeginDeloNumber, x.EndDeloNumber, x.AIS_invIndex, x.RequestId, x.SostavilFIO, x.SostavilPos, x.SostavilEdsDat, x.UtverdilFIO, x.UtverdilPos, x.UtverdilEdsDat, x.IsProtected, x.SentProgressValue, x.SentProgressTotal, x.Note, x.DepDue, x.DepName, x.Year }).ToList();
                // Requests for all loaded PSOs are fetched in one query and then matched to each
                // PSO in memory below.
                var psoIds = psos.Select(x => x.Id).ToList();
                var reqs = db.WEB_REQUESTS.Where(x => psoIds.Contains(x.PsoId)).Select(x => new { x.Id, x.PsoId, x.Status, x.CREATE_DATE }).ToList();

                // Only PSOs whose department appears in this list are shown; this check runs in
                // memory after the database filter.
                var depts = await ApiQueriesCustom.GetDepartmentsByDepositRightAsync();

                foreach (var pso in psos)
                {
                    if (!depts.Any(x => x.DUE == pso.DepDue))
                        continue;

                    // The earliest-created request decides the request status shown; a PSO with no
                    // request gets null.
                    var psoReq = reqs.Where(x => x.PsoId == pso.Id).OrderBy(x => x.CREATE_DATE).FirstOrDefault();
                    RequestStatus? psoReqStatus = (psoReq == null) ? null : (RequestStatus?)psoReq.Status;

                    // A PSO without ActualXml gets NumberKeeping 0. ipoFileExists is true only for
                    // a positive EdsCount: null or 0 gives false, 2 gives true.
                    int numberKeeping = pso.ActualXml?.NumberKeeping ?? 0;
                    int? edsCount = pso.ActualXml?.IpoFile?.EdsCount;
                    bool ipoFileExists = (edsCount.HasValue) && (edsCount.Value > 0);

                    var pvm = new PsoViewModel();

                    pvm.Fill(pso.Id, pso.IsDeleted, pso.NumberIndex, pso.Title, pso.StoreAttribute,
                        psoReqStatus,
                        pso.Status,
                        pso.StatusDate,
                        numberKeeping, pso.BeginDeloNumber, pso.EndDeloNumber, pso.ActualXml != null,
                            ipoFileExists,
                            pso.AIS_invIndex, pso.RequestId,
                            pso.SostavilFIO, pso.SostavilPos, pso.SostavilEdsDat,
                            pso.UtverdilFIO, pso.UtverdilPos, pso.UtverdilEdsDat,
                            pso.IsDeleted, pso.IsProtected,
                            pso.SentProgressValue, pso.SentProgressTotal, pso.Note,
                            pso.DepDue, pso.DepName, pso.Year);

                    Psos.Add(pvm);
                }//foreach (var pso in psos)
            }//using

            // After refilling, notify the list, let the view sort it, and update the title.
            OnPropertyChanged(nameof(Psos));
            _doSort(true);
            OnPropertyChanged(nameof(PsosGroupTitle));

            // Counted from PsoPackets as they stand before the selection is restored below;
            // restoring the selection reloads the packets and counts again.
            OkPackCnt = PsoPackets.Count(x => x.PackageType == PackageType.LetterKP && x.RequestSentResult == SentPackageResultKind.Success);
            OnPropertyChanged(nameof(PacketsGroupTitle));

            // If the previously selected Id is no longer in the list, FirstOrDefault yields null
            // and nothing is selected. The first row is chosen only when nothing was selected
            // before. Each assignment reloads the packets through the SelectedPso setter.
            if (_previousId.HasValue)
                SelectedPso = Psos.FirstOrDefault(x => x.Id == _previousId);
            else
                SelectedPso = Psos.FirstOrDefault();

            // The filtered view is rebuilt because Psos changed, and the packets are reloaded once
            // more for the final selection.
            RefreshPsosCollection();
            RefreshPacketsList();
        }

        /// <summary>
        /// Lighter update used on sender events. It reads status, request, progress and note for
        /// all PSOs with an ActualXml and copies them onto rows already in Psos. No rows are added
        /// or removed, and rows the query does not return are left untouched. The year and
        /// department filters are not applied here because only existing rows are changed.
        /// </summary>
        void UpdatePsosList()
        {
            if (_init)
                return;

            var listWasDiffered = false;

            using (var db = new IPOContextA())
            {
                //Получаем списки ПСО и документов по заявкам
                var psos = db.PSO_LIST_ITEMS.Where(x => (x.ActualXml != null)).OrderBy(x => x.NumberIndex).Select(x => new
                {
                    x.Id,
                    x.Status,
                    x.StatusDate,
                    x.AIS_invIndex,
                    x.RequestId,
                    x.SentProgressValue,
                    x.SentProgressTotal,
                    x.Note
                }).ToList();
                // Set when the query returned any PSO, not when a row actually changed value.
                listWasDiffered = psos.Count != 0;
                var psoIds = psos.Select(x => x.Id).ToList();
                var reqs = db.WEB_REQUESTS.Where(x => psoIds.Contains(x.PsoId)).Select(x => new { x.Id, x.PsoId, x.Status, x.CREATE_DATE }).ToList();
                foreach (var pso in psos)
                {
                    var pvm = Psos.FirstOrDefault(x => x.Id == pso.Id);
                    if (pvm != null)
                    {
                        // As in the full reload, the earliest request per PSO supplies the request
                        // status.
                        var psoReq = reqs.Where(x => x.PsoId == pso.Id).OrderBy(x => x.CREATE_DATE).FirstOrDefault();
                        RequestStatus? psoReqStatus = (psoReq == null) ? null : (RequestStatus?)psoReq.Status;

                        pvm.RequestStatus = psoReqStatus;
                        pvm.IndexFromAis = pso.AIS_invIndex;
                        pvm.Status = pso.Status;
                        pvm.StatusDate = pso.StatusDate;
                        pvm.RequestId = pso.RequestId;
                        pvm.SentProgressValue = pso.SentProgressValue;
                        pvm.SentProgressTotal = pso.SentProgressTotal;
                        // Empty notes are stored as null, so the row receives null both for an
                        // empty and for a missing note.
                        pvm.Note = string.IsNullOrEmpty(pso.Note) ? null : pso.Note;
                        // An empty property name is the INotifyPropertyChanged convention for
                        // every property having changed, so each bound cell of the row is read
                        // again.
                        pvm.OnPropertyChanged(string.Empty);
                    }
                }//foreach (var pso in psos)
            }//using

            if (listWasDiffered)
            {
                OnPropertyChanged(nameof(Psos));
            }
        }

        /// <summary>
        /// Reads the progress values and note of one PSO again, but only when that PSO is in Psos.
        /// It then adds new packets of the selected PSO, which may be a different one.
        /// </summary>
        void UpdatePsoSentProgress(int psoId)
        {
            var psoViewModel = Psos.FirstOrDefault(x => x.Id == psoId);
            if (psoViewModel != null)
                using (var db = new IPOContextA())
                {
                    var psoForUpdate = db.PSO_LIST_ITEMS.Where(x => x.Id == psoId)
                        .Select(x => new
                        {
                            x.SentProgressValue,
                            x.SentProgressTotal,
                            x.Note
                        }).FirstOrDefault();
                    if (psoForUpdate != null)
                    {
                        psoViewModel.SentProgressValue = psoForUpdate.SentProgressValue;
                        psoViewModel.SentProgressTotal = psoForUpdate.SentProgressTotal;
                        psoViewModel.Note = string.IsNullOrEmpty(psoForUpdate.Note) ? null : psoForUpdate.Note;
                        RefreshPacketsListForPso();
                    }
                }
        }

        void RefreshPsosCollection()
        {
            // GetDefaultView returns the view that bound controls use for this collection, so
            // setting Filter here changes what the grid shows. The current item is then moved to
            // the first visible row.
            PsosView = CollectionViewSource.GetDefaultView(Psos);
            PsosView.Filter = PsoContainsFilter;
            PsosView.Refresh();
            PsosView.MoveCurrentToFirst();
            OnPropertyChanged(nameof(PsosView));
        }

        /// <summary>
        /// Splits the filter text on '+' into alternatives; a row is kept if any non-empty piece
        /// occurs, ignoring case, in its number, title or status text. Pieces are not trimmed one
        /// by one: '12+abc' matches rows containing '12' or 'abc', while '12 + abc' looks for '12 '
        /// and ' abc'. Text made only of '+' leaves no usable piece, so every row is hidden. An
        /// empty filter, or an item that is not a PsoViewModel, keeps the row.
        /// </summary>
        public bool PsoContainsFilter(object target)
        {
            var dialogViewModel = target as PsoViewModel;
            if (!string.IsNullOrEmpty(PsosFilterValue) && dialogViewModel != null)
            {
                var filterValues = PsosFilterValue.Trim().Split(delimiter);
                foreach (var filterValue in filterValues.Where(x => x.Length > 0))
                {
                    if (dialogViewModel.Number.ToString().ContainsIgnoreCase(filterValue))
                        return true;
                    if (dialogViewModel.Title.ContainsIgnoreCase(filterValue))
                        return true;
                    if (dialogViewModel.StatusStr.ContainsIgnoreCase(filterValue))
                        return true;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Queues the registration packet through PacketAutoSender; when registration already
        /// exists, the user must confirm a resend. The follow-up message appears only if
        /// AddRegPacketInRequest reports success through its out parameter.
        /// </summary>
        void SendRegOrg()
        {
            bool OK = true;

            if (IsRegistered())
            {
                var res = MessageBox.Show("Регистрация СЭД в АИС \"Ведомственный архив\" уже выполнена. Повторить отправку пакета \"Регистрация\"?", "Регистрация", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (res == MessageBoxResult.No)
                    OK = false;
            }

            if (OK)
            {
                CommandLogger.Instance.Write("Сформирована заявка на отправку пакета регистрации", nameof(SendRegOrg));
                bool res;
                PacketAutoSender.AddRegPacketInRequest(out res);
                if (res)
                    DialogFactory.ShowInfo("Сформирована заявка на отправку пакета \"Регистрация\". Результаты регистрации СЭД в АИС \"Ведомственный архив\" будут доступны в просмотре.", "Информация");
            }
        }

        private void ViewRegInfo()
        {
            var dlg = new RegistrationResultWindow();
            dlg.ShowDialog();
        }

        /// <summary>
        /// Registration counts as done when SEDINAIS_ITEMS has any row. Besides returning that, it
        /// updates RegStatus and OrgRegistered.
        /// </summary>
        bool IsRegistered()
        {
            bool res = false;
            using (var db = new IPOContextA())
            {
                res = db.SEDINAIS_ITEMS.Any();
            }

            RegStatus = res ? "Выполнена" : "Не выполнена";
            OrgRegistered = res;

            return res;
        }

        /// <summary>
        /// Queues a status request for the selected PSO. With no WEB_REQUESTS row for it, a
        /// PsoStatus request in CreatedToSend is added. With an existing row of any type, that row
        /// keeps its package type and is reset to CreatedToSend only if it was created more than 10
        /// seconds ago. Example: a row created 4 s ago is left as is, and one created 15 s ago is
        /// queued again. Errors are only traced, not shown.
        /// </summary>
        void GetPsoStatus()
        {
            // Disables GetPsoStatusCommand while the method runs. It is reset after the catch
            // block, so an error does not leave it set.
            GettingStatus = true;
            CommandLogger.Instance.Write(
                string.Format("Запрос статуса ПСО '{0}', {1} за {2} год, {3}",
                    SelectedPso.Number, SelectedPso.Title, SelectedPso.Year, SelectedPso.StoreAttributeName), nameof(GetPsoStatus));
            try
            {
                using (var db = new IPOContextA())
                {
                    var webReq = db.WEB_REQUESTS.FirstOrDefault(x => x.PsoId == SelectedPso.Id);
                    if (webReq == null)
                    {
                        var pso = db.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
                        pso.SetStatus(PsoStatusKind.StatusRequested);
                        var req = new WEB_REQUEST();
                        req.PsoId = pso.Id;
                        req.PackageType = PackageType.PsoStatus;
                        req.Status = RequestStatus.CreatedToSend;
                        db.WEB_REQUESTS.Add(req);
                        db.SaveChanges();
                    }
                    else
                    {
                        if ((DateTime.Now - webReq.CREATE_DATE).TotalSeconds > 10)
                        {
                            var pso = db.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
                            pso.SetStatus(PsoStatusKind.StatusRequested);
                            webReq.Status = RequestStatus.CreatedToSend;
                            db.SaveChanges();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                TraceLogger.Instance.Write(ex, nameof(GetPsoStatus));
            }
            GettingStatus = false;
        }

        /// <summary>
        /// Incremental packet refresh used by sender events: existing rows stay, and only packets
        /// not yet listed are added.
        /// </summary>
        void RefreshPacketsListForPso()
        {
            RefreshPacketsList(sameRecord: true);
        }

        /// <summary>
        /// Loads the packets of the selected PSO, newest transmission first. A full call clears the
        /// list first; with sameRecord, rows are kept and only unseen Ids are appended, so new rows
        /// land after the older ones. Nothing is loaded when no PSO is selected or it has no
        /// RequestId, and then OkPackCnt stays as it was.
        /// </summary>
        void RefreshPacketsList(bool sameRecord = false)
        {
            if (!sameRecord)
                PsoPackets.Clear();

            if (SelectedPso?.RequestId != null)
            {
                using (var db = new IPOContextA())
                {
                    // ResponseTs is cast to nullable so a package without a received reply yields
                    // null; XmlFile is the first element of the package.
                    var sentPackages = db.WEB_SENT_PACKAGES.Where(p => p.Pso != null && p.Pso.Id == SelectedPso.Id)
                        .OrderByDescending(p => p.DateOfTransmission)
                        .Select(p => new
                        {
                            psoId = p.Pso.Id,
                            p.Id,
                            RequestTs = p.DateOfTransmission,
                            p.PackType,
                            p.SentResult,
                            RequestId = p.PacketId,
                            ResponseTs = (DateTime?)p.ReceivedPackage.DateOfTransmission,
                            p.RequestDenyReason,
                            p.PacketIdPSO,
                            XmlFile = p.Elements.FirstOrDefault()
                        }).ToArray();

                    int k = 0;
                    while (k < sentPackages.Length)
                    {
                        var psop = sentPackages[k];
                        var xDocIdCode = psop.XmlFile?.XmlDoc?.IdentificationCode;
                        DateTime? xDocCreateTs = null;
                        if (psop.XmlFile?.XmlDoc != null)
                            xDocCreateTs = psop.XmlFile.XmlDoc.CreateTs;

                        // ShowAllPackets lists every package of the PSO. Otherwise only packages
                        // whose PacketIdPSO equals the PSO's RequestId are listed.
                        if (ShowAllPackets)
                        {
                            // The Id check prevents duplicate rows when the list is kept between
                            // calls.
                            if (!PsoPackets.Any(x => x.Id == psop.Id))
                            {
                                var pppvm = new PsoPacketViewModel(psop.Id, psop.RequestTs, psop.PackType, psop.SentResult, psop.RequestId, psop.ResponseTs, psop.RequestDenyReason);
                                pppvm.XDocIdCode = xDocIdCode;
                                pppvm.XDocCreateTs = xDocCreateTs;
                                PsoPackets.Add(pppvm);
                            }
                        }
                        else
                        {
                            if (psop.PacketIdPSO == SelectedPso.RequestId)
                            {
                                if (!PsoPackets.Any(x => x.Id == psop.Id))
                                {
                                    var pppvm = new PsoPacketViewModel(psop.Id, psop.RequestTs, psop.PackType, psop.SentResult, psop.RequestId, psop.ResponseTs, psop.RequestDenyReason);
                                    pppvm.XDocIdCode = xDocIdCode;
                                    pppvm.XDocCreateTs = xDocCreateTs;
                                    PsoPackets.Add(pppvm);
                                }
                            }
                        }
                        k++;
                    }
                    OkPackCnt = PsoPackets.Count(x => x.PackageType == PackageType.LetterKP && x.RequestSentResult == SentPackageResultKind.Success);
                }
            }

            // These notifications and the requery run even when nothing was loaded, so the title,
            // the list and the command states match the cleared or updated packets.
            OnPropertyChanged(nameof(SelectedPso));
            OnPropertyChanged(nameof(PsoPackets));
            OnPropertyChanged(nameof(PacketsGroupTitle));
            CommandManager.InvalidateRequerySuggested();
        }

        void RefreshPsoPacketsCollection()
        {
            // Same pattern as RefreshPsosCollection, applied to the packets grid.
            PsoPacketsView = CollectionViewSource.GetDefaultView(PsoPackets);
            PsoPacketsView.Filter = PsoPacketsContainsFilter;
            PsoPacketsView.Refresh();
            PsoPacketsView.MoveCurrentToFirst();
            OnPropertyChanged(nameof(PsoPacketsView));
        }

        /// <summary>
        /// Uses the same '+' alternatives rule as PsoContainsFilter, matched against the XML
        /// document id code, the request package id and the deny reason. Null or empty id codes and
        /// reasons are skipped rather than matched.
        /// </summary>
        public bool PsoPacketsContainsFilter(object target)
        {
            var dialogViewModel = target as PsoPacketViewModel;

            if (!string.IsNullOrEmpty(PsosPacketsFilterValue) && dialogViewModel != null)
            {
                var filterValues = PsosPacketsFilterValue.Trim().Split(delimiter);
                foreach (var filterValue in filterValues.Where(x => x.Length > 0))
                {
                    if (!string.IsNullOrEmpty(dialogViewModel.XDocIdCode) && dialogViewModel.XDocIdCode.ContainsIgnoreCase(filterValue))
                        return true;
                    if (dialogViewModel.RequestPackageId.ToString().ContainsIgnoreCase(filterValue))
                        return true;
                    if (!string.IsNullOrEmpty(dialogViewModel.RequestDenyReason) && dialogViewModel.RequestDenyReason.ContainsIgnoreCase(filterValue))
                        return true;
                }
                return false;
            }
            return true;
        }

        public void ViewPacketInfo()
        {
            if (SelectedPacket != null)
                PacketLogic.ViewPacketInfo(SelectedPacket.Id);
        }

        /// <summary>
        /// Passes the selected packet to PacketExporter; the command enables this only when a
        /// packet is selected.
        /// </summary>
        public void ExportPacketsOnDisk()
        {
            PacketExporter.ExportPackets(SelectedPacket);
        }

        /// <summary>
        /// Starts or resumes sending the selected PSO. With no request yet, it requires an
        /// ActualXml, sets PsoTransferRequested, calls UpdateIsProtected with SetFalse, clears
        /// RequestId and AIS_invIndex, and adds a Pso request for that XML in CreatedToSend. An
        /// existing request in another state is reset to CreatedToSend, and the PSO becomes
        /// PsoTransferResumed with protection cleared. An existing request already in CreatedToSend
        /// is left alone, and nothing is logged. Any error, including a missing XML, is shown in a
        /// dialog.
        /// </summary>
        async Task AddSendRequestAsync()
        {
            if (SelectedPso != null)
            {
                try
                {
                    using (var db = new IPOContextA())
                    {
                        var webReq = db.WEB_REQUESTS.FirstOrDefault(x => x.PsoId == SelectedPso.Id);
                        if (webReq == null)
                        {
                            var pso = db.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
                            if (pso.ActualXml == null)
                                throw new Exception("Отсутствует актуальный XML.");
                            pso.SetStatus(PsoStatusKind.PsoTransferRequested);
                            pso.UpdateIsProtected(SetProtectedKind.SetFalse);
                            pso.RequestId = null;
                            pso.AIS_invIndex = null;
                            WEB_REQUEST newWR = new WEB_REQUEST();
                            newWR.IDXmlPSO = pso.ActualXml.Id;
                            newWR.PsoId = pso.Id;
                            newWR.PackageType = PackageType.Pso;
                            newWR.Status = RequestStatus.CreatedToSend;

                            db.WEB_REQUESTS.Add(newWR);
                            db.SaveChanges();
                            CommandLogger.Instance.Write(
                                string.Format("Добавлен запрос на начало отправки ПСО '{0}' '{1}' за {2} год, {3}",
                                    SelectedPso.Number, SelectedPso.Title, SelectedPso.Year, SelectedPso.StoreAttributeName), nameof(AddSendRequestAsync));
                        }
                        else
                        {
                            if (webReq.Status != RequestStatus.CreatedToSend)
                            {
                                webReq.Status = RequestStatus.CreatedToSend;
                                var pso = db.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
                                pso.SetStatus(PsoStatusKind.PsoTransferResumed);
                                pso.UpdateIsProtected(SetProtectedKind.SetFalse);
                                db.SaveChanges();
                                CommandLogger.Instance.Write(
                                    string.Format("Добавлен запрос на продолжение отправки ПСО '{0}' '{1}' за {2} год, {3}",
                                        SelectedPso.Number, SelectedPso.Title, SelectedPso.Year, SelectedPso.StoreAttributeName), nameof(AddSendRequestAsync));
                            }
                        }
                    }
                    // The reload is inside the try block, so errors while reloading are also shown
                    // in the error dialog.
                    await RefreshPsosListAsync();
                }
                catch (Exception ex)
                {
                    DialogFactory.ShowError(ex.GetRootMessage(), "Ошибка");
                }
            }
        }

        /// <summary>
        /// Marks the PSO PausingPsoTransfer and adds a ReadyToPause Pso request for its actual XML
        /// unless one already exists, so repeated pauses do not stack requests. Both changes are
        /// saved in one SaveChanges call.
        /// </summary>
        async Task PauseSendingAsync()
        {
            if (SelectedPso != null)
            {
                using (var db = new IPOContextA())
                {
                    var pso = db.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
                    pso.SetStatus(PsoStatusKind.PausingPsoTransfer);

                    var exist = db.WEB_REQUESTS.Any(x => x.PsoId == pso.Id &&
                        x.IDXmlPSO == pso.ActualXml.Id &&
                        x.PackageType == PackageType.Pso &&
                        x.Status == RequestStatus.ReadyToPause);
                    if (!exist)
                    {
                        var req = new WEB_REQUEST();
                        req.PsoId = pso.Id;
                        req.IDXmlPSO = pso.ActualXml.Id;
                        req.PackageType = PackageType.Pso;
                        req.Status = RequestStatus.ReadyToPause;
                        db.WEB_REQUESTS.Add(req);
                    }
                    db.SaveChanges();
                }
                // The log entry is written after the reload and reads SelectedPso as the reload
                // restored it by Id.
                await RefreshPsosListAsync();
                CommandLogger.Instance.Write(
                    string.Format("Добавлен запрос на приостановку отправки ПСО '{0}' '{1}' за {2} год, {3}",
                        SelectedPso.Number, SelectedPso.Title, SelectedPso.Year, SelectedPso.StoreAttributeName), nameof(PauseSendingAsync));
            }
        }

        /// <summary>
        /// Stops the transfer. The status becomes PsoTransferStopped, and protection is released
        /// through ProcessIsProtected(false) only when no AIS inventory index was received. Every
        /// WEB_REQUESTS and DELIVERY_PLAN_ITEMS row of the PSO is deleted in one save.
        /// </summary>
        async Task StopSendingAsync()
        {
            if (SelectedPso != null)
            {
                using (var db = new IPOContextA())
                {
                    var pso = db.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
                    pso.SetStatus(PsoStatusKind.PsoTransferStopped);

                    if (string.IsNullOrEmpty(pso.AIS_invIndex))
                        pso.ProcessIsProtected(false);

                    var reqs = db.WEB_REQUESTS.Where(x => x.PsoId == pso.Id);
                    db.WEB_REQUESTS.RemoveRange(reqs);
                    var plans = db.DELIVERY_PLAN_ITEMS.Where(x => x.PsoId == pso.Id);
                    db.DELIVERY_PLAN_ITEMS.RemoveRange(plans);
                    db.SaveChanges();
                }
                await RefreshPsosListAsync();
                CommandLogger.Instance.Write(
                    string.Format("Добавлен запрос на прерывание отправки ПСО '{0}' '{1}' за {2} год, {3}",
                        SelectedPso.Number, SelectedPso.Title, SelectedPso.Year, SelectedPso.StoreAttributeName), nameof(StopSendingAsync));
            }
        }

        /// <summary>
        /// Start is offered only for Compiled, PsoTransferProcessing, PsoTransferPaused and
        /// RequestNotReady; any other status, or no selection, disables it.
        /// </summary>
        private bool AddSendRequest_IsEnabled
        {
            get
            {
                if (SelectedPso == null)
                    return false;
                if (SelectedPso.Status == PsoStatusKind.Compiled ||
                    SelectedPso.Status == PsoStatusKind.PsoTransferProcessing ||
                    SelectedPso.Status == PsoStatusKind.PsoTransferPaused ||
                    SelectedPso.Status == PsoStatusKind.RequestNotReady)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Pause is offered only while the transfer is requested or resumed, or waiting for
        /// resources in either of those states.
        /// </summary>
        private bool PauseSending_IsEnabled
        {
            get
            {
                if (SelectedPso == null)
                    return false;
                if (SelectedPso.Status == PsoStatusKind.PsoTransferRequested ||
                    SelectedPso.Status == PsoStatusKind.ResourcesWaiting ||
                    SelectedPso.Status == PsoStatusKind.PsoTransferResumed ||
                    SelectedPso.Status == PsoStatusKind.ResumedResourcesWaiting)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Stop is offered only in the processing, pausing, paused and Error states.
        /// </summary>
        private bool StopSending_IsEnabled
        {
            get
            {
                if (SelectedPso == null)
                    return false;
                if (SelectedPso.Status == PsoStatusKind.PsoTransferProcessing ||
                    SelectedPso.Status == PsoStatusKind.PausingPsoTransfer ||
                    SelectedPso.Status == PsoStatusKind.PsoTransferPaused ||
                    SelectedPso.Status == PsoStatusKind.Error)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Opens the detail window for the selected PSO when its PSOCount is non-zero, and shows a
        /// warning otherwise. The window is opened after the database context is disposed. A
        /// physically deleted PSO is reported as a warning through PsoPhysicallyDeletedException,
        /// and other errors as an error dialog. The list is reloaded in every case.
        /// </summary>
        async Task ViewPsoAsync()
        {
            bool allowViewDetails = false;
            int psoId = -1;
            try
            {
                using (IPOContextA db = new IPOContextA())
                {
                    var pso = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == SelectedPso.Id);
                    PsoBaseLogic.CheckPsoPhysicallyDeleted(pso, SelectedPso.Number, SelectedPso.StoreAttributeName);

                    if (pso.PSOCount == 0)
                    {
                        DialogFactory.ShowWarning("Для ПСО с индексом '" + pso.NumberIndex + "' и признаком хранения '" + pso.StoreAttribute.GetCaption() + "' еще не сформирован xml. Просмотр реквизитов XML для ПСО невозможен.", "Предупреждение");
                    }
                    else
                    {
                        allowViewDetails = true;
                        psoId = pso.Id;
                    }
                }
                if (allowViewDetails)
                {
                    var dlg = new PsoViewDetailsWindow(psoId);
                    dlg.ShowDialog();
                }
            }
            catch (PsoPhysicallyDeletedException psoPhysDeleEx)
            {
                DialogFactory.ShowWarning(psoPhysDeleEx.GetRootMessage(), "Предупреждение");
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.GetRootMessage(), "Ошибка");
            }
            await RefreshPsosListAsync();
        }

        #endregion actions
        /// <summary>
        /// IUpdate entry point: refreshes the department data from the base class first, then runs
        /// the full reload with the current department and year.
        /// </summary>
        public async Task UpdateAsync()
        {
            await RefreshDepartmentAsync();
            await RefreshPsosListAsync();
        }
    }
}
