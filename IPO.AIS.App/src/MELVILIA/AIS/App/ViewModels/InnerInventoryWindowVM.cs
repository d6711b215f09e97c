/*
 * Backs the window that lists a case's internal inventories and lets the user delete or restore
 * one, build its .docx report, open, export or delete its files, and sign, verify or remove
 * signatures on them. Init must be called first: it loads the case with its inventories, documents
 * and files through one IPOContext, builds each inventory's document list and picks a default
 * selection. Changing SelectedInnerInventoryItem refreshes the documents, the two files and the
 * packets that LoadPackages reads. Each command opens its own short-lived IPOContext, works on
 * freshly loaded entities, then copies the outcome onto the in-memory objects the window binds to.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Windows.Input;
using EdCryptoW.CryptAPI.Avest;
using EdExtensions;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.Loggers;
using SolteTia.CommonUI;
using SolteTia.Extensions;
using Ookii.Dialogs.Wpf;

namespace MELVILIA.AIS.App.ViewModels
{
    /// <summary>
    /// View model of the internal-inventory window. It is created empty and filled by Init. Each
    /// inventory command is built on first access of its property and then reused.
    /// </summary>
    public class InnerInventoryWindowVM : BaseViewModel
    {
        /// <summary>
        /// Invoked at the end of every SelectedInnerInventoryItem assignment, after LoadPackages
        /// has run. A subscriber attached later gets no call for earlier selections.
        /// </summary>
        public Action ListUpdated;

        /// <summary>
        /// Close callback handed in by Init. It is invoked when the case is missing in Init and
        /// after an inventory is deleted physically.
        /// </summary>
        private Action closeWindow;
        /// <summary>
        /// Дело, для которого выводим внутренние описи
        /// </summary>
        private DELO_LIST_ITEM delo;

        /// <summary>
        /// Backing field of SelectedInnerInventoryItem. The FilesOfSelectedInventory getter reads
        /// it directly, with null checks.
        /// </summary>
        private INNINV_XML_ITEM _selectedInnerInventoryItem;

        /// <summary>
        /// Maps an inventory Id to its document view models, built once in Init from each
        /// inventory's DocXmls. Documents indexes it by the selected Id, so every inventory in
        /// LinkedInnInvXml needs an entry. The dictionary is never cleared, so a second Init that
        /// adds the same Ids throws on Add.
        /// </summary>
        private Dictionary<int, List<DocXmlVM>> documentListDictionary = new Dictionary<int, List<DocXmlVM>>();

        /// <summary>
        /// File the user picked among FilesOfSelectedInventory. The open, export, delete-file and
        /// signature commands act on it and do nothing when it is null.
        /// </summary>
        private IPO_FILE _selectedIpoFile;

        /// <summary>
        /// Packet picked in the packets list. The CanExecute of both packet commands tests it.
        /// </summary>
        private RegPacketVM _selectedPacket;

        /// <summary>
        /// Cache fields for the lazily created commands below. Each getter builds its RelayCommand
        /// once and returns the same instance after that.
        /// </summary>
        private RelayCommand _deleteInnerInventory;
        private RelayCommand _restoreInnerInventory;
        private RelayCommand _createDocx;
        private RelayCommand _openFile;
        private RelayCommand _deleteFile;
        private RelayCommand _unloadData;
        private RelayCommand _verifyEDS;
        private RelayCommand _signEDS;
        private RelayCommand _deleteEDS;

        /// <summary>
        /// Filled in Init by a query on Delo.DUE. The auto property raises no change notice itself,
        /// so the window sees the value through the all-properties notice at the end of Init.
        /// </summary>
        public string DepartmentName { get; set; } = string.Empty;

        /// <summary>
        /// Private auto property used as a field. LoadPackages replaces it with a new sorted
        /// collection, so bindings must read Packets again, which is why LoadPackages raises
        /// Packets after the swap.
        /// </summary>
        private ObservableCollection<RegPacketVM> _packets { get; set; } = new ObservableCollection<RegPacketVM>();

        public ICommand ViewPacketInfoCommand { get; private set; }

        public ICommand ExportPacketsOnDiskCommand { get; private set; }

        public InnerInventoryWindowVM()
        {
            // The packet commands are created here, whereas the inventory commands are created on
            // demand by their getters. Both can execute only while a packet is selected.
            ViewPacketInfoCommand = new RelayCommand(() => ViewPacketInfo(), (x) => SelectedPacket != null);
            ExportPacketsOnDiskCommand = new RelayCommand(() => ExportPacketsOnDisk(), (x) => SelectedPacket != null);
            // Created here so Init can clear and refill the same instance the window binds to.
            LinkedInnInvXml = new ObservableCollection<INNINV_XML_ITEM>();
        }

        /// <summary>
        /// Loads case deloId and prepares the window; close is the callback that dismisses it. The
        /// steps run in order: load the case, read the department name, fill LinkedInnInvXml newest
        /// first, build documentListDictionary, then pick the default selection. Picking the
        /// selection must come last, because selecting makes bindings read Documents from the
        /// dictionary.
        /// </summary>
        public void Init(int deloId, Action close)
        {
            closeWindow = close;
            using (var context = new IPOContext())
            {
                // Everything the window shows later from these entities is loaded eagerly here,
                // since this context is disposed when Init returns. Each argument is a dotted
                // include path; for example, the first one is "LinkedInnInvXml.DocXmls".
                Delo = context.DELO_LIST_ITEMS
                    .Include(nameof(DELO_LIST_ITEM.LinkedInnInvXml) + "." + nameof(INNINV_XML_ITEM.DocXmls))
                    .Include(nameof(DELO_LIST_ITEM.LinkedInnInvXml) + "." + nameof(INNINV_XML_ITEM.GeneratedIpoFile))
                    .Include(nameof(DELO_LIST_ITEM.LinkedInnInvXml) + "." + nameof(INNINV_XML_ITEM.DocxReport))
                    .FirstOrDefault(x => x.Id == deloId);
                // When the case is missing, the window is closed first and NotFoundInDBException
                // is then thrown to the caller, so nothing after this runs.
                if (Delo == null)
                {
                    closeWindow?.Invoke();
                    throw new NotFoundInDBException();
                }

                // The async query runs on the thread pool and is waited on synchronously, so Init
                // stays synchronous. Its continuations do not need the calling thread, which is
                // blocked here.
                DepartmentName = Task.Run(() => SqlQueriesCustom.GetDepartmentNameByDueCodeAsync(Delo.DUE)).GetAwaiter().GetResult();
                // Newest first by CREATE_DATE. UpdateSelectedInventory relies on this order when
                // it takes the first non-deleted inventory.
                var innInvs = Delo.LinkedInnInvXml.OrderByDescending(x => x.CREATE_DATE).ToList();
                // The bound collection is cleared and refilled rather than replaced, so bindings
                // made to the constructor's instance keep working.
                LinkedInnInvXml.Clear();
                foreach (var item in innInvs)
                {
                    LinkedInnInvXml.Add(item);
                }

                // One DocXmlVM per linked DocXml, so Documents can hand the window a ready list
                // without another query.
                foreach (var innInv in LinkedInnInvXml)
                {
                    var docs = new List<DocXmlVM>();
                    foreach (var linkedDocXmlItem in innInv.DocXmls)
                    {
                        docs.Add(new DocXmlVM(linkedDocXmlItem));
                    }

                    documentListDictionary.Add(innInv.Id, docs);
                }

                // Runs inside the using block. LoadPackages, reached through the selection setter,
                // opens its own separate context.
                UpdateSelectedInventory();
            }

            // An empty property name tells WPF bindings that every property changed. This
            // publishes DepartmentName, Delo and the lists in one step.
            OnPropertyChanged(string.Empty);
        }

        /// <summary>
        /// Detached copy of the case loaded in Init. Commands read its Id, ISN, number and title,
        /// and copy their results (ActualInnInv, the docx report) back onto it.
        /// </summary>
        public DELO_LIST_ITEM Delo
        {
            get => delo;
            set => SetPropertyCustom(ref delo, value);
        }

        /// <summary>
        /// The case's inventories, ordered by CREATE_DATE descending. Physical deletion removes an
        /// entry from it.
        /// </summary>
        public ObservableCollection<INNINV_XML_ITEM> LinkedInnInvXml { get; set; }

        /// <summary>
        /// Selected inventory. Every assignment, including the same value again, raises the
        /// dependent notices, reloads packets from the database and invokes ListUpdated. The final
        /// empty-name notice then refreshes all bindings once more.
        /// </summary>
        public INNINV_XML_ITEM SelectedInnerInventoryItem
        {
            get { return _selectedInnerInventoryItem; }
            set
            {
                _selectedInnerInventoryItem = value;
                OnPropertyChanged(nameof(SelectedInnerInventoryItem));
                OnPropertyChanged(nameof(FilesOfSelectedInventory));
                OnPropertyChanged(nameof(Documents));
                OnPropertyChanged(nameof(DocumentsTitle));
                // LoadPackages runs before ListUpdated, so a subscriber already sees the packets
                // of the new selection.
                LoadPackages();
                ListUpdated?.Invoke();
                OnPropertyChanged(string.Empty);
            }
        }
        /// <summary>
        /// Returns an empty list when nothing is selected. Otherwise it returns the list built in
        /// Init, looked up by Id; an Id that was never added throws KeyNotFoundException.
        /// </summary>
        public List<DocXmlVM> Documents => SelectedInnerInventoryItem == null ? new List<DocXmlVM>() : documentListDictionary[SelectedInnerInventoryItem.Id];

        /// <summary>
        /// Header text with the document count; for example, 3 documents give "Документы [3]".
        /// </summary>
        public string DocumentsTitle => $"Документы [{Documents.Count}]";

        /// <summary>
        /// Always holds two entries, the generated XML file and then the .docx report, and either
        /// may be null; with no selection both are null. A new list is built on every read, so the
        /// window picks up changes only after a FilesOfSelectedInventory notice.
        /// </summary>
        public List<IPO_FILE> FilesOfSelectedInventory => new List<IPO_FILE>() { _selectedInnerInventoryItem?.GeneratedIpoFile, _selectedInnerInventoryItem?.DocxReport };

        /// <summary>
        /// The setter only stores and notifies. Unlike the inventory selection, it triggers no
        /// loading.
        /// </summary>
        public IPO_FILE SelectedIpoFile
        {
            get { return _selectedIpoFile; }
            set
            {
                _selectedIpoFile = value;
                OnPropertyChanged(nameof(SelectedIpoFile));
            }
        }

        /// <summary>
        /// Returns whatever collection _packets holds at the moment of the read, and that instance
        /// changes after each LoadPackages.
        /// </summary>
        public ObservableCollection<RegPacketVM> Packets => _packets;

        public RegPacketVM SelectedPacket
        {
            get => _selectedPacket;
            set => SetPropertyCustom(ref _selectedPacket, value);
        }

        /// <summary>
        /// Header with the packet count, read from _packets. It must be raised together with
        /// Packets to stay in step.
        /// </summary>
        public string PacketsTitle => $"Пакеты [{_packets.Count}]";

        /// <summary>
        /// Chooses the initial selection. Because LinkedInnInvXml is sorted newest first, the first
        /// non-deleted inventory is the newest one still in force. When every inventory is deleted,
        /// the newest by CREATE_DATE is chosen instead, and an empty list leaves the selection
        /// null.
        /// </summary>
        private void UpdateSelectedInventory()
        {
	        // опись по умолчанию
	        var defalultInvnInv = LinkedInnInvXml
		        .FirstOrDefault(x => !x.IsDeleted);
	        
	        if (defalultInvnInv != null)
	        {
		        SelectedInnerInventoryItem = defalultInvnInv;
	        }
	        else
	        {
		        // Example: both inventories are deleted, Id 7 was created on day 10 and Id 9 on
		        // day 20, so this returns 9 and inventory 9 is selected.
		        var lastDateInnInvId = SearchMaxDateFromInventories(LinkedInnInvXml);
		        SelectedInnerInventoryItem = LinkedInnInvXml.FirstOrDefault(x => x.Id == lastDateInnInvId);
	        }
        }

        /// <summary>
        /// Returns the Id of the inventory with the latest CREATE_DATE, or 0 for an empty list.
        /// Only a strictly later date replaces the current pick, so on a tie the earlier item in
        /// the list wins. For example, dates d1 &lt; d2 = d3 at Ids 4, 5 and 6 give 5.
        /// </summary>
        private int SearchMaxDateFromInventories(ObservableCollection<INNINV_XML_ITEM> inventoryList)
        {
	        // Starting from DateTime.MinValue lets any real creation date beat it.
	        var maxDate = DateTime.MinValue;
	        var result = 0;
	        foreach (var item in inventoryList)
	        {
		        if (item.CREATE_DATE > maxDate)
		        {
			        maxDate = item.CREATE_DATE;
			        result = item.Id;
		        }
	        }
	        return result;
        }

        /// <summary>
        /// Rebuilds the packet list for the selected inventory. It first adds packets whose
        /// elements are linked to the inventory, collecting those elements' PSO Ids. Then, for each
        /// such PSO, it adds the elements that have no inventory link. With no selection it only
        /// empties the list and notifies.
        /// </summary>
        private void LoadPackages()
        {
            if (SelectedInnerInventoryItem == null)
            {
                // No selection: the list is emptied in place and both notices are raised, without
                // touching the database.
                _packets.Clear();
                OnPropertyChanged(nameof(Packets));
                OnPropertyChanged(nameof(PacketsTitle));
                return;
            }

            using (var context = new IPOContext())
            {
                // Cleared in place before filling, then replaced by a sorted copy at the end.
                _packets.Clear();

                // Distinct PSO Ids met among the linked elements. The Contains check keeps each Id
                // once, so each PSO is queried only once in the second pass.
                var psoIds = new List<int>();
                // Загрузка пакетов, связанных с данной описью
                var packetsWithInnInv = context.WEB_SENT_PACKAGES_ELEMENTS
                    .Include(nameof(WEB_SENT_PACKAGE_ELEMENT.SentPackage) + "." + nameof(WEB_SENT_PACKAGE_ELEMENT.SentPackage.ReceivedPackage))
                    .Where(x => x.XmlInnInv.Id == SelectedInnerInventoryItem.Id)
                    .ToArray();

                // Adds one RegPacketVM per element's SentPackage and records the element's PSO Id
                // for the second pass.
                foreach (var packet in packetsWithInnInv)
                {
                    if (!psoIds.Contains(packet.XmlPSO.Id))
                    {
                        psoIds.Add(packet.XmlPSO.Id);
                    }

                    if (packet != null)
                    {
                        var itemVm = new RegPacketVM(packet.SentPackage);
                        _packets.Add(itemVm);
                    }
                }

                // Загрузка пакетов без связи с innInv. Это могут быть пакеты с ошибками.
                // Также к таким пакетам относятся пакеты из описей, в которой >= 1000 записей
                // В этих случаях, 1 пакет из PSO относится к нескольким описям
                foreach (var psoId in psoIds)
                {
	                // Example: the linked elements belong to PSO 5 and PSO 7, so this runs twice
	                // and adds the elements of PSO 5 and of PSO 7 whose XmlInnInv is null. nameof
	                // on SentPackage.ReceivedPackage yields only "ReceivedPackage", so this
	                // include path, like the first one, is "SentPackage.ReceivedPackage".
	                var packetsWithOutInnInv = context.WEB_SENT_PACKAGES_ELEMENTS
		                .Include(nameof(WEB_SENT_PACKAGE_ELEMENT.SentPackage) + "." + nameof(WEB_SENT_PACKAGE_ELEMENT.SentPackage.ReceivedPackage))
		                .Where(x => x.XmlInnInv == null && x.XmlPSO.Id == psoId)
		                .ToList();

                    foreach (var packet in packetsWithOutInnInv)
                    {
                        if (packet != null)
                        {
                            var itemVm = new RegPacketVM(packet.SentPackage);
                            _packets.Add(itemVm);
                        }
                    }
                }

                // Sorted with the newest sent first into a new collection. The old instance, which
                // bindings may still hold, is replaced rather than reordered, so the notices below
                // are what make the window show the result.
                _packets = new ObservableCollection<RegPacketVM>(_packets.OrderByDescending(x => x.RequestSentTs).ToList());
            }

            // Raised outside the using block, once the final collection is in place.
            OnPropertyChanged(nameof(Packets));
            OnPropertyChanged(nameof(PacketsTitle));
        }

        /// <summary>
        /// Удаление описи
        /// </summary>
        public RelayCommand DeleteInnerInventory
        {
            get
            {
                // Deletes the selected inventory after confirmation, either physically or
                // logically, under a check-in on the case. CanExecute requires a selection.
                return _deleteInnerInventory ??
                       (_deleteInnerInventory =
                           new RelayCommand(() =>
                           {
                               using (var context = new IPOContext())
                               {
                                   // Reloaded by Id, so a deletion made elsewhere since the window
                                   // opened is detected. If the row is missing, a warning is shown
                                   // and nothing else happens.
                                   var innerInventory =
                                       context.INNINV_XML_ITEMS.FirstOrDefault(
                                           x => x.Id == SelectedInnerInventoryItem.Id);
                                   if (innerInventory == null)
                                   {
                                       DialogFactory.ShowWarning(
                                           "Данная опись отсутствует в БД. Возможно ее уже удалили.\r\n " +
                                           "Пожалуйста обновите таблицу со списком внутренних описей.",
                                           "Предупреждение");
                                       return;
                                   }
                                   // The log header is written as soon as the row is found, before
                                   // the user confirms.
                                   InnInvLogger.Instance.WriteHeaderForInnInvDeleteRestore(DatabaseLogic.CurrentUser.Login, DatabaseLogic.CurrentUser.FIO, AppVariables.SysVersion);
                                   // Deletion is physical only when the inventory has no IdXmlDelo
                                   // (a value of 0 or less) and no DELO_XML_ITEMS row points to
                                   // it; otherwise it is logical. For example, IdXmlDelo 0 with no
                                   // linked row gives Физически, while IdXmlDelo 15 gives
                                   // Логически whatever the links are.
                                   var hasLinkedDeloXml = context.DELO_XML_ITEMS.Any(
                                       x => x.XmlInInv != null && x.XmlInInv.Id == innerInventory.Id);
                                   var isPhysicDel = innerInventory.IdXmlDelo <= 0 && !hasLinkedDeloXml ? 
                                                                DeletionKind.Физически : 
                                                                DeletionKind.Логически;
                                   // The same condition as a bool, used for the message wording
                                   // and the list update. isPhysicDel is the value passed to
                                   // InnInvHelper.
                                   var physicly = innerInventory.IdXmlDelo <= 0 && !hasLinkedDeloXml;
                                   var yesNo = true;
                                   // For a protected inventory the question leaves out the kind of
                                   // deletion. Otherwise it states whether the deletion will be
                                   // physical or logical.
                                   if (innerInventory.IsProtected)
                                   {
                                       yesNo = DialogFactory.AskYesNo(
                                           $"Вы действительно хотите удалить внутреннюю опись дела № {Delo.NumberIndex} «{Delo.Title}»?",
                                           "Удаление описи");
                                   }
                                   else
                                   {
                                       yesNo = DialogFactory.AskYesNo(
	                                           $"Вы действительно хотите удалить внутреннюю опись дела № {Delo.NumberIndex} «{Delo.Title}»? " +
	                                           $"Опись будет удалена {(physicly ? "физически" : "логически")}.",
	                                           "Удаление описи");
                                   }

                                   if (yesNo)
                                   {
                                       // Logged only after the user has confirmed.
                                       InnInvLogger.Instance.Write($"Попытка удалить опись дела {Delo.NumberIndex}  {Delo.Title}");

                                       // If the case cannot be checked in, the reason from
                                       // CheckIn.GetError is shown and logged, and the inventory
                                       // is left as it is.
                                       if (!CheckIn.CheckCheckIn(CheckInTargetType.ISNDelo, Delo.ISN))
                                       {
                                           var s = CheckIn.GetError(CheckInTargetType.ISNDelo, Delo.ISN);
                                           DialogFactory.ShowWarning(s, "Предупреждение");
                                           InnInvLogger.Instance.Write(s);
                                       }
                                       else
                                       {
                                           // CreateCheckIn is inside try, so DeleteCheckIn in
                                           // finally runs whether the deletion succeeds, reports
                                           // an error or throws.
                                           try
                                           {
                                               CheckIn.CreateCheckIn(OperationType.Удаление_внутренней_описи, Delo.ISN,
                                                  CheckInTargetType.ISNDelo);
                                               string error;
                                               var result =
                                                   InnInvHelper.DeleteInventory(innerInventory.Id,
                                                       isPhysicDel, out error);
                                               // On failure the helper's error text is shown and
                                               // logged, and the in-memory objects are not touched.
                                               if (result)
                                               {
                                                   // Both the message and the log state which kind of
                                                   // deletion was done.
                                                   DialogFactory.ShowInfo("Внутренняя опись дела № " + Delo.NumberIndex + " «" + Delo.Title + "» была удалена " + (physicly ? "физически" : "логически") + ".",
                                                       "Информация");
                                                   InnInvLogger.Instance.Write("Внутренняя опись дела № " + Delo.NumberIndex + " «" + Delo.Title + "» была удалена " + (physicly ? "физически" : "логически") + ".");
                                                   // Если при удалении, мы удалили опись физически, то необходимо 
                                                   // удалить ее из списка, отображаемых описей в окне "Внутренние описи"
                                                   if (physicly)
                                                   {
                                                       // Physical deletion: the row is dropped from the
                                                       // list and the window closes, since the inventory no
                                                       // longer exists.
                                                       var element = LinkedInnInvXml.FirstOrDefault(x =>
                                                           x.Id == innerInventory.Id);
                                                       if (element != null)
                                                           LinkedInnInvXml.Remove(element);
                                                       closeWindow?.Invoke();
                                                   }
                                                   // Если опись удалили логически, то нужно очистить описи по умолчанию для дела в UI
                                                   // в поле ActualInnInv класса DELO_LIST_ITEM
                                                   else
                                                   {
                                                       // Logical deletion: the case loses its actual
                                                       // inventory in memory and the item is flagged as
                                                       // deleted. Both notices are needed: the view model's
                                                       // for bindings on the selection, and the item's own
                                                       // so that rows and the IsDeleted-based CanExecute
                                                       // checks update.
                                                       Delo.ActualInnInv = null;
                                                       // Пометка выбранной описи, как удаленной
                                                       SelectedInnerInventoryItem.IsDeleted = true;
                                                       OnPropertyChanged(nameof(SelectedInnerInventoryItem));
                                                       SelectedInnerInventoryItem.OnPropertyChanged(nameof(SelectedInnerInventoryItem.IsDeleted));
                                                   }
                                               }
                                               else
                                               {
                                                   DialogFactory.ShowWarning(error, "Предупреждение");
                                                   InnInvLogger.Instance.Write(error);
                                                   InnInvLogger.Instance.Write("Опись не удалена");
                                               }
                                           }
                                           finally
                                           {
                                               // Released even when DeleteInventory throws. The
                                               // exception itself is not caught here and leaves the
                                               // command.
                                               CheckIn.DeleteCheckIn(Delo.ISN, CheckInTargetType.ISNDelo);
                                           }
                                       }
                                   }
                               }
                           }, (x) => SelectedInnerInventoryItem != null));
            }
        }

        /// <summary>
        /// Восстановление описи
        /// </summary>
        public RelayCommand RestoreInnerInventory
        {
            get
            {
                // Restores the selected inventory under a check-in on the case. Unlike deletion,
                // it writes the log header before asking and does not reload the row first.
                return _restoreInnerInventory ??
                       (_restoreInnerInventory =
                           new RelayCommand(() =>
                           {
                               InnInvLogger.Instance.WriteHeaderForInnInvDeleteRestore(DatabaseLogic.CurrentUser.Login, DatabaseLogic.CurrentUser.FIO, AppVariables.SysVersion);
                               var yesNo =
                                   DialogFactory.AskYesNo(
                                       $"Вы действительно хотите восстановить внутреннюю опись дела № {Delo.NumberIndex} «{Delo.Title}»?",
                                       "Восстановление описи");
                               if (yesNo)
                               {
                                   InnInvLogger.Instance.Write($"Попытка восстановить опись дела {Delo.NumberIndex}  «{Delo.Title}»");
                                   // The same check-in guard as in deletion: on failure the reason
                                   // is shown and logged, and nothing changes.
                                   if (!CheckIn.CheckCheckIn(CheckInTargetType.ISNDelo, Delo.ISN))
                                   {
                                       var s = CheckIn.GetError(CheckInTargetType.ISNDelo, Delo.ISN);
                                       DialogFactory.ShowWarning(s, "Предупреждение");
                                       InnInvLogger.Instance.Write(s);
                                   }
                                   else
                                   {
                                       try
                                       {
                                           CheckIn.CreateCheckIn(OperationType.Восстановление_внутренней_описи, Delo.ISN,
                                               CheckInTargetType.ISNDelo);
                                           string error;
                                           // Passes the case Id and the inventory Id. On success
                                           // the item is unflagged and becomes the case's actual
                                           // inventory in memory, the reverse of the
                                           // logical-deletion branch.
                                           var result = InnInvHelper.RestoreInnventory(Delo.Id, SelectedInnerInventoryItem.Id, out error);
                                           if (result)
                                           {
                                               DialogFactory.ShowInfo("Внутренняя опись дела № " + Delo.NumberIndex + " «" + Delo.Title + "» восстановлена.",
                                                       "Информация");
                                               InnInvLogger.Instance.Write("Внутренняя опись дела № " + Delo.NumberIndex + " «" + Delo.Title + "» восстановлена.");
                                               SelectedInnerInventoryItem.IsDeleted = false;
                                               Delo.ActualInnInv = SelectedInnerInventoryItem;
                                               OnPropertyChanged(nameof(SelectedInnerInventoryItem));
                                               SelectedInnerInventoryItem.OnPropertyChanged(nameof(SelectedInnerInventoryItem.IsDeleted));
                                           }
                                           else
                                           {
                                               // A failure leaves the in-memory state unchanged.
                                               DialogFactory.ShowWarning(error, "Предупреждение");
                                               InnInvLogger.Instance.Write(error);
                                               InnInvLogger.Instance.Write("Опись не восстановлена");
                                           }
                                       }
                                       finally
                                       {
                                           // The check-in is released on every outcome, as in
                                           // deletion.
                                           CheckIn.DeleteCheckIn(Delo.ISN, CheckInTargetType.ISNDelo);
                                       }
                                   }
                               }
                           }, (x) => SelectedInnerInventoryItem != null));
            }
        }

        /// <summary>
        /// Создание отчета в формате docx
        /// </summary>
        public RelayCommand CreateDocx
        {
            get
            {
                // Builds the .docx report for the case's actual inventory as stored in the
                // database, attaches it and saves. Allowed only while the selected inventory is
                // not deleted.
                return _createDocx ??
                    (_createDocx =
                        new RelayCommand(() =>
                        {
                            // Execute repeats the IsDeleted test that CanExecute already makes,
                            // and shows a warning when it holds.
                            if (SelectedInnerInventoryItem.IsDeleted)
                            {
                                DialogFactory.ShowWarning("Отчет в формате docx можно создавать только для актуальных описей.", "Предупреждение");
                            }
                            else
                            {
                                using (var context = new IPOContext())
                                {
                                    // Log block header: blank lines, the operation name, then the
                                    // version and the user.
                                    InnInvLogger.Instance.Write("\r\n");
                                    InnInvLogger.Instance.Write($"");
                                    InnInvLogger.Instance.Write($"Операция формирования внутренней описи в формате .docx.");
                                    InnInvLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}");
                                    try
                                    {
                                        InnInvLogger.Instance.Write("==========================================================================================================================");
                                        InnInvLogger.Instance.Write(string.Format("Формирование внутренней описи в формате .docx  для дела {0} - {1} за [{2}-{3}] год", Delo.NumberIndex, Delo.Title, Delo.OpenTs.Year, Delo.ClosedTs.Year));
                                        // A fresh, tracked copy of the case with
                                        // ActualInnInv.DocxReport, so that setting DocxReport and
                                        // calling SaveChanges below persist through this context.
                                        var dbDelo = context.DELO_LIST_ITEMS
                                            .Include(x => x.ActualInnInv.DocxReport)
                                            .FirstOrDefault(x => x.Id == Delo.Id);

                                        string errorMessage;
                                        // ObjectsCreator.CanCreateDocx decides whether the
                                        // operation applies and supplies the message. The early
                                        // return still runs the finally block below.
                                        if(!ObjectsCreator.CanCreateDocx(dbDelo, out errorMessage))
                                        {
                                            DialogFactory.ShowWarning(errorMessage, "Предупреждение");
                                            InnInvLogger.Instance.Write(errorMessage);
                                            InnInvLogger.Instance.Write("Операция формирования неприменима.");
                                            return;
                                        }

                                        InnInvLogger.Instance.Write($"Создание .docx файла для актуальной внутренней описи за {Delo.ActualInnInv.CREATE_DATE}.");
                                        // The report is built from dbDelo.ActualInnInv. After
                                        // saving, it is copied onto the in-memory
                                        // Delo.ActualInnInv and FilesOfSelectedInventory is raised
                                        // again.
                                        var docxIpoFile = ObjectsCreator.CreateDocxForDelo(dbDelo, dbDelo.ActualInnInv);
                                        dbDelo.ActualInnInv.DocxReport = docxIpoFile;
                                        // Saved before the in-memory copy is updated, so a failed
                                        // save leaves the window unchanged.
                                        context.SaveChanges();
                                        Delo.ActualInnInv.DocxReport = docxIpoFile;
                                        OnPropertyChanged(nameof(FilesOfSelectedInventory));
                                        InnInvLogger.Instance.Write("Файл в формате .docx создан.");
                                        DialogFactory.ShowInfo("Внутренняя опись в формате .docx сформирована.",
                                            "Информация");
                                    }
                                    catch (Exception e)
                                    {
                                        // Any failure is logged in full and its message shown in
                                        // an info dialog. The ?? keeps a null message from
                                        // reaching the dialog.
                                        InnInvLogger.Instance.Write(e.ToString());
                                        InnInvLogger.Instance.Write($"Файл в формате .docx не создан.");
                                        DialogFactory.ShowInfo(e.Message ?? "", "Информация");
                                    }
                                    finally
                                    {
                                        // The check-in on the case is removed through this same
                                        // context and saved, on success, refusal and error alike.
                                        CheckIn.DeleteCheckIn(Delo.ISN, CheckInTargetType.ISNDelo, context);
                                        context.SaveChanges();
                                    }
                                }
                            }
                        }, (x) => SelectedInnerInventoryItem != null && !SelectedInnerInventoryItem.IsDeleted));
            }
        }

        /// <summary>
        /// Открытие файла внутренней описи
        /// </summary>
        public RelayCommand OpenFile
        {
            get
            {
                // Opens the selected file by Id. With no file selected it does nothing, and this
                // command has no CanExecute condition.
                return _openFile ??
                       (_openFile =
                           new RelayCommand(() =>
                           {
                               if (SelectedIpoFile != null)
                               {
                                   FileUnloader.OpenIpoFile(SelectedIpoFile.Id);
                               }
                           }));
            }
        }

        /// <summary>
        /// Удаление файла внутренней описи в формате .docx
        /// </summary>
        public RelayCommand DeleteFile
        {
            get
            {
                // Deletes the selected file only when it is not XML, that is, the .docx report.
                // XML files and an empty selection are ignored without a message.
                return _deleteFile ??
                       (_deleteFile =
                           new RelayCommand(() =>
                           {
                               if (SelectedIpoFile != null)
                               {
                                   if (SelectedIpoFile.IsXML == false)
                                   {
                                       if (
                                           DialogFactory.AskYesNo($"Вы действительно хотите удалить файл " + SelectedIpoFile.FullFileName + " ?",
                                               "Удаление файла внутренней описи в формате .docx"))
                                       {
                                           string error;
                                           // On success the in-memory DocxReport is cleared, so
                                           // the second entry of FilesOfSelectedInventory becomes
                                           // null.
                                           var result = InnInvHelper.DeleteDocx(Delo.ISN, SelectedInnerInventoryItem.Id, false, out error);
                                           if (!result)
                                           {
                                               DialogFactory.ShowError(error, "Ошибка");
                                           }
                                           else
                                           {
                                               DialogFactory.ShowInfo("Файл внутренней описи в формате .docx удален.",
                                                   "Информация");
                                               SelectedInnerInventoryItem.DocxReport = null;
                                               OnPropertyChanged(nameof(FilesOfSelectedInventory));
                                           }
                                       }
                                   }
                               }
                           }));
            }
        }

        /// <summary>
        /// Выгрузка файла внутренней описи на диск
        /// </summary>
        public RelayCommand UnloadData
        {
            get
            {
                // Lets the user pick a folder and writes the selected file there, optionally with
                // its signatures.
                return _unloadData ??
                       (_unloadData =
                           new RelayCommand(() =>
                           {
                               if (SelectedIpoFile != null)
                               {
                                   VistaFolderBrowserDialog dlg = new VistaFolderBrowserDialog();

                                   // ShowDialog returns bool?, so only an explicit true continues;
                                   // cancelling or closing the dialog does nothing.
                                   var result = dlg.ShowDialog();

                                   if (result == true)
                                   {
                                       using (var context = new IPOContext())
                                       {
                                           var selectedPath = dlg.SelectedPath;
                                           // Reloaded untracked with its content and signatures,
                                           // since the file is only read.
                                           var fileToUnload =
                                                    context.IPO_FILES.AsNoTracking()
                                                        .Include(x => x.FileContent).Include(x => x.Edses).Where(x => x.Id == SelectedIpoFile.Id).FirstOrDefault();

                                           bool unloadSign = false;
                                           // The signature question is asked only when the file
                                           // has at least one signature; otherwise unloadSign
                                           // stays false.
                                           if (fileToUnload.Edses.Count > 0)
                                               unloadSign = DialogFactory.AskYesNo("Вы хотите также выгрузить ЭЦП?", "Выгрузка ЭЦП");

                                           FileUnloader.UnloadIpoFileOnDisk(fileToUnload, selectedPath, unloadSign);
                                       }
                                       // Shown after the context is disposed, and only if
                                       // UnloadIpoFileOnDisk returned without throwing.
                                       DialogFactory.ShowInfo("Файл выгружен.", "Информация");
                                   }
                               }
                           }));
            }
        }

        /// <summary>
        /// Проверка ЭЦП в описи
        /// </summary>
        public RelayCommand VerifyEDS
        {
            get
            {
                // Verifies each signature of the actual inventory's XML or .docx file and shows
                // all the outcomes in one result window.
                return _verifyEDS ??
                    (_verifyEDS =
                        new RelayCommand(() =>
                        {
                            using (var context = new IPOContext())
                            {
                                // Nothing is logged or shown when no file is selected.
                                if (SelectedIpoFile == null) return;

                                InnInvLogger.Instance.Write("\r\n");
                                InnInvLogger.Instance.Write($"");
                                InnInvLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}");
                                // Here and throughout the command, XML versus .docx is decided by
                                // whether the FileType name contains "xml", ignoring case.
                                InnInvLogger.Instance.Write($"Операция проверки подписи {(SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? ("XML-документа") : "docx документа")} внутренней описи.");
                                InnInvLogger.Instance.Write("========================================================================================================================");

                                // Collects one message per checked signature, or a single message
                                // for a refusal or an exception, for the result window.
                                var signMessages = new List<CheckSignatureMessage>();

                                InnInvLogger.Instance.Write($"Проверка подписи {(SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? ("XML-документа") : "docx документа")} внутренней описи для дела {Delo.NumberIndex} - {Delo.Title}");

                                // Loads only the chosen file's content and signatures, through
                                // string include paths such as
                                // "ActualInnInv.GeneratedIpoFile.FileContent".
                                var dbDelo = context.DELO_LIST_ITEMS
                                    .Include(SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? "ActualInnInv.GeneratedIpoFile.FileContent" : "ActualInnInv.DocxReport.FileContent")
                                    .Include(SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ?  "ActualInnInv.GeneratedIpoFile.Edses" : "ActualInnInv.DocxReport.Edses")
                                    .FirstOrDefault(x => x.Id == Delo.Id);

                                try
                                {
                                    CheckSignatureResultMessage checkSignatureMessage;
                                    // When the check refuses, one message built by
                                    // CheckSignatureResultMessage.GetMessage is added and the
                                    // method returns. The finally block still shows the window
                                    // with that message. The last GetMessage argument is true for
                                    // .docx files.
                                    if(!SignaturesHelper.CheckForSignOperation(dbDelo, SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? SignatureCheckType.ПроверкаXmlДела : SignatureCheckType.ПроверкаDocxДела, false, false, out checkSignatureMessage))
                                    {
                                        InnInvLogger.Instance.Write($"Операция неприменима: {checkSignatureMessage.Message}");
                                        var message = CheckSignatureResultMessage.GetMessage(dbDelo, checkSignatureMessage.Result, dbDelo.NumberIndex, !SelectedIpoFile.IsXML);
                                        signMessages.Add(message);
                                        return;
                                    }

                                    // startMessage first names the checked document for the log.
                                    // It is then reused for each signature's outcome text.
                                    var startMessage = SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? ($"XML-документ от {dbDelo.ActualInnInv.CREATE_DATE.ToShortDateString()}, файл: " + dbDelo.ActualInnInv.GeneratedIpoFile.FullFileName) : ($"docx-документ от {dbDelo.ActualInnInv.DocxReport.CREATE_DATE.ToShortDateString()}, файл: " + dbDelo.ActualInnInv.DocxReport.FullFileName);
                                    InnInvLogger.Instance.Write(startMessage);
                                    // The temp folder is emptied first. The file content is then
                                    // written to the fixed path Folder_TEMP\CheckedFile, which
                                    // Verify reads for every signature.
                                    FileUnloader.ClearTempFolder();
                                    var ipoFile = Path.Combine(AppFolders.Folder_TEMP, "CheckedFile");
                                    FileUnloader.UnloadDataOnDisk(SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? dbDelo.ActualInnInv.GeneratedIpoFile.FileContent.Content : dbDelo.ActualInnInv.DocxReport.FileContent.Content, ipoFile);
                                    // Each entry pairs a signature record (Key, used for the type,
                                    // owner, date and signer in the log and messages) with the
                                    // value passed to Verify.
                                    var edsList = FileUnloader.UnloadEDSOnDiskForCheck(SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? dbDelo.ActualInnInv.GeneratedIpoFile : dbDelo.ActualInnInv.DocxReport);

                                    // The verifier is disposed after the loop. Verify is called
                                    // once per signature against the same file.
                                    using (var avVerifier1 = new AvVerifier())
                                    {
                                        foreach (var eds in edsList)
                                        {
                                            InnInvLogger.Instance.Write($"Проверка {eds.Key.EdsType.GetDescription()}:{eds.Key.EdsOwner}, дата: {eds.Key.EdsDate}, ФИО: {eds.Key.SignerFIO}.");

                                            var avVerify2 = avVerifier1.Verify(ipoFile, eds.Value);
                                            // Outcome mapping: AVCMR_OK counts as valid. One
                                            // specific code reports an invalid signature whose
                                            // certificate was not checked. A group of seven other
                                            // codes reports a valid signature followed by the
                                            // verifier's text, still recorded as a failure. Any
                                            // other code, or no code at all, is an error with the
                                            // verifier's text.
                                            if (avVerify2.Code.HasValue)
                                            {
                                                if (avVerify2.Code.Value == AvCmResult.AVCMR_OK)
                                                {
                                                    startMessage = "Подпись действительна. Сертификат действителен.";
                                                    InnInvLogger.Instance.Write(startMessage);
                                                    signMessages.Add(new CheckSignatureMessage(true, dbDelo.NumberIndex, SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? dbDelo.ActualInnInv.GeneratedIpoFile.FullFileName : dbDelo.ActualInnInv.DocxReport.FullFileName, eds.Key.EdsType.GetDescription(), eds.Key.EdsDate, eds.Key.EdsOwner, startMessage));
                                                }
                                                else if ((int)avVerify2.Code.Value == -399900377)
                                                {
                                                    startMessage = "Ошибка: Подпись недействительна. Сертификат не проверялся.";
                                                    InnInvLogger.Instance.Write(startMessage);
                                                    signMessages.Add(new CheckSignatureMessage(false, dbDelo.NumberIndex, SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? dbDelo.ActualInnInv.GeneratedIpoFile.FullFileName : dbDelo.ActualInnInv.DocxReport.FullFileName, eds.Key.EdsType.GetDescription(), eds.Key.EdsDate, eds.Key.EdsOwner, startMessage));
                                                }
                                                else if ((int)avVerify2.Code.Value == -399900345 || (int)avVerify2.Code.Value == -399900368 || (int)avVerify2.Code.Value == -399900339 || (int)avVerify2.Code.Value == -399900400 || (int)avVerify2.Code.Value == -399900393 || (int)avVerify2.Code.Value == -399900367 || (int)avVerify2.Code.Value == -399900366)
                                                {
                                                    startMessage = "Ошибка: Подпись действительна. " + avVerify2.Text;
                                                    InnInvLogger.Instance.Write(startMessage);
                                                    signMessages.Add(new CheckSignatureMessage(false, dbDelo.NumberIndex, SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? dbDelo.ActualInnInv.GeneratedIpoFile.FullFileName : dbDelo.ActualInnInv.DocxReport.FullFileName, eds.Key.EdsType.GetDescription(), eds.Key.EdsDate, eds.Key.EdsOwner, startMessage));
                                                }
                                                else
                                                {
                                                    startMessage = "Ошибка: " + avVerify2.Text;
                                                    InnInvLogger.Instance.Write(startMessage);
                                                    signMessages.Add(new CheckSignatureMessage(false, dbDelo.NumberIndex, SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? dbDelo.ActualInnInv.GeneratedIpoFile.FullFileName : dbDelo.ActualInnInv.DocxReport.FullFileName, eds.Key.EdsType.GetDescription(), eds.Key.EdsDate, eds.Key.EdsOwner, startMessage));
                                                }
                                            }
                                            else
                                            {
                                                startMessage = "Ошибка: " + avVerify2.Text;
                                                InnInvLogger.Instance.Write(startMessage);
                                                signMessages.Add(new CheckSignatureMessage(false, dbDelo.NumberIndex, SelectedIpoFile.FileType.ToString().ToLower().Contains("xml") ? dbDelo.ActualInnInv.GeneratedIpoFile.FullFileName : dbDelo.ActualInnInv.DocxReport.FullFileName, eds.Key.EdsType.GetDescription(), eds.Key.EdsDate, eds.Key.EdsOwner, startMessage));
                                            }

                                        }
                                    }

                                }
                                catch (Exception e)
                                {
                                    // An exception anywhere in the check adds a single failure
                                    // message, with "-" in place of the file name and signature
                                    // type and no date.
                                    InnInvLogger.Instance.Write(e.ToString());
                                    signMessages.Add(new CheckSignatureMessage(false, dbDelo.NumberIndex, "-", "-", null, "", $"Ошибка: {e.ToString()}"));
                                }
                                finally
                                {
                                    // Shown on every path, including the early return after a
                                    // refused check, so the user always sees the collected
                                    // messages.
                                    var message = new CheckSignatureResultWindow(signMessages, $"Результат проверки ЭЦП {(SelectedIpoFile.IsXML == false ? "docx " : "XML-")}документа для ВО", LoggerType.InnInv);
                                    message.ShowDialog();
                                }
                            }
                        }, (x) => SelectedInnerInventoryItem != null && !SelectedInnerInventoryItem.IsDeleted));
            }
        }

        /// <summary>
        /// Подписание ЭПЦ
        /// </summary>
        public RelayCommand SignEDS
        {
            get
            {
                // Signs the selected XML or .docx file of the actual inventory with a certificate
                // chosen in SelectSignature.
                return _signEDS ??
                       (_signEDS =
                           new RelayCommand(() =>
                           {
                               if (SelectedIpoFile == null) return;

                               // The dialog is pre-filled with the case creator's name and
                               // position. Closing it without confirming ends the command before
                               // any logging, and the finally block below is not reached.
                               var signatureWindow = new MELVILIA.AIS.App.Views.AppWindows.SelectSignature(false, Delo.CreatorFio, Delo.CreatorPos);
                               if (signatureWindow.ShowDialog() == true)
                               {
                                   var edsType = signatureWindow.EdsType;
                                   var cert = signatureWindow.CertForEds;
                                   var signerFio = signatureWindow.SignerFio;
                                   var signerPos = signatureWindow.SignerPosition;
                                   InnInvLogger.Instance.Write("\r\n");
                                   InnInvLogger.Instance.Write($"");
                                   InnInvLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}");
                                   InnInvLogger.Instance.Write($"Операция подписания {(SelectedIpoFile.IsXML ? "XML-" : "docx ")}документа для внутренней описи дела.");
                                   InnInvLogger.Instance.Write($"Выбран СОК: {cert.Subject}");
                                   InnInvLogger.Instance.Write($"==========================================================================================");
                                   try
                                   {
                                       using (var context = new IPOContext())
                                       {
                                           DELO_LIST_ITEM dbDelo;
                                           if (SelectedIpoFile.IsXML)
                                           {
                                               // An untracked load of only the file being signed,
                                               // with its signatures and content. Nothing is saved
                                               // through this context, so storing the new signature
                                               // is left to AddSignToFile.
                                               dbDelo = context.DELO_LIST_ITEMS
                                                   .AsNoTracking()
                                                   .Include(nameof(DELO_LIST_ITEM.ActualInnInv) + "." + nameof(INNINV_XML_ITEM.GeneratedIpoFile) + "." + nameof(INNINV_XML_ITEM.GeneratedIpoFile.Edses))
                                                   .Include((nameof(DELO_LIST_ITEM.ActualInnInv) + "." + nameof(INNINV_XML_ITEM.GeneratedIpoFile) + "." + nameof(INNINV_XML_ITEM.GeneratedIpoFile.FileContent)))
                                                   .FirstOrDefault(x => x.Id == Delo.Id);
                                           }
                                           else
                                           {
                                               dbDelo = context.DELO_LIST_ITEMS
                                                   .AsNoTracking()
                                                   .Include(nameof(DELO_LIST_ITEM.ActualInnInv) + "." + nameof(INNINV_XML_ITEM.DocxReport) + "." + nameof(INNINV_XML_ITEM.DocxReport.Edses))
                                                   .Include((nameof(DELO_LIST_ITEM.ActualInnInv) + "." + nameof(INNINV_XML_ITEM.DocxReport) + "." + nameof(INNINV_XML_ITEM.DocxReport.FileContent)))
                                                   .FirstOrDefault(x => x.Id == Delo.Id);
                                           }
                                           InnInvLogger.Instance.Write($"Подписание ЭЦП {(SelectedIpoFile.IsXML ? "XML-" : "docx ")}документа внутренней описи для дела {Delo?.NumberIndex} с признаком хранения {Delo?.StoreAttribute.GetStorageCodeV2()} за {Delo?.OpenTs}-{Delo?.ClosedTs} год.");
                                           // Without IDXmlInInv, signing is refused with the
                                           // message that only the actual internal inventory can
                                           // be signed.
                                           if (!dbDelo.IDXmlInInv.HasValue)
                                           {
                                               InnInvLogger.Instance.Write(
                                                   "Операция неприменима: подписание документов можно производить только в актуальной внутренней описи.");
                                               DialogFactory.ShowError(
                                                   $"Операция неприменима: подписание документов можно производить только в актуальной внутренней описи.",
                                                   "Ошибка");
                                               return;
                                           }

                                           // Cleared before the content to be signed is written.
                                           FileUnloader.ClearTempFolder();
                                           bool checkResult = false;
                                           CheckSignatureResultMessage checkSignMessage = new CheckSignatureResultMessage();

                                           if (SelectedIpoFile.IsXML == false)
                                           {
                                               checkResult = SignaturesHelper.CheckForSignOperation(dbDelo, SignatureCheckType.ПодписаниеDocxДела,
                                                   false, false, out checkSignMessage);
                                           }
                                           else
                                           {
                                               checkResult = SignaturesHelper.CheckForSignOperation(dbDelo, SignatureCheckType.ПодписаниеXmlДела,
                                                   false, false, out checkSignMessage);
                                           }

                                           if (!checkResult)
                                           {
                                               InnInvLogger.Instance.Write($"Операция неприменима: {checkSignMessage.Message}");
                                               DialogFactory.ShowError($"Операция неприменима: {checkSignMessage.Message}",
                                                   "Ошибка");

                                               return;

                                           }

                                           InnInvLogger.Instance.Write($"{(SelectedIpoFile.IsXML ? "XML-" : "docx ")}документ от {SelectedIpoFile.CREATE_DATE.ToShortDateString()}, файл: {SelectedIpoFile.FullFileName}");
                                           // The temp file name carries the case Id; for example,
                                           // Id 42 gives Folder_TEMP\tempfile42.
                                           var tempFile = AppFolders.Folder_TEMP + $"\\tempfile{dbDelo.Id}";

                                           FileUnloader.UnloadDataOnDisk(SelectedIpoFile.IsXML ? dbDelo.ActualInnInv.GeneratedIpoFile.FileContent.Content : dbDelo.ActualInnInv.DocxReport.FileContent.Content, tempFile);
                                           DateTime startTime;
                                           AvCmResultModel avCmResultModel;
                                           // SignFile signs with the certificate found by its
                                           // serial number and reports the result in
                                           // avCmResultModel. startTime becomes the signature date
                                           // that is stored and shown below.
                                           var signData = SignUtils.SignFile(cert.SerialNumber, tempFile, out startTime, out avCmResultModel);
                                           // Cancelling in the key container password window is
                                           // reported as a warning and ends the command; the
                                           // finally block still releases the check-in.
                                           if (avCmResultModel.Code == AvCmResult.AVCMR_USER_CANCELLED)
                                           {
                                               InnInvLogger.Instance.Write($"Операция неприменима: Подписание {(SelectedIpoFile.IsXML == false ? "docx " : "XML-")}документа внутренней описи отменено пользователем в окне ввода пароля к контейнеру НКИ");
                                               DialogFactory.ShowWarning($"Операция неприменима: Подписание {(SelectedIpoFile.IsXML == false ? "docx " : "XML-")}документа внутренней описи отменено пользователем в окне ввода пароля к контейнеру НКИ", "Предупреждение");
                                               return;
                                           }
                                           if (avCmResultModel.Code == AvCmResult.AVCMR_OK)
                                           {
                                               // The signature goes to the .docx report or to the
                                               // generated XML file of the reloaded actual
                                               // inventory. When AddSignToFile returns false,
                                               // nothing is shown or logged here.
                                               if (SignaturesHelper.AddSignToFile(!SelectedIpoFile.IsXML ? dbDelo.ActualInnInv.DocxReport : dbDelo.ActualInnInv.GeneratedIpoFile, signData,
                                                   startTime, edsType, cert, signerFio, signerPos))
                                               {
                                                   InnInvLogger.Instance.Write($"Операция выполнена успешно: ЭЦП сформирована для {(SelectedIpoFile.IsXML ? "XML-" : "docx ")}документа ВО от {dbDelo.ActualInnInv.CREATE_DATE} (выбран СОК: {cert.Subject}).Дата формирования ЭЦП: {startTime}");
                                                   DialogFactory.ShowInfo(
                                                       $"Операция выполнена успешно: ЭЦП сформирована для {(SelectedIpoFile.IsXML ? "XML-" : "docx ")}документа ВО от {dbDelo.ActualInnInv.CREATE_DATE} (выбран СОК: {cert.Subject}).Дата формирования ЭЦП: {startTime}",
                                                       "Информация");

                                                   // Copies the result onto the window's objects: the
                                                   // sign date, one more signature on the selected
                                                   // file, and the chosen signer's name and position as
                                                   // the inventory's creator.
                                                   SelectedInnerInventoryItem.SignDate = startTime;
                                                   SelectedIpoFile.EdsCount++;
                                                   SelectedInnerInventoryItem.CreatorFio = signerFio;
                                                   SelectedInnerInventoryItem.CreatorPos = signerPos;

                                                   OnPropertyChanged(nameof(FilesOfSelectedInventory));
                                                   OnPropertyChanged(nameof(SelectedInnerInventoryItem));
                                               }
                                           }
                                           else
                                           {
                                               // Any result other than OK or cancel is shown
                                               // together with the signing provider's text.
                                               InnInvLogger.Instance.Write($"Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: {cert.Subject}). {avCmResultModel.Text}");
                                               DialogFactory.ShowError($"Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: {cert.Subject}). {avCmResultModel.Text}",
                                                   "Ошибка");
                                           }
                                       }
                                   }
                                   catch (Exception e)
                                   {
                                       // Any exception is logged in full, and a generic error
                                       // naming the chosen certificate is shown.
                                       InnInvLogger.Instance.Write(e.ToString());
                                       InnInvLogger.Instance.Write($"Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: {cert.Subject}).");
                                       DialogFactory.ShowError($"Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: {cert.Subject}).",
                                           "Ошибка");
                                   }
                                   finally
                                   {
                                       // Runs on every path after the signature dialog was
                                       // confirmed, including the refusals and the cancel above.
                                       CheckIn.DeleteCheckIn(Delo.ISN, CheckInTargetType.ISNDelo);
                                       InnInvLogger.Instance.Write("---------------------------------------------------------------------------------------------------------------------------------");
                                   }
                               }
                           }, (x) => SelectedInnerInventoryItem != null && !SelectedInnerInventoryItem.IsDeleted));
            }
        }

        /// <summary>
        /// Удаление ЭЦП  
        /// </summary>
        public RelayCommand DeleteEDS
        {
            get
            {
                // Removes one signature from the selected file after confirmation, or explains in
                // a result window why it cannot.
                return _deleteEDS ??
                       (_deleteEDS =
                           new RelayCommand(() =>
                           {
                               if (SelectedIpoFile == null) return;

                               // The context is opened before confirmation. Declining logs the
                               // cancel and returns without loading anything.
                               using (var context = new IPOContext())
                               {
                                    InnInvLogger.Instance.Write("\r\n");
                                    InnInvLogger.Instance.Write($"");
                                    InnInvLogger.Instance.Write($"Версия ИПО_АИС: {AppVariables.SysVersion}, пользователь: {DatabaseLogic.CurrentUser.Login} / {DatabaseLogic.CurrentUser.FIO}");
                                    InnInvLogger.Instance.Write($"Операция удаления подписи  {(SelectedIpoFile.IsXML ? "XML-" : "docx ")}документа для внутренней описи.");
                                    InnInvLogger.Instance.Write($"==========================================================================================");

                                    if (!DialogFactory.AskYesNo("Вы действительно хотите удалить подпись?", "Подтверждение удаления ЭЦП"))
                                    {
                                        InnInvLogger.Instance.Write("Операция отменена пользователем.");
                                        return;
                                    }

                                    var checkSignMessages = new List<CheckSignatureMessage>();
                                    // A tracked load of both files with their signatures, so that
                                    // the Remove call and the counter changes below are written by
                                    // SaveChanges.
                                    var dbDelo = context.DELO_LIST_ITEMS
                                        .Include(nameof(DELO_LIST_ITEM.ActualInnInv) + "." + nameof(INNINV_XML_ITEM.GeneratedIpoFile) + "." + nameof(INNINV_XML_ITEM.GeneratedIpoFile.Edses))
                                        .Include(nameof(DELO_LIST_ITEM.ActualInnInv) + "." + nameof(INNINV_XML_ITEM.DocxReport) + "." + nameof(INNINV_XML_ITEM.DocxReport.Edses))
                                        .FirstOrDefault(x => x.Id == Delo.Id);

                                    try
                                    {
                                         InnInvLogger.Instance.Write($"Удаление ЭЦП {(SelectedIpoFile.IsXML ? "XML-" : "docx ")}документа для внутренней описи делв с индексом {Delo?.NumberIndex} с признаком хранения {Delo?.StoreAttribute.GetStorageCodeV2()} за {Delo?.OpenTs}-{Delo?.ClosedTs} год.");

                                        CheckSignatureResultMessage resuklt;

                                        // When the check refuses, the result decides the report.
                                        // For CheckIn or Protected with signatures present, it
                                        // adds one message per signature of the chosen file, each
                                        // with a null outcome and the text from GetMessage.
                                        // Otherwise it adds a single GetMessage message. Either
                                        // way the window is shown here and the method returns; the
                                        // finally block still runs.
                                        if(!SignaturesHelper.CheckForSignOperation(dbDelo, SelectedIpoFile.IsXML ? SignatureCheckType.УдалениеXmlДела : SignatureCheckType.УдалениеDocxДела, false, false, out resuklt))
                                        {
                                            if (resuklt.Result == CheckSignatureResultKind.CheckIn || resuklt.Result == CheckSignatureResultKind.Protected)
                                            {
                                                if (dbDelo != null && dbDelo.ActualInnInv != null && (SelectedIpoFile.IsXML ? dbDelo.ActualInnInv.GeneratedIpoFile.EdsCount > 0 : dbDelo.ActualInnInv.DocxReport.EdsCount > 0))
                                                {
                                                    foreach (var delEds in SelectedIpoFile.IsXML ? dbDelo.ActualInnInv.GeneratedIpoFile.Edses : dbDelo.ActualInnInv.DocxReport.Edses)
                                                    {
                                                        var message = new CheckSignatureMessage(null, dbDelo.NumberIndex, SelectedIpoFile.IsXML ? dbDelo.ActualInnInv.GeneratedIpoFile.FullFileName : dbDelo.ActualInnInv.DocxReport.FullFileName, "ЭЦП составителя ВО", delEds.EdsDate, delEds.EdsOwner, CheckSignatureResultMessage.GetMessage(dbDelo, resuklt.Result, dbDelo.NumberIndex, !SelectedIpoFile.IsXML).CheckResult);

                                                        InnInvLogger.Instance.Write($"ЭЦП составителя ВО: дата {delEds.EdsDate}, ФИО {dbDelo.CreatorFio}, СОК {delEds.EdsOwner}.");
                                                        InnInvLogger.Instance.Write(message.CheckResult);
                                                        checkSignMessages.Add(message);

                                                    }

                                                    var resultWindow = new CheckSignatureResultWindow(checkSignMessages, $"Результат удаления ЭЦП {(SelectedIpoFile.IsXML ? "XML - " : "docx ")}документа для внутренней описи", LoggerType.InnInv);
                                                    resultWindow.ShowDialog();
                                                    return;
                                                }
                                            }
                                            var checkMessage = CheckSignatureResultMessage.GetMessage(dbDelo, resuklt.Result, Delo.NumberIndex, !SelectedIpoFile.IsXML);
                                            InnInvLogger.Instance.Write(checkMessage.CheckResult);
                                            checkSignMessages.Add(checkMessage);
                                            var cswindow = new CheckSignatureResultWindow(checkSignMessages, $"Результат удаления ЭЦП {(SelectedIpoFile.IsXML ? "XML - " : "docx ")}документа для внутренней описи", LoggerType.InnInv);
                                            cswindow.ShowDialog();
                                            return;
                                        }

                                        // Only the first signature of the chosen file is removed
                                        // per call, and its date and owner are kept for the log
                                        // and the message. For example, a file with EdsCount 2
                                        // ends with EdsCount 1 after one run.
                                        var startTime = DateTime.Now;
                                        var owner = "";
                                        if (SelectedIpoFile.IsXML)
                                        {
                                            startTime = dbDelo.ActualInnInv.GeneratedIpoFile.Edses.FirstOrDefault().EdsDate;
                                            owner = dbDelo.ActualInnInv.GeneratedIpoFile.Edses.FirstOrDefault().EdsOwner;
                                            context.IPO_FILES_EDSES.Remove(dbDelo.ActualInnInv.GeneratedIpoFile.Edses.FirstOrDefault());
                                            dbDelo.ActualInnInv.GeneratedIpoFile.EdsCount--;
                                            // For the XML file the sign date is also cleared on
                                            // the inventory and on the case. Removing a .docx
                                            // signature leaves both dates as they are.
                                            dbDelo.ActualInnInv.SignDate = null;
                                            dbDelo.SignDate = null;
                                        }
                                        else 
                                        {
                                            startTime = dbDelo.ActualInnInv.DocxReport.Edses.FirstOrDefault().EdsDate;
                                            owner = dbDelo.ActualInnInv.DocxReport.Edses.FirstOrDefault().EdsOwner;
                                            context.IPO_FILES_EDSES.Remove(dbDelo.ActualInnInv.DocxReport.Edses.FirstOrDefault());
                                            dbDelo.ActualInnInv.DocxReport.EdsCount--;
                                        }
                                        // A single SaveChanges writes the removal and the counter
                                        // changes together.
                                        context.SaveChanges();

                                        // Mirrors the change onto the window's objects: the
                                        // inventory's sign date for XML, and the selected file's
                                        // counter in both cases.
                                        if (SelectedIpoFile.IsXML)
                                        {
                                            SelectedInnerInventoryItem.SignDate = null;
                                            OnPropertyChanged(nameof(SelectedInnerInventoryItem));
                                        }

                                        SelectedIpoFile.EdsCount--;
                                        OnPropertyChanged(nameof(FilesOfSelectedInventory));

                                        // Success adds one message naming the removed signature's
                                        // date and owner.
                                        InnInvLogger.Instance.Write( $"ЭЦП составителя ВО: дата {startTime}, ФИО {dbDelo.CreatorFio}, СОК {owner}.");
                                        InnInvLogger.Instance.Write("Операция выполнена успешно: ЭЦП удалена");
                                        checkSignMessages.Add(new CheckSignatureMessage(true, Delo.NumberIndex, Delo.ActualInnInv.GeneratedIpoFile.FullFileName, "ЭЦП составителя ВО", startTime, owner, $"ЭЦП удалена."));
                                    }
                                    catch (Exception e)
                                    {
                                        // On an exception, one failure message carrying the
                                        // exception text is added per signature of the XML file,
                                        // and the exception is logged once per signature. A file
                                        // without signatures adds neither.
                                        var resultMessage = $"Ошибка: ЭЦП не удалена.{e}.";
                                        foreach (var delEds in dbDelo?.ActualInnInv?.GeneratedIpoFile.Edses)
                                        {
                                            var message = new CheckSignatureMessage(false,
                                                Delo?.NumberIndex,
                                                Delo?.ActualInnInv?.GeneratedIpoFile.FullFileName,
                                                "ЭЦП составителя ВО",
                                                delEds.EdsDate,
                                                delEds.EdsOwner, resultMessage);
                                            checkSignMessages.Add(message);
                                            InnInvLogger.Instance.Write(e.ToString());
                                        }
                                    }
                                    finally
                                    {
                                        // The check-in on the case is released on every path
                                        // through try, including the early returns after a refused
                                        // check.
                                        CheckIn.DeleteCheckIn(Delo.ISN, CheckInTargetType.ISNDelo);
                                    }
                                    // Shown after a success or a caught error. The refused paths
                                    // have already shown their own window and returned.
                                    var window = new CheckSignatureResultWindow(checkSignMessages, $"Результат удаления ЭЦП {(SelectedIpoFile.IsXML ? "XML - " : "docx ")}документа для внутренней описи", LoggerType.InnInv);
                                    window.ShowDialog();
                               }
                           }, (x) => SelectedInnerInventoryItem != null && !SelectedInnerInventoryItem.IsDeleted));
            }
        }


        #region Commands actions

        /// <summary>
        /// Shows the details of the selected packet by its Id. The command's CanExecute requires a
        /// selected packet.
        /// </summary>
        private void ViewPacketInfo()
        {
            PacketLogic.ViewPacketInfo(SelectedPacket.Id);
        }

        /// <summary>
        /// Copies the selected packet's fields into a PsoPacketViewModel and passes it to
        /// PacketExporter.ExportPackets. GetValueOrDefault turns a missing send result into the
        /// default value of its type.
        /// </summary>
        private void ExportPacketsOnDisk()
        {
            // A packet without a send result is exported too; the exporter does not read the
            // result.
            var packet = new PsoPacketViewModel(SelectedPacket.Id, SelectedPacket.RequestSentTs, SelectedPacket.PackageType, SelectedPacket.SentResult.GetValueOrDefault(), SelectedPacket.PackageId,
                SelectedPacket.ResponseReceivedTs, SelectedPacket.DenyReason);
            PacketExporter.ExportPackets(packet);
        }

        #endregion
    }
}
