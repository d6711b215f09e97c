/*
 * Backs the document registration dialog: Init stores the provider and the group filter, and
 * OnWindowLoadedAsync loads the cards, picks one and restores the saved name filter. Setting
 * SelectedCard or FilterValue goes through OnPropertyChanged and rebuilds the visible document
 * groups. Selecting the first group then refills the addressees from that group's defaults and, in
 * the electronic-document mode, reapplies the checkbox rules. Addressees added from the provider's
 * selector or from the list window skip duplicates and respect a 2000-character limit.
 * CheckOnClose blocks while it runs the forwarding check and the selection check, and copies the
 * choice into Result.
 */
using EdExtensions;
using EdWpfPack;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.IO;
using EdStorage;

namespace EdDelo {
	/// <summary>
	/// ViewModel для диалога регистрации.
	/// </summary>
	internal sealed class RegistrationDialogV2_ViewModel : EdBaseViewModel {

		private Uri _baseUri;
		private IDeloProvider _deloProv;
		private GroupsToShow _gts;

		private string _filterFilePath;

		/// <summary>
		/// Set only by the Init overload with electronic-document parameters; when true, every
		/// group change reruns HandleEdSettings.
		/// </summary>
		private bool _dialogWithEd;

		/// <summary>
		/// These three values are stored so HandleEdSettings can be replayed with the same
		/// arguments on each group change.
		/// </summary>
		private bool _setEDoc;
		private int _flag;
		private string _numCopy = string.Empty;
		/// <summary>
		/// When false, HandleEdSettings disables the checkbox in the flag 0 or blank-copy branch
		/// and shows a version message instead.
		/// </summary>
		private bool _goodSedDbVer;
		/// <summary>
		/// Set when CheckSedSettinsAsync has already shown its stop message, so CheckOnClose does
		/// not show a second error for the same exception.
		/// </summary>
		private bool _forwardStopShown;

		private Visibility _EdCheckBox_Visible = Visibility.Collapsed;
		private bool _IsLockedUI;
		private bool _EdCheckBox_Enabled;
		private bool _EdCheckBox_Checked;
		private Visibility _EdLabel_Visible = Visibility.Collapsed;
		private string _EdLabel_Text;
		private string _FilterValue;

		/// <summary>
		/// Чтобы каждый раз не грузить иконки
		/// </summary>
		private Dictionary<RcType, Uri> _iconCache = new Dictionary<RcType, Uri>();

		/// <summary>
		/// A fresh instance per Init; CheckSelectedAsync fills the selection and
		/// CheckSedSettinsAsync sets AllowForward.
		/// </summary>
		internal RegDialogResult Result { get; private set; }

		public ICommand SaveFilterCommand { get; set; }
		public ICommand ClearFilterCommand { get; set; }

		public ICommand SelectWhoFromApiCommand { get; set; }
		public ICommand SelectWhoFromListCommand { get; set; }
		public ICommand RemoveSelectedWhoCommand { get; set; }

		public ObservableCollection<Department_CL> WhosList { get; set; } = new ObservableCollection<Department_CL>();

		/// <summary>
		/// Clear is enabled only while the trimmed filter is non-empty, and Remove only while
		/// WhosList holds at least one entry.
		/// </summary>
		public RegistrationDialogV2_ViewModel() {
			SaveFilterCommand = new EdRelayCommand(
				x => { SaveFilter(); }
			);
			ClearFilterCommand = new EdRelayCommand(
				x => { ClearFilter(); },
				x => { return !string.IsNullOrEmpty(FilterValue?.Trim()); }
			);
			SelectWhoFromApiCommand = new EdRelayCommand(
				x => { SelectWhoFromApi(); }
			);
			SelectWhoFromListCommand = new EdRelayCommand(
				x => { SelectWhoFromList(); }
			);
			RemoveSelectedWhoCommand = new EdRelayCommand(
				x => { RemoveSelectedWho(); },
				x => { return WhosList?.FirstOrDefault() != null; }
			);
		}

		public bool IsLockedUI {
			get { return _IsLockedUI; }
			set { SetPropertyCustom(ref _IsLockedUI, value, nameof(IsLockedUI)); }
		}

		public Visibility EdCheckBox_Visible {
			get { return _EdCheckBox_Visible; }
			set { SetPropertyCustom(ref _EdCheckBox_Visible, value, nameof(EdCheckBox_Visible)); }
		}
		public bool EdCheckBox_Enabled {
			get { return _EdCheckBox_Enabled; }
			set { SetPropertyCustom(ref _EdCheckBox_Enabled, value, nameof(EdCheckBox_Enabled)); }
		}
		public bool EdCheckBox_Checked {
			get { return _EdCheckBox_Checked; }
			set { SetPropertyCustom(ref _EdCheckBox_Checked, value, nameof(EdCheckBox_Checked)); }
		}
		public Visibility EdLabel_Visible {
			get { return _EdLabel_Visible; }
			set { SetPropertyCustom(ref _EdLabel_Visible, value, nameof(EdLabel_Visible)); }
		}
		public string EdLabel_Text {
			get { return _EdLabel_Text; }
			set { SetPropertyCustom(ref _EdLabel_Text, value, nameof(EdLabel_Text)); }
		}
		public string FilterValue {
			get { return _FilterValue; }
			set { SetPropertyCustom(ref _FilterValue, value, nameof(FilterValue)); }
		}

		public ObservableCollection<CardFullModel> CardsList { get; set; }
		public ObservableCollection<EdDocGroupModel> DgrList { get; set; }

		private CardFullModel _SelectedCard;
		public CardFullModel SelectedCard {
			get { return _SelectedCard; }
			set { SetPropertyCustom(ref _SelectedCard, value, nameof(SelectedCard)); }
		}

		private EdDocGroupModel _SelectedDgr;
		public EdDocGroupModel SelectedDgr {
			get { return _SelectedDgr; }
			set { SetPropertyCustom(ref _SelectedDgr, value, nameof(SelectedDgr)); }
		}

		private Department_CL _SelectedWho;
		public Department_CL SelectedWho {
			get { return _SelectedWho; }
			set { SetPropertyCustom(ref _SelectedWho, value, nameof(SelectedWho)); }
		}

		/// <summary>
		/// Без ЭО
		/// </summary>
		/// <param name="deloProv"></param>
		internal void Init(Uri baseUri, IDeloProvider deloProv, GroupsToShow gts) {
			// The checkbox and label stay hidden and _dialogWithEd stays false, so later group
			// changes never touch the electronic-document controls.
			ExternalLogger.Write("Инициализация диалога регистрации ...", nameof(Init));
			_baseUri = baseUri;
			_deloProv = deloProv;
			_gts = gts;
			EdCheckBox_Visible = Visibility.Collapsed;
			EdLabel_Visible = Visibility.Collapsed;
			ExternalLogger.Write("Инициализация диалога регистрации ок", nameof(Init));
			Result = new RegDialogResult();
			return;
		}

		/// <summary>
		/// С ЭО
		/// </summary>
		/// <param name="deloProv"></param>
		/// <param name="setEDoc"></param>
		/// <param name="flag"></param>
		/// <param name="numCopy"></param>
		/// <param name="isSedDbVerGreaterThan15_3"></param>
		internal void Init(Uri baseUri, IDeloProvider deloProv, bool setEDoc, int flag, string numCopy, bool isSedDbVerGreaterThan15_3, GroupsToShow gts) {
			ExternalLogger.Write("Инициализация диалога регистрации ...", nameof(Init));
			_baseUri = baseUri;
			_deloProv = deloProv;
			_gts = gts;
			_dialogWithEd = true;
			_setEDoc = setEDoc;
			_flag = flag;
			_numCopy = numCopy;
			_goodSedDbVer = isSedDbVerGreaterThan15_3;
			// SelectedDgr is normally still null at this point, so the checkbox starts disabled;
			// the rules run again once a group gets selected.
			HandleEdSettings(_setEDoc, _flag, _numCopy);
			ExternalLogger.Write("Инициализация диалога регистрации ок", nameof(Init));
			Result = new RegDialogResult();
			return;
		}

		/// <summary>
		/// The base call runs first so bindings see the change. A card change then cascades:
		/// ShowDocGroups sets SelectedDgr, which re-enters this method to refill the addressees and
		/// recompute the checkbox.
		/// </summary>
		public override void OnPropertyChanged([CallerMemberName] string callerProperty = "") {
			base.OnPropertyChanged(callerProperty);
			//Если выбрана карточка, то выводим справочник регистрации
			if (callerProperty == nameof(SelectedCard)
				|| callerProperty == nameof(FilterValue)) {
				ShowDocGroups();
				return;
			} else if (callerProperty == nameof(SelectedDgr)) {
				// Cleared even when no group is selected, so addressees from the previous group,
				// including ones added by hand, do not carry over.
				WhosList.Clear();
				if (SelectedDgr != null) {
					foreach (Department_CL curdep in SelectedDgr.GeneralWhosList) {
						WhosList.Add(curdep);
					}
					SelectedWho = WhosList.FirstOrDefault();
				}
				// Raised explicitly because OnWindowLoadedAsync replaces the collection instance,
				// and bindings must pick up the current one.
				OnPropertyChanged(nameof(WhosList));
				if (_dialogWithEd) {
					HandleEdSettings(_setEDoc, _flag, _numCopy);
				}
			}
		}

		private void SaveFilter() {
			// The path is only assigned in OnWindowLoadedAsync, so saving relies on the window
			// having loaded.
			File.WriteAllText(_filterFilePath, FilterValue?.Trim());
		}

		private void ClearFilter() {
			FilterValue = string.Empty;
		}

		private void SelectWhoFromApi() {
			ExternalLogger.Write("SelectWhoFromApiAsync ...", nameof(SelectWhoFromApi));
			// Lets the user pick several node items; the result goes through the duplicate and
			// length checks like the list-window path.
			Department_CL[] selecteds = _deloProv.Vocabularies.Department_Select(new ClassifSelectorOptions {
				Select = SelectKind.Many,
				ItemType = ItemTypeKind.Node
			});
			ExternalLogger.Write("Выбрано элементов: " + selecteds.Length, nameof(SelectWhoFromApi));
			AddWhosWithDuesLenghtCheck(selecteds);
			ExternalLogger.Write("SelectWhoFromApiAsync ok", nameof(SelectWhoFromApi));
		}

		private void SelectWhoFromList() {
			try {
				// Departments are added only when the window closes with OK; any error becomes a
				// message box instead of propagating to the command.
				SelectDepFromListsWindowV2 swjw = new SelectDepFromListsWindowV2(_deloProv);
				if (swjw.ShowDialog() == true) {
					Department_CL[] selectedDeps = swjw.GetSelectedDeps();
					AddWhosWithDuesLenghtCheck(selectedDeps);
				}
			} catch (Exception ex) {
				EdMessageBox.ShowError(ex.GetRootMessage(), "Ошибка");
			}
		}

		private void RemoveSelectedWho() {
			// The selection is cleared after removal so the grid does not keep pointing at a
			// detached item.
			if (SelectedWho != null) {
				WhosList.Remove(SelectedWho);
				SelectedWho = null;
			}
		}

		/// <summary>
		/// Walks the subtree depth-first, children ordered by Ves. A node child is appended before
		/// its own descendants, and the walk recurses into every child, node or not.
		/// </summary>
		private async Task CollectNodesAsync(List<Department_CL> nodes, Department_CL dep) {
			Department_CL[] childs = await _deloProv.GetDepartmentChildsAsync(dep.Isn);
			foreach (Department_CL child in childs.OrderBy(x => x.Ves)) {
				if (child.IsNode) {
					nodes.Add(child);
				}
				await CollectNodesAsync(nodes, child);
			}
		}

		/// <summary>
		/// В XAML строка:
		/// Loaded="Window_Loaded" 
		/// </summary>
		internal async Task OnWindowLoadedAsync() {
			// The UI stays locked while the provider cache is refreshed, because
			// CardsForRegistration is read right after it.
			ExternalLogger.Write("OnWindowLoadedAsync ...", nameof(OnWindowLoadedAsync));
			IsLockedUI = true;
			await _deloProv.UpdateCacheAsync();
			CardsList = new ObservableCollection<CardFullModel>();
			DgrList = new ObservableCollection<EdDocGroupModel>();

			WhosList = new ObservableCollection<Department_CL>();

			foreach (var curcard in _deloProv.CardsForRegistration) {
				CardsList.Add(curcard);
			}
			OnPropertyChanged(nameof(CardsList));
			//Устанавливаем иконки
			foreach (CardFullModel vcfm in CardsList) {
				if (vcfm.IsMain) {
					vcfm.IsMainImage = ResourceHelper.GetImageUri("IsMainCard.png");
				}
			}
			// A main card is preferred, otherwise the first card. Setting it already builds the
			// groups once, and assigning FilterValue below builds them again with the saved
			// filter.
			SelectedCard = CardsList.FirstOrDefault(x => { return x.IsMain; });
			if (SelectedCard == null) {
				SelectedCard = CardsList.FirstOrDefault();
			}

			//Собираем Фильтр
			_filterFilePath = Path.Combine(Path.GetTempPath(), StoredFilesHelper.RegDialogFilterFileName);
			if (File.Exists(_filterFilePath)) {
				FilterValue = File.ReadAllText(_filterFilePath);
			} else {
				FilterValue = "";
			}
			RestoreLastSelected();
			IsLockedUI = false;
			ExternalLogger.Write("OnWindowLoadedAsync ok", nameof(OnWindowLoadedAsync));
			return;
		}

		[Obsolete("Вернуть через общую переменную")]
		private void RestoreLastSelected() {
		}

		/// <summary>
		/// Throws an exception whose message is the text shown to the user. An addressee is
		/// mandatory when the provider reports it for the group or when the group's Pattern
		/// contains "{G}".
		/// </summary>
		private async Task CheckSelectedAsync(CardFullModel cfm, EdDocGroupModel dgm) {
			if (dgm == null) {
				throw new Exception("Необходимо выбрать группу документов.");
			}
			if ((await _deloProv.IsnDocGroupRequiredWhomAsync(dgm.Isn) || dgm.Pattern.Contains("{G}")) && WhosList.Count == 0) {
				throw new Exception("Для выбранной группы документов необходимо заполнить обязательное поле \"Кому адресован\".");
			}
			// Result is written only after both checks pass, so a failed validation leaves the
			// earlier values untouched.
			Result.SelectedCardIsn = cfm.Card.Isn;
			Result.SelectedCardDue = cfm.Card.DCode;
			Result.SelectedCardName = cfm.Card.Name;
			Result.SetEdDoc = EdCheckBox_Checked;
			Result.DocGroup = dgm;
			Result.Whos = WhosList.ToArray();
		}

		/// <summary>
		/// Because &amp;&amp; binds tighter than ||, the first branch means (flag 1 with a blank
		/// numCopy) or flag 0. For example, flag 1 with numCopy "3", or any other flag value, lands
		/// in the restricted-access branch.
		/// </summary>
		private void HandleEdSettings(bool setEDoc, int flag, string numCopy) {
			try {
				EdCheckBox_Visible = Visibility.Visible;
				EdLabel_Visible = Visibility.Visible;
				EdCheckBox_Checked = false;
				if (flag == 1 && string.IsNullOrWhiteSpace(numCopy) || flag == 0) {
					if (!_goodSedDbVer) {
						EdCheckBox_Enabled = false;
						EdCheckBox_Checked = false;
						EdLabel_Text = "Параметр недоступен для версии СЭД ДЕЛО ниже 15.3";
						return;
					}
					// With a group selected the checkbox is enabled and setEDoc pre-checks it. A
					// group with EDocument 1 forces it checked and locks it.
					if (SelectedDgr != null) {
						EdCheckBox_Enabled = true;
						if (setEDoc) { //Тут единственный запуск - при начале регистрации эд дока, иначе setEdoc == false
							EdCheckBox_Checked = true;
						}
						if (SelectedDgr.EDocument == 1) { //Документ в эл. виде
							EdCheckBox_Checked = true;
							EdCheckBox_Enabled = false;
							EdLabel_Text = "В выбранной группе документов в справочнике СЭД установлен признак \"Оригинал в эл. виде\"";
						} else {
							EdLabel_Text = string.Empty;
						}
					} else {
						EdCheckBox_Enabled = false;
						EdCheckBox_Checked = false;
						EdLabel_Text = "";
					}
				} else {
					EdCheckBox_Enabled = false;
					EdCheckBox_Checked = false;
					EdLabel_Text = "Документ с ограниченным доступом. Получен номер экземпляра (numcopy): " + numCopy;
				}
			} catch (Exception ex) {
				// Failures are logged and shown rather than rethrown, so neither Init nor a group
				// change fails because of them.
				string modMess = ex.GetRootMessage();
				ExternalLogger.Write("HandleEdSettings: " + modMess, nameof(HandleEdSettings));
				EdMessageBox.ShowError(modMess + "\r\nИнформация записана в лог.", "Ошибка");
			}
		}

		private void ShowDocGroups() {
			// The list is cleared before the null-card check, so a missing card leaves no groups
			// and, through SelectedDgr, no addressees.
			string filterValue = FilterValue?.Trim();
			DgrList.Clear();
			if (SelectedCard == null) {
				return;
			}
			List<EdDocGroupModel> dgrs = SelectedCard.DocGroups;
			// Groups are ordered either by SED weight or by kind and then by name, depending on
			// the provider setting.
			var sorted = _deloProv.SortDocGroupsBySedWeight
				? dgrs.OrderBy(x => x.Weight).ToArray()
				: dgrs.OrderBy(x => x.RcKind).ThenBy(x => x.Name).ToArray();
			bool contains = false;
			foreach (var curdgr in sorted) {
				if (curdgr.Hidden) {
					continue;
				}
				contains = false;
				if (string.IsNullOrEmpty(filterValue)) {
					contains = true;
				} else if (filterValue.Contains("+")) {
					string[] parts = filterValue.Split(new char[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string curPart in parts) {
						contains = Exts_String.ContainsIgnoreCase(curdgr.Name, curPart);
						if (contains) {
							break;
						}
					}
				} else {
					contains = Exts_String.ContainsIgnoreCase(curdgr.Name, filterValue);
				}
				if (contains) {
					// Icons are assigned only to matching groups; GetIcon throws for a kind other
					// than the three it maps.
					curdgr.IconUri = GetIcon(curdgr.RcKind);
					// Все keeps every matching group; the other settings keep only groups of the
					// corresponding kind.
					if (_gts == GroupsToShow.Все) {
						DgrList.Add(curdgr);
					} else if (_gts == GroupsToShow.Вхд && curdgr.RcKind == RcType.Входящий) {
						DgrList.Add(curdgr);
					} else if (_gts == GroupsToShow.Исх && curdgr.RcKind == RcType.Исходящий) {
						DgrList.Add(curdgr);
					} else if (_gts == GroupsToShow.Обр && curdgr.RcKind == RcType.Письмо) {
						DgrList.Add(curdgr);
					}
				}
			}
			// The first visible group is selected, or null when none, and this triggers the
			// addressee refill in OnPropertyChanged.
			SelectedDgr = DgrList.FirstOrDefault();
			OnPropertyChanged(nameof(DgrList));
		}

		private Uri GetIcon(RcType docKind) {
			// Each kind's URI is resolved once and then served from _iconCache.
			if (_iconCache.ContainsKey(docKind)) {
				return _iconCache[docKind];
			}
			ExternalLogger.Write("GetIcon ...", nameof(GetIcon));
			Uri soughtIcon = null;
			switch (docKind) {
				case RcType.Входящий: soughtIcon = ResourceHelper.GetImageUri("RcIn.png"); break;
				case RcType.Исходящий: soughtIcon = ResourceHelper.GetImageUri("RcOut.png"); break;
				case RcType.Письмо: soughtIcon = ResourceHelper.GetImageUri("RcLet.png"); break;
				default: throw new Exception("not realized");
			}
			ExternalLogger.Write("GetIcon ok", nameof(GetIcon));
			_iconCache.Add(docKind, soughtIcon);
			return soughtIcon;
		}

		/// <summary>
		/// Поле отправителя не может быть более 2000 символов. В итоге занесём максимальный код ДЛ по исходной строке.
		/// </summary>
		/// <param name="whosToAdd"></param>
		private void AddWhosWithDuesLenghtCheck(Department_CL[] whosToAdd) {
			// Entries whose Isn is already in the list are skipped. Before each add, the existing
			// DCodes joined with "|" plus "|" and the new code must stay under 2000 characters.
			// For example, a joined length of 1995 plus a 4-character code gives exactly 2000, so
			// adding stops there. Entries already added are kept, and the method returns before
			// notifying or reselecting.
			ExternalLogger.Write("AddWhosWithDuesLenghtCheck ...", nameof(AddWhosWithDuesLenghtCheck));
			int added = 0;
			if (whosToAdd != null) {
				foreach (Department_CL dep in whosToAdd) {
					if (WhosList.Any(x => x.Isn == dep.Isn)) {
						continue;
					}
					bool lenIsMore = ((string.Join("|", WhosList.Select(x => x.DCode)) + "|" + dep.DCode).Length >= 2000);
					if (lenIsMore) {
						EdMessageBox.ShowInfo($"Добавлено записей - {added}. Остальные не будут добавлены из-за превышения допустимого " +
							"количества должностных лиц, выбранных для занесения в реквизит \"Кому\".", "Информация");
						return;
					}
					WhosList.Add(dep);
					added += 1;
				}
			}
			OnPropertyChanged(nameof(WhosList));
			// After adding, the first addressee becomes selected.
			SelectedWho = WhosList?.FirstOrDefault();
			ExternalLogger.Write("AddWhosWithDuesLenghtCheck ok", nameof(AddWhosWithDuesLenghtCheck));
		}

		private async Task CheckSedSettinsAsync() {
			Result.AllowForward = false;
			_forwardStopShown = false;
			// A GrafProvider skips the SED check and always allows forwarding.
			if (_deloProv is GrafProvider) {
				Result.AllowForward = true;
				return;
			}
			string markdoc = await _deloProv.ExecuteScalarAsync<string>("SELECT PARM_VALUE FROM USER_PARMS where ISN_USER_OWNER=" + _deloProv.ActiveUser.Isn.ToString() + " and PARM_NAME = 'markdoc'");
			// Forwarding is blocked only when the group has no forward-by-addressee right, the
			// electronic checkbox is checked and the user's markdoc parameter is "0". The
			// exception aborts closing after the stop message.
			if (await _deloProv.GetRightForwardRecord(SelectedDgr.Isn) == 0 && EdCheckBox_Checked == true && markdoc == "0") {
				EdMessageBox.ShowStop("Пересылка документа по полю \"Кому\" невозможна, так как в справочнике СЭД в группе документов \"" + SelectedDgr.Name + "\" не поставлен флаг в настройке \"Переслать РК (Журнал пересылок РК): По значению реквизита \"Кому\" (адресован).", "Стоп");
				_forwardStopShown = true;
				throw new Exception();
			}
			Result.AllowForward = true;
		}

		internal bool CheckOnClose() {
			// The forwarding check runs only when addressees exist. Task.Run with Wait blocks the
			// caller until the async checks finish.
			if (WhosList.Count > 0) {
				try {
					Task.Run(async () => { await CheckSedSettinsAsync(); }).Wait();
				} catch (Exception ex) {
					ExternalLogger.Write("Ошибка в CheckSedSettinsAsync: " + ex.GetRootMessage(), nameof(CheckOnClose));
					if (!_forwardStopShown) {
						EdMessageBox.ShowError(ex.GetRootMessage(), "Ошибка");
					}
					return false;
				}
			}
			// Selection validation runs after the forwarding check, and true is returned only when
			// it throws nothing.
			try {
				Task.Run(async () => {
					await CheckSelectedAsync(SelectedCard, SelectedDgr);
				}).Wait();
				return true;
			} catch (Exception ex) {
				ExternalLogger.Write("Ошибка в CheckSelectedAsync: " + ex.GetRootMessage(), nameof(CheckOnClose));
				EdMessageBox.ShowError(ex.GetRootMessage(), "Ошибка");
			}
			return false;
		}
	}
}
