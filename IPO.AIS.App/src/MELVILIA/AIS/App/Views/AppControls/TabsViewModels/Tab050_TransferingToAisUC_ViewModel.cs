/*
 * View model for a tab that lists PSO records from the database, lets the user queue, pause, stop
 * or status-check their sending by writing PSO statuses and WEB_REQUEST rows, and shows the sent
 * packages of the selected PSO. InitVM must run first: it reads settings, subscribes to department
 * changes and to the static PacketAutoSender events, and does the first load. RefreshPsosList
 * rebuilds Psos from the database and restores the selection, and the SelectedPso setter then
 * reloads PsoPackets. Sender events are marshalled to the UI thread and patch existing rows in
 * place instead of rebuilding. Command availability depends on SelectedPso.Status and is
 * re-evaluated through CommandManager.InvalidateRequerySuggested.
 */
using MELVILIA.AIS.App.ViewModels;
using System.Threading.Tasks;
using SolteTia.CommonUI;
using SolteTia.Enums;
using SolteTia.Database;
using SolteTia.Loggers;
using SolteTia.Extensions;
using EdExtensions;
using SolteTia.TelleNor;
using SolteTia.WebService.IntegraService;
using LinqKit;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
	public sealed class Tab050_TransferingToAisUC_ViewModel : DepartmentContainerVM, IUpdate
	{
		#region Переменные
		/// <summary>
		/// Guard for RefreshPsosList and UpdatePsosList: while it is true both return without
		/// touching Psos. InitVM sets it to false before the first load.
		/// </summary>
		bool _init = false;
		/// <summary>
		/// Separates alternative terms in both text filters. For example "12+draft" keeps a row if
		/// any searched field contains "12" or "draft", ignoring case.
		/// </summary>
		const char delimiter = '+';
		/// <summary>
		/// These three are filled in InitVM from the first LICENCE_ITEMS row.
		/// </summary>
		string _LicenseOrgName;
		string _LicenseUNP;
		string _LicenseUNPF;
		/// <summary>
		/// Sort callback passed to InitVM and called with true after every rebuild of Psos, so
		/// RefreshPsosList needs InitVM to have run first.
		/// </summary>
		Action<bool> _doSort = null;

		PsoViewModel _selectedPso;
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

		int _okPackCnt = 0;
		PsoPacketViewModel _selectedPacket;

		string _psosFilterValue;
		string _psosPacketsFilterValue;
		string _regStatus;
		bool _orgRegistered;
		bool _showAllPsos;
		bool _hideAcceptedPsos;
		bool _showAllPackets;
		public List<string> TransferStatusesList { get; set; }
		#endregion

		public Tab050_TransferingToAisUC_ViewModel() : base(nameof(Tab050_TransferingToAisUC_ViewModel))
		{
			RefreshPsosCommand = new RelayCommand(RefreshPsosList);
			SendRegOrgCommand = new RelayCommand(SendRegOrg);
			AddSendRequestCommand = new RelayCommand(AddSendRequest, x => AddSendRequest_IsEnabled);
			PauseSendingCommand = new RelayCommand(PauseSending, x => PauseSending_IsEnabled);
			StopSendingCommand = new RelayCommand(StopSending, x => StopSending_IsEnabled);
			// Status checks are offered only while no check is running and the PSO is in one of
			// the states _150, _160, _190, _200, _210 or _220.
			GetPsoStatusCommand = new RelayCommand(GetPsoStatus, x => SelectedPso != null && !GettingStatus && (SelectedPso.Status == PsoStatusKind._150_СформЗаявкаНаПрерывАвтОтпр || SelectedPso.Status == PsoStatusKind._160_АвтОтпрУспешЗавершСлужбой || SelectedPso.Status == PsoStatusKind._190_СформЗаявкаНаПроверСтатусаПСО || SelectedPso.Status == PsoStatusKind._200_СтатусПСОвАИССформирована || SelectedPso.Status == PsoStatusKind._210_СтатусПСОвАИСОтклонена || SelectedPso.Status == PsoStatusKind._220_СтатусПСОвАИСПринята));

			RefreshPacketsCommand = new RelayCommand(RefreshPacketsListForPso);
			ViewPacketInfoCommand = new RelayCommand(ViewPacketInfo, x => SelectedPacket != null);
			ExportPacketsOnDiskCommand = new RelayCommand(ExportPacketsOnDisk, x => SelectedPacket != null);
			ViewRegInfoCommand = new RelayCommand(ViewRegInfo);
			ViewPsoCommand = new RelayCommand(() => ViewPso(), x => SelectedPso != null);

			Psos = new ObservableCollection<PsoViewModel>();
			PsoPackets = new ObservableCollection<PsoPacketViewModel>();
			TransferStatusesList = new List<string>
			{
				"Все результаты",
				"Принят успешно",
				"Принят с ошибками",
				"Отклонён"
			};
		}

		#region PublicPops
		public ObservableCollection<PsoViewModel> Psos { get; set; }
		public ICollectionView PsosView { get; private set; }
		public ObservableCollection<PsoPacketViewModel> PsoPackets { get; set; }
		public ICollectionView PsoPacketsView { get; private set; }
		/// <summary>
		/// Counts every loaded row, not only the rows that pass the text filter.
		/// </summary>
		public string PsosGroupTitle { get => string.Format("{0} [{1}]", "ПСО ДЛЯ ПЕРЕДАЧИ В АИС", Psos.Count); }
		public string PacketsGroupTitle { get => string.Format("ПАКЕТЫ [{0}]; ПРИНЯТО ДОКУМЕНТОВ [{1}]", PsoPackets.Count, OkPackCnt); }

		/// <summary>
		/// Id of the PSO that was selected before a rebuild, or null when nothing was selected. It
		/// is used to find the same PSO in the new list.
		/// </summary>
		private int? _previousId = 0;
		public PsoViewModel SelectedPso
		{
			get => this._selectedPso;
			// Every assignment reloads the packet list from scratch, because RefreshPacketsList is
			// called without sameRecord and so clears PsoPackets first.
			set
			{
				this.SetPropertyCustom(ref this._selectedPso, value);
				RefreshPacketsList();
			}
		}

		public int OkPackCnt
		{
			get => this._okPackCnt;
			set => this.SetPropertyCustom(ref this._okPackCnt, value);
		}

		public PsoPacketViewModel SelectedPacket
		{
			get => this._selectedPacket;
			set => SetPropertyCustom(ref this._selectedPacket, value);
		}

		public string PsosFilterValue
		{
			get => _psosFilterValue;
			// Changing the text reapplies the filter to the default view of Psos and moves the
			// current item to the first row that passes.
			set
			{
				this.SetPropertyCustom(ref this._psosFilterValue, value);
				RefreshPsosCollection();
			}
		}

		public string PsosPacketsFilterValue
		{
			get => _psosPacketsFilterValue;
			set
			{
				this.SetPropertyCustom(ref this._psosPacketsFilterValue, value);
				RefreshPsoPacketsCollection();
			}
		}

		public string RegStatus
		{
			get => this._regStatus;
			set => this.SetPropertyCustom(ref this._regStatus, value);
		}

		public bool OrgRegistered
		{
			get => this._orgRegistered;
			set => this.SetPropertyCustom(ref this._orgRegistered, value);
		}

		bool _gettingStatus = false;
		public bool GettingStatus
		{
			get => _gettingStatus;
			set => this.SetPropertyCustom(ref this._gettingStatus, value);
		}

		public bool ShowAllPsos
		{
			get => this._showAllPsos;
			// This toggle and HideAcceptedPsos change the database query, so setting either one
			// rebuilds Psos rather than only refiltering the view.
			set
			{
				this.SetPropertyCustom(ref this._showAllPsos, value);
				RefreshPsosList();
			}
		}

		public bool HideAcceptedPsos
		{
			get => this._hideAcceptedPsos;
			set
			{
				this.SetPropertyCustom(ref this._hideAcceptedPsos, value);
				RefreshPsosList();
			}
		}

		public bool ShowAllPackets
		{
			get => this._showAllPackets;
			// When true, every package of the selected PSO is listed. When false, only packages
			// whose PacketIdPSO equals the PSO's RequestId are listed.
			set
			{
				this.SetPropertyCustom(ref this._showAllPackets, value);
				RefreshPacketsList();
			}
		}
		#endregion
		#region Общие
		/// <summary>
		/// If no AIS_ITEMS row exists, an error is shown and the method returns before the list is
		/// loaded or the sender events are subscribed. Only the sort callback is kept in that case.
		/// LICENCE_ITEMS.First() throws if the licence table is empty.
		/// </summary>
		public void InitVM(Action<bool> doSort)
		{
			this._doSort = doSort;

			using (IPOContext c = new IPOContext(DbConnectKind.UseGeneral))
			{
				var aisService = c.AIS_ITEMS.FirstOrDefault();
				if (aisService == null)
				{
					DialogFactory.ShowError("Не задан URL для взаимодействия в АИС Ведомственный Архив. Внесите данные в настройки и перезапустите приложение.", "Проверка параметров");
					return;
				}
				var licInfo = c.LICENCE_ITEMS.First();
				this._LicenseOrgName = licInfo.OrgName;
				this._LicenseUNP = licInfo.UNP;
				this._LicenseUNPF = licInfo.UNPF;
			}

			// The department container raises this after a department change, and the list is
			// requeried for the new department.
			this.departmentUpdated += () =>
			{
				RefreshPsosList();
			};

			this._init = false;
			OnPropertyChanged(nameof(TransferStatusesList));
			RefreshPsosList();

			// These are static events, so the handlers receive updates from the background sender
			// for every PSO.
			PacketAutoSender.OnCompleteCycleIteration += PacketSenderTask_OnCompleteCycleIteration;
			PacketAutoSender.OnPsoSentProgressChanged += PacketSenderTask_OnPsoSentProgressChanged;
			PacketAutoSender.AfterSuccessRegistration += PacketSenderTask_AfterSuccessRegistration;
		}

		private void PacketSenderTask_OnCompleteCycleIteration(object sender, EventArgs e)
		{
			// Psos is rebuilt by the UI thread too, so its rows are updated there.
			Application.Current.Dispatcher.Invoke(() =>
			{
				UpdatePsosList();
				OnPropertyChanged("SelectedPso");
				RefreshPacketsListForPso();
			});
			// Runs after the synchronous Invoke has returned, so the commands' CanExecute checks
			// see the updated statuses.
			CommandManager.InvalidateRequerySuggested();
		}

		private void PacketSenderTask_OnPsoSentProgressChanged(object sender, OnPsoSentProgressChangedEventArgs e)
		{
			// Invoke blocks the sender thread until the UI thread has patched the row, so progress
			// updates are applied in the order they are raised.
			Application.Current.Dispatcher.Invoke(() =>
			{
				UpdatePsoSentProgress(e.PsoId);
				OnPropertyChanged("SelectedPso");
				CommandManager.InvalidateRequerySuggested();
			});

			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// Shows a confirmation and then re-reads the registration flag, which updates RegStatus
		/// and OrgRegistered.
		/// </summary>
		private void PacketSenderTask_AfterSuccessRegistration(object sender, EventArgs e)
		{
			DialogFactory.ShowInfo("OK", "Информация");
			IsRegistered();
		}

		/// <summary>
		/// Full rebuild of Psos: it clears the collection, requeries the database, filters by
		/// allowed departments, restores the selection and reapplies the view filter. The packet
		/// list is reloaded as part of this.
		/// </summary>
		private void RefreshPsosList()
		{
			if (this._init)
				return;
			// Called on every rebuild so the registration status shown on the tab stays current.
			IsRegistered();
			// The Id is saved before Clear empties the collection, so the same PSO can be
			// reselected afterwards.
			if (this.SelectedPso != null)
				this._previousId = this.SelectedPso.Id;
			else
				this._previousId = null;
			Psos.Clear();

			// The predicate starts as always-true and is narrowed with And. The year is always
			// applied, and the department only when one is chosen.
			ExpressionStarter<PSO_LIST_ITEM> psoFilter = PredicateBuilder.New<PSO_LIST_ITEM>(x => true);
			psoFilter = psoFilter.And(x => x.Year == this.SelectedDepYear);
			if (this.Department != null)
				psoFilter = psoFilter.And(x => x.DepDue == this.Department.DUE);
			// With ShowAllPsos on, every status is listed. With it off, PSOs in the early statuses
			// _000, _001 and _010 are excluded. HideAcceptedPsos additionally drops status _220 in
			// both cases.
			if (ShowAllPsos)
			{
				if (this.HideAcceptedPsos)
					psoFilter = psoFilter.And(x => x.Status != PsoStatusKind._220_СтатусПСОвАИСПринята);
			}
			else
			{
				psoFilter = psoFilter.And(x => x.Status != PsoStatusKind._001_ИдетФормXmlДляПСО
							   && x.Status != PsoStatusKind._010_СформXmlДляПСО
							   && x.Status != PsoStatusKind._000_ПСОСоздана);
				if (this.HideAcceptedPsos)
					psoFilter = psoFilter.And(x => x.Status != PsoStatusKind._220_СтатусПСОвАИСПринята);
			}

			using (IPOContext c = new IPOContext(DbConnectKind.UseGeneral))
			{
				// The projection loads only the columns the row needs. It includes the ActualXml
				// navigation, which is read after the context query runs.
				var source = c.PSO_LIST_ITEMS.Where(psoFilter).Select(x => new
				{
					x.Id,
					x.IsDeleted,
					x.NumberIndex,
					x.Title,
					x.StoreAttribute,
					x.Status,
					x.StatusDate,
					x.ActualXml,
					x.BeginDeloNumber,
					x.EndDeloNumber,
					x.AIS_invIndex,
					x.RequestId,

					x.SostavilFIO,
					x.SostavilPos,
					x.SostavilEdsDat,
					x.UtverdilFIO,
					x.UtverdilPos,
					x.UtverdilEdsDat,
					x.IsProtected,
					x.SentProgressValue,
					x.SentProgressTotal,
					x.Note,

					x.DepDue,
					x.DepName,
					x.Year
				}).ToList();
				List<int> psoIds = source.Select(x => x.Id).ToList();

				// Requests for all loaded PSOs are fetched in one query and matched to each PSO in
				// memory.
				var reqsStats = c.WEB_REQUESTS
					.Where(x => psoIds.Contains(x.PsoId))
					.Select(x => new
					{
						x.Id,
						x.PsoId,
						x.Status,
						x.CREATE_DATE
					}).ToList();

				// The async department query is run on the thread pool and waited on, so the UI
				// thread blocks until it finishes. Running it on the pool avoids resuming on the
				// blocked UI thread.
				var deps = Task.Run(() => ApiQueriesCustom.GetDepartmentsByDepositRightAsync()).GetAwaiter().GetResult();

				foreach (var pso in source)
				{
					// PSOs whose department is not in the returned list are skipped, even when
					// they passed the database filter.
					if (!deps.Any(x => x.DUE == pso.DepDue))
						continue;

					// Uses the status of the earliest-created request for the PSO, or null when
					// there is none.
					var requestStatus = reqsStats.Where(x => x.PsoId == pso.Id).OrderBy(x => x.CREATE_DATE).FirstOrDefault()?.Status;
					int numberKeeping = pso.ActualXml?.NumberKeeping ?? 0;
					// A PSO counts as closed when its actual XML has a file with at least one EDS.
					// With no XML, numberKeeping is 0 and isClosed is false.
					bool isClosed = (pso.ActualXml?.IpoFile?.EdsCount ?? 0) > 0;

					var pvm = new PsoViewModel();
					pvm.Fill(pso.Id, pso.IsDeleted, pso.NumberIndex, pso.Title, pso.StoreAttribute, requestStatus,
						pso.Status, pso.StatusDate, numberKeeping, pso.BeginDeloNumber, pso.EndDeloNumber,
						pso.ActualXml != null, isClosed, pso.AIS_invIndex, pso.RequestId, pso.SostavilFIO, pso.SostavilPos, pso.SostavilEdsDat,
						pso.UtverdilFIO, pso.UtverdilPos, pso.UtverdilEdsDat, logicalyDeleted: pso.IsDeleted, isProtected: pso.IsProtected, pso.SentProgressValue, pso.SentProgressTotal, pso.Note,
						depDue: pso.DepDue, depName: pso.DepName, year: pso.Year);
					Psos.Add(pvm);
				}
			}

			OnPropertyChanged(nameof(Psos));
			this._doSort(true);

			OnPropertyChanged(nameof(PsosGroupTitle));
			// At this point PsoPackets still holds the packets of the previously selected PSO. The
			// count is computed again when the packet list reloads.
			OkPackCnt = PsoPackets.Count(x => x.PackageType == PackageType.eo && x.RequestSentResult == SentPackageResultKind.Принят_без_ошибок);
			OnPropertyChanged(nameof(PacketsGroupTitle));

			// If the previously selected Id is no longer in the list, FirstOrDefault gives null
			// and the selection is cleared. Nothing is selected when the list is empty.
			if (this._previousId != null)
				this.SelectedPso = Psos.FirstOrDefault(x => x.Id == this._previousId);
			else
				this.SelectedPso = Psos.FirstOrDefault();

			RefreshPsosCollection();
			RefreshPacketsList();
		}

		/// <summary>
		/// Patches existing rows in place for the background sender. It reads every PSO that has an
		/// actual XML, regardless of the tab's filters, and updates only rows already in Psos, so
		/// rows are never added or removed here.
		/// </summary>
		private void UpdatePsosList()
		{
			if (this._init)
				return;

			bool somethingChanged = false;
			using (IPOContext c = new IPOContext(DbConnectKind.UseGeneral))
			{
				var source = c.PSO_LIST_ITEMS.Where(p => p.ActualXml != null).OrderBy(p => p.NumberIndex).Select(x => new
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
				// Becomes true whenever the query returned any rows, even if no field value
				// differs.
				somethingChanged = source.Count > 0;
				List<int> psoIds = source.Select(x => x.Id).ToList();
				var reqsStats = c.WEB_REQUESTS
					.Where(x => psoIds.Contains(x.PsoId))
					.Select(x => new
					{
						x.Id,
						x.PsoId,
						x.Status,
						x.CREATE_DATE
					}).ToList();

				foreach (var pso in source)
				{
					var pvm = Psos.FirstOrDefault(x => x.Id == pso.Id);
					if (pvm != null)
					{
						var requestStatus = reqsStats.Where(x => x.PsoId == pso.Id).OrderBy(x => x.CREATE_DATE).FirstOrDefault()?.Status;
						pvm.RequestStatus = requestStatus;
						pvm.IndexFromAis = pso.AIS_invIndex;
						pvm.Status = pso.Status;
						pvm.StatusDate = pso.StatusDate;
						pvm.RequestId = pso.RequestId;
						pvm.SentProgressValue = pso.SentProgressValue;
						pvm.SentProgressTotal = pso.SentProgressTotal;
						// An empty note is stored as null, so the row treats empty and missing
						// notes the same way.
						pvm.Note = string.IsNullOrEmpty(pso.Note) ? null : pso.Note;
						// An empty property name tells bindings that all properties of the row may
						// have changed.
						pvm.OnPropertyChanged(string.Empty);
					}
				}
			}
			if (somethingChanged)
			{
				OnPropertyChanged(nameof(Psos));
			}
		}

		/// <summary>
		/// Refreshes only the progress counters and note of one row. The packets of the selected
		/// PSO, which is not necessarily psoId, are then appended without clearing.
		/// </summary>
		private void UpdatePsoSentProgress(int psoId)
		{
			var pso = Psos.FirstOrDefault(x => x.Id == psoId);
			if (pso != null)
			{
				using (IPOContext c = new IPOContext(DbConnectKind.UseGeneral))
				{
					var item = c.PSO_LIST_ITEMS.Where(x => x.Id == psoId).Select(x => new { x.SentProgressValue, x.SentProgressTotal, x.Note }).FirstOrDefault();
					if (item != null)
					{
						pso.SentProgressValue = item.SentProgressValue;
						pso.SentProgressTotal = item.SentProgressTotal;
						pso.Note = string.IsNullOrEmpty(item.Note) ? null : item.Note;

						RefreshPacketsListForPso();
					}
				}
			}
		}

		private void RefreshPsosCollection()
		{
			// For the same Psos instance, GetDefaultView returns the same view, so the filter is
			// reassigned and the view re-evaluated rather than replaced.
			PsosView = CollectionViewSource.GetDefaultView(Psos);
			PsosView.Filter = PsoContainsFilter;
			PsosView.Refresh();
			PsosView.MoveCurrentToFirst();
			OnPropertyChanged(nameof(PsosView));
		}

		/// <summary>
		/// Rows pass when the filter text is null or empty. Otherwise the trimmed text is split on
		/// '+', empty pieces are ignored, and a row passes if its number, title or status text
		/// contains any piece. If no non-empty piece remains, for example with "+", every row is
		/// rejected.
		/// </summary>
		public bool PsoContainsFilter(Object target)
		{
			PsoViewModel targetNode = target as PsoViewModel;
			if (!string.IsNullOrEmpty(_psosFilterValue) && targetNode != null)
			{
				string[] filterStrs = this._psosFilterValue.Trim().Split(delimiter);
				foreach (var str in filterStrs.Where(x => x.Length > 0))
				{
					if (targetNode.Number.ToString().ContainsIgnoreCase(str))
						return true;
					if (targetNode.Title.ContainsIgnoreCase(str))
						return true;
					if (targetNode.StatusStr.ContainsIgnoreCase(str))
						return true;
				}
				return false;
			}

			return true;
		}

		/// <summary>
		/// When a registration already exists, the user is asked before queuing another
		/// registration package. A message is shown only if the sender reports that the request was
		/// added.
		/// </summary>
		private void SendRegOrg()
		{
			bool reg = true;
			if (this.IsRegistered())
			{
				var mres = MessageBox.Show("Регистрация СЭД в АИС \"Ведомственный архив\" уже выполнена. Повторить отправку пакета \"Регистрация\"?", "Регистрация", MessageBoxButton.YesNo, MessageBoxImage.Question);
				if (mres == MessageBoxResult.No)
					reg = false;
			}

			if (reg)
			{
				CommandLogger.Instance.Write($"Сформирована заявка на отправку пакета регистрации");
				PacketAutoSender.AddRegPacketInRequest(out bool added);
				if (added)
					DialogFactory.ShowInfo("Сформирована заявка на отправку пакета \"Регистрация\". Результаты регистрации СЭД в АИС \"Ведомственный архив\" будут доступны в просмотре.", "Информация");
			}
		}

		private void ViewRegInfo()
		{
			Views.AppWindows.RegistrationResultWindow wnd = new Views.AppWindows.RegistrationResultWindow();
			wnd.ShowDialog();
		}

		/// <summary>
		/// Registration counts as done when SEDINAIS_ITEMS has any row. As a side effect, the
		/// result is pushed into RegStatus and OrgRegistered.
		/// </summary>
		private bool IsRegistered()
		{
			bool res = false;
			using (IPOContext c = new IPOContext(DbConnectKind.UseGeneral))
			{
				res = c.SEDINAIS_ITEMS.Any();
			}
			RegStatus = res ? "Выполнена" : "Не выполнена";
			OrgRegistered = res;
			return res;
		}

		private void GetPsoStatus()
		{
			// This flag disables the status command while the request is written. It is reset
			// after the try block, so it is cleared even when an exception is logged.
			GettingStatus = true;
			CommandLogger.Instance.Write($"Запрос статуса ПСО '{SelectedPso.Number}', {SelectedPso.Title} за {SelectedPso.Year} год, {SelectedPso.StoreAttributeName}");
			try
			{
				using (IPOContext c = new IPOContext(DbConnectKind.UseGeneral))
				{
					// Takes the first request of the PSO, whatever its package type. A new status
					// request is created only when the PSO has no request at all.
					var request = c.WEB_REQUESTS.FirstOrDefault(x => x.PsoId == SelectedPso.Id);
					if (request == null)
					{
						var pso = c.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
						pso.SetStatus(PsoStatusKind._190_СформЗаявкаНаПроверСтатусаПСО);

						request = new WEB_REQUEST()
						{
							PsoId = pso.Id,
							PackageType = PackageType.КодСоответствиеПФ,
							Status = RequestStatus._10_ОжидаетОтправки
						};
						c.WEB_REQUESTS.Add(request);
						c.SaveChanges();
					}
					else
					{
						// An existing request is re-armed only if it was created more than 10
						// seconds ago. For example, a request created 4 s earlier leaves both the
						// request and the PSO status unchanged, and its package type is kept.
						if ((DateTime.Now - request.CREATE_DATE).TotalSeconds > 10)
						{
							var pso = c.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
							pso.SetStatus(PsoStatusKind._190_СформЗаявкаНаПроверСтатусаПСО);

							request.Status = RequestStatus._10_ОжидаетОтправки;
							c.SaveChanges();
						}
					}
				}
			}
			catch (Exception ex)
			{
				TraceLogger.Instance.Write(ex);
			}

			GettingStatus = false;
		}

		/// <summary>
		/// Reloads packets for the same PSO without clearing, so only packages with new Ids are
		/// appended and rows already listed keep their old values.
		/// </summary>
		private void RefreshPacketsListForPso()
		{
			this.RefreshPacketsList(sameRecord: true);
		}

		/// <summary>
		/// Without a selected PSO that has a RequestId, the list is only cleared (unless
		/// sameRecord) and the change notifications below are still raised.
		/// </summary>
		private void RefreshPacketsList(bool sameRecord = false)
		{
			if (!sameRecord)
				this.PsoPackets.Clear();
			if (this.SelectedPso != null && this.SelectedPso.RequestId.HasValue)
			{
				using (IPOContext c = new IPOContext(DbConnectKind.UseGeneral))
				{
					// Packages are ordered newest transmission first. Only the first element of
					// each package is loaded, and it supplies the XML identification code and
					// creation time.
					var source = c.WEB_SENT_PACKAGES.Where(p => p.Pso != null && p.Pso.Id == SelectedPso.Id).OrderByDescending(p => p.DateOfTransmission)
						.Select(p => new
						{
							psoId = p.Pso.Id,
							p.Id,
							p.DateOfTransmission,
							p.PackType,
							p.SentResult,
							p.PacketId,
							ReceivedTs = p.ReceivedPackage == null ? null : (DateTime?)p.ReceivedPackage.DateOfTransmission,
							p.RequestDenyReason,
							p.PacketIdPSO,
							ics = p.Elements.FirstOrDefault()
						}).ToArray();
					for (int i = 0; i < source.Length; i++)
					{
						var p = source[i];
						string packIdCode = p.ics?.XmlDoc?.IdentificationCode;
						DateTime? packCreateTs = null;
						if (p.ics?.XmlDoc != null)
							packCreateTs = p.ics.XmlDoc.CreateTs;

						if (this.ShowAllPackets)
						{
							// The Id check prevents duplicates when packets are appended with
							// sameRecord set to true.
							if (!this.PsoPackets.Any(x => x.Id == p.Id))
							{
								var newPsoPack = new PsoPacketViewModel(p.Id, p.DateOfTransmission, p.PackType, p.SentResult, p.PacketId, p.ReceivedTs, p.RequestDenyReason);
								newPsoPack.XDocIdCode = packIdCode;
								newPsoPack.XDocCreateTs = packCreateTs;
								this.PsoPackets.Add(newPsoPack);
							}
						}
						else
						{
							if (p.PacketIdPSO == SelectedPso.RequestId)
							{
								if (!this.PsoPackets.Any(x => x.Id == p.Id))
								{
									var newPsoPack = new PsoPacketViewModel(p.Id, p.DateOfTransmission, p.PackType, p.SentResult, p.PacketId, p.ReceivedTs, p.RequestDenyReason);
									newPsoPack.XDocIdCode = packIdCode;
									newPsoPack.XDocCreateTs = packCreateTs;
									this.PsoPackets.Add(newPsoPack);
								}
							}
						}
					}
					// Accepted documents are counted as document (eo) packets accepted without errors
					// among the packets currently listed, so the count depends on ShowAllPackets.
					this.OkPackCnt = this.PsoPackets.Count(x => x.PackageType == PackageType.eo && x.RequestSentResult == SentPackageResultKind.Принят_без_ошибок);
				}
			}
			OnPropertyChanged(nameof(SelectedPso));
			OnPropertyChanged(nameof(PsoPackets));
			OnPropertyChanged(nameof(PacketsGroupTitle));
			// The pause, stop and status commands depend on SelectedPso, so their enabled state is
			// re-evaluated here.
			CommandManager.InvalidateRequerySuggested();
		}

		private void RefreshPsoPacketsCollection()
		{
			PsoPacketsView = CollectionViewSource.GetDefaultView(PsoPackets);
			PsoPacketsView.Filter = PsoPacketsContainsFilter;
			PsoPacketsView.Refresh();
			PsoPacketsView.MoveCurrentToFirst();
			OnPropertyChanged(nameof(PsoPacketsView));
		}

		/// <summary>
		/// Same matching rules as PsoContainsFilter, applied to the XML identification code, the
		/// request package Id and the deny reason. Empty codes and reasons are skipped.
		/// </summary>
		public bool PsoPacketsContainsFilter(Object target)
		{
			PsoPacketViewModel targetNode = target as PsoPacketViewModel;
			if (!string.IsNullOrEmpty(this.PsosPacketsFilterValue) && targetNode != null)
			{
				string[] filterStrs = this.PsosPacketsFilterValue.Trim().Split(delimiter);
				foreach (var str in filterStrs.Where(x => x.Length > 0))
				{
					if (!string.IsNullOrEmpty(targetNode.XDocIdCode) && targetNode.XDocIdCode.ToString().ContainsIgnoreCase(str))
						return true;
					if (targetNode.RequestPackageId.ToString().ContainsIgnoreCase(str))
						return true;
					if (!string.IsNullOrEmpty(targetNode.RequestDenyReason) && targetNode.RequestDenyReason.ContainsIgnoreCase(str))
						return true;
				}
				return false;
			}

			return true;
		}

		public void ViewPacketInfo()
		{
			if (this.SelectedPacket != null)
				PacketLogic.ViewPacketInfo(this.SelectedPacket.Id);
		}

		/// <summary>
		/// The command allows this only when SelectedPacket is not null, so no further check is
		/// made here.
		/// </summary>
		public void ExportPacketsOnDisk()
		{
			PacketExporter.ExportPackets(SelectedPacket);
		}

		private void AddSendRequest()
		{
			if (SelectedPso != null)
			{
				try
				{
					using (IPOContext c = new IPOContext(DbConnectKind.UseGeneral))
					{
						// Like GetPsoStatus, this looks at the first request of the PSO of any
						// type. A brand-new send request is created only when none exists.
						var request = c.WEB_REQUESTS.FirstOrDefault(x => x.PsoId == SelectedPso.Id);
						if (request == null)
						{
							var pso = c.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
							// This exception is caught below and its root message is shown.
							// Because of that, the list is not refreshed.
							if (pso.ActualXml == null)
								throw new Exception("Отсутствует актуальный XML.");
							pso.SetStatus(PsoStatusKind._100_ЗаявленаОтправка);
							pso.UpdateIsProtected(SetProtectedKind.ПередОтправкой);
							// Clearing the request Id and AIS index means no packages are listed
							// for this PSO until a new request Id is assigned.
							pso.RequestId = null;
							pso.AIS_invIndex = null;

							request = new WEB_REQUEST()
							{
								IDXmlPSO = pso.ActualXml.Id,
								PsoId = pso.Id,
								PackageType = PackageType.saveAcceptanceInventory,
								Status = RequestStatus._10_ОжидаетОтправки
							};
							c.WEB_REQUESTS.Add(request);
							c.SaveChanges();
							CommandLogger.Instance.Write($"Добавлен запрос на начало отправки ПСО '{SelectedPso.Number}' '{SelectedPso.Title}' за {SelectedPso.Year} год, {SelectedPso.StoreAttributeName}");
						}
						else
						{
							// An existing request that is not already Added is re-armed to
							// continue sending, and the inventory status is set to the
							// continue request rather than restarting registration.
							if (request.Status != RequestStatus._10_ОжидаетОтправки)
							{
								request.Status = RequestStatus._10_ОжидаетОтправки;

								var pso = c.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
								pso.SetStatus(PsoStatusKind._140_СформЗаявкаНаПродолжАвтОтпр);
								pso.UpdateIsProtected(SetProtectedKind.ПередОтправкой);
								c.SaveChanges();
								CommandLogger.Instance.Write($"Добавлен запрос на продолжение отправки ПСО '{SelectedPso.Number}' '{SelectedPso.Title}' за {SelectedPso.Year} год, {SelectedPso.StoreAttributeName}");
							}
						}
					}
					this.RefreshPsosList();
				}
				catch (Exception ex)
				{
					DialogFactory.ShowError(ex.GetRootMessage(), "Ошибка");
				}
			}
		}

		/// <summary>
		/// Sets the PSO to status _130 and adds a pause request tied to the PSO's current XML. A
		/// repeated pause reuses an existing identical pause request instead of adding another.
		/// SaveChanges runs in both cases so the status change is stored.
		/// </summary>
		private void PauseSending()
		{
			if (SelectedPso != null)
			{
				using (IPOContext c = new IPOContext(DbConnectKind.UseGeneral))
				{
					var pso = c.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
					pso.SetStatus(PsoStatusKind._130_СформЗаявкаНаПриостАвтОтпр);

					bool exists = c.WEB_REQUESTS.Any(x => x.PsoId == pso.Id && x.IDXmlPSO == pso.ActualXml.Id && x.PackageType == PackageType.saveAcceptanceInventory && x.Status == RequestStatus._50_ЗапросНаПриостановку);
					if (!exists)
					{
						var request = new WEB_REQUEST()
						{
							PsoId = pso.Id,
							IDXmlPSO = pso.ActualXml.Id,
							PackageType = PackageType.saveAcceptanceInventory,
							Status = RequestStatus._50_ЗапросНаПриостановку
						};
						c.WEB_REQUESTS.Add(request);
					}
					c.SaveChanges();
				}
				this.RefreshPsosList();
				CommandLogger.Instance.Write($"Добавлен запрос на приостановку отправки ПСО '{SelectedPso.Number}' '{SelectedPso.Title}' за {SelectedPso.Year} год, {SelectedPso.StoreAttributeName}");
			}
		}

		/// <summary>
		/// Sets the PSO to status _150 and deletes all of its web requests and delivery plan rows.
		/// Everything is saved in one SaveChanges call.
		/// </summary>
		private void StopSending()
		{
			if (SelectedPso != null)
			{
				using (IPOContext c = new IPOContext(DbConnectKind.UseGeneral))
				{
					var pso = c.PSO_LIST_ITEMS.First(x => x.Id == SelectedPso.Id);
					pso.SetStatus(PsoStatusKind._150_СформЗаявкаНаПрерывАвтОтпр);

					var reqs = c.WEB_REQUESTS.Where(x => x.PsoId == pso.Id);

					c.WEB_REQUESTS.RemoveRange(reqs);
					var deliveries = c.DELIVERY_PLAN_ITEMS.Where(x => x.PsoId == pso.Id);
					c.DELIVERY_PLAN_ITEMS.RemoveRange(deliveries);

					c.SaveChanges();
				}
				this.RefreshPsosList();
				CommandLogger.Instance.Write($"Добавлен запрос на прерывание отправки ПСО '{SelectedPso.Number}' '{SelectedPso.Title}' за {SelectedPso.Year} год, {SelectedPso.StoreAttributeName}");
			}
		}

		/// <summary>
		/// Условие доступности команды запуска отправки ПСО.
		/// </summary>
		private bool AddSendRequest_IsEnabled
		{
			get
			{
				if (SelectedPso == null)
					return false;

				// Sending can start or resume from statuses _020, _120, _131 and _210. Status _131
				// is also stoppable, so a paused PSO can be either resumed or stopped.
				if (SelectedPso.Status == PsoStatusKind._020_XmlДляПСОПодпЭЦП ||
					SelectedPso.Status == PsoStatusKind._120_АвтОтпрПриостСлужбой ||
					SelectedPso.Status == PsoStatusKind._131_АвтОтпрПриостПольз ||
					SelectedPso.Status == PsoStatusKind._210_СтатусПСОвАИСОтклонена)
					return true;

				return false;
			}
		}

		/// <summary>
		/// Условие доступности команды приостановки отправки ПСО.
		/// </summary>
		private bool PauseSending_IsEnabled
		{
			get
			{
				if (SelectedPso == null)
					return false;

				// Pausing is offered while sending is requested or running. For example, a PSO in
				// _110 can be paused but not stopped directly.
				if (SelectedPso.Status == PsoStatusKind._100_ЗаявленаОтправка ||
					SelectedPso.Status == PsoStatusKind._110_ИдетАвтОтпрПакетов ||
					SelectedPso.Status == PsoStatusKind._140_СформЗаявкаНаПродолжАвтОтпр ||
					SelectedPso.Status == PsoStatusKind._141_АвтОтпрПродолжПольз)
					return true;

				return false;
			}
		}

		/// <summary>
		/// Условие доступности команды прерывания отправки ПСО.
		/// </summary>
		private bool StopSending_IsEnabled
		{
			get
			{
				if (SelectedPso == null)
					return false;

				// Stopping is offered only from paused or pause-requested states and from _151.
				if (SelectedPso.Status == PsoStatusKind._120_АвтОтпрПриостСлужбой ||
					SelectedPso.Status == PsoStatusKind._130_СформЗаявкаНаПриостАвтОтпр ||
					SelectedPso.Status == PsoStatusKind._131_АвтОтпрПриостПольз ||
					SelectedPso.Status == PsoStatusKind._151_АвтОтпрПрервПольз)
					return true;

				return false;
			}
		}

		/// <summary>
		/// Checks that the PSO still exists and has at least one generated XML before opening the
		/// details window. The window is opened after the database context is disposed.
		/// </summary>
		private void ViewPso()
		{
			bool viewIt = false;
			int psoId = -1;
			try
			{
				using (IPOContext c = new IPOContext(DbConnectKind.UseGeneral))
				{
					var pso = c.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == this.SelectedPso.Id);
					// Throws PsoPhysicallyDeletedException when the record is gone. That exception
					// is shown below as a warning rather than an error.
					PsoBaseLogic.CheckPsoPhysicallyDeleted(pso, this.SelectedPso.Number, this.SelectedPso.StoreAttributeName);

					if (pso.PSOCount == 0)
					{
						DialogFactory.ShowWarning($"Для ПСО с индексом '{pso.NumberIndex}' и признаком хранения '{pso.StoreAttribute.GetDescription()}' еще не сформирован xml. Просмотр реквизитов XML для ПСО невозможен.", "Предупреждение");
					}
					else
					{
						viewIt = true;
						psoId = pso.Id;
					}
				}

				if (viewIt)
				{
					Views.AppWindows.PsoViewDetailsWindow wnd = new Views.AppWindows.PsoViewDetailsWindow(psoId);
					wnd.ShowDialog();
				}
			}
			catch (PsoPhysicallyDeletedException pphEx)
			{
				DialogFactory.ShowWarning(pphEx.Message, "Предупреждение");
			}
			catch (Exception ex)
			{
				DialogFactory.ShowError(ex.Message, "Ошибка");
			}

			// Runs after every outcome, including warnings and errors, so the list reflects the
			// database afterwards.
			this.RefreshPsosList();
		}

		/// <summary>
		/// Reloads the department before the list, because the query filters by the department and
		/// year.
		/// </summary>
		public void Update()
		{
			RefreshDepartment();
			RefreshPsosList();
		}
		#endregion
	}
}
