/*
 * Shows and edits one PSO list item whose id InitVM receives. InitVM fills ComboDates with the
 * item's XML versions and selects the first one. The SelectedComboDate setter then reloads every
 * detail field, the file list, the included delos and the sent packets from the database. Each
 * command acts on the selected version, the selected file or the selected packet. Signing,
 * signature checks and signature deletion write a trace to PsoLogger and report through dialogs.
 * Each method that touches the database opens its own short-lived IPOContextA, and three
 * operations call CheckIn.DeleteCheckIn for this item in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using EdCryptoW;
using EdCryptoW.CryptAPI.Avest;
using EdExtensions;
using EdWpfPack;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.Loggers;
using Ookii.Dialogs.Wpf;

namespace SolteTia
{
    public sealed partial class PsoViewDetailsWindow_ViewModel : EdBaseViewModel
    {
        #region СОБЫТИЯ

        /// <summary>
        /// Raised only by DeletePsoXml, and only when a successful delete leaves no XML versions to
        /// show. It passes this view model as sender and null event args.
        /// </summary>
        public event EventHandler OnCloseWindowRequest;

        #endregion

        #region КОМАНДЫ

        public ICommand RefreshDetailsCommand { get; }

        public ICommand DeletePsoXmlCommand { get; }

        public ICommand RestorPsoXmlCommand { get; }

        public ICommand CreatePsoInDocxCommand { get; }

        public ICommand DeletePsoDocxCommand { get; }

        public ICommand UnloadDataCommand { get; }

        public ICommand OpenFileCommand { get; }

        public ICommand SignFileCommand { get; }

        public ICommand CheckSignCommand { get; }

        public ICommand DeleteSignCommand { get; }

        #endregion

        #region КОНСТРУКТОРЫ

        /// <summary>
        /// Builds every command and the four collections once. The collections are later cleared
        /// and refilled in place, never replaced, so bindings to them stay attached to the same
        /// instances.
        /// </summary>
        public PsoViewDetailsWindow_ViewModel()
        {
            RefreshDetailsCommand = new EdRelayCommand(x => RefreshDetails());
            DeletePsoXmlCommand = new EdRelayCommand(x => DeletePsoXml());
            RestorPsoXmlCommand = new EdRelayCommand(async x => await RestorPsoXmlAsync());
            // Creating a docx, signing, checking and deleting signatures share one predicate: they
            // are enabled only while a version is selected and that version is not logically
            // deleted.
            CreatePsoInDocxCommand = new EdRelayCommand(x => CreatePsoInDocx(), x =>
            { return SelectedComboDate != null && !SelectedComboDate.IsDeleted; });
            DeletePsoDocxCommand = new EdRelayCommand(x => DeletePsoDocx());
            UnloadDataCommand = new EdRelayCommand(x => UnloadData());
            OpenFileCommand = new EdRelayCommand(x => OpenFile());
            SignFileCommand = new EdRelayCommand(async x => await SignFileAsync(), x =>
            { return SelectedComboDate != null && !SelectedComboDate.IsDeleted; });
            CheckSignCommand = new EdRelayCommand(x => CheckSign(), x =>
            { return SelectedComboDate != null && !SelectedComboDate.IsDeleted; });
            DeleteSignCommand = new EdRelayCommand(x => DeleteSign(), x =>
            { return SelectedComboDate != null && !SelectedComboDate.IsDeleted; });
            // The two packet commands depend on SelectedPacket being non-null, and their handlers
            // rely on that without checking again.
            ViewPacketInfoCommand = new EdRelayCommand(x => ViewPacketInfo(), x =>
            { return SelectedPacket != null; });
            ExportPacketsOnDiskCommand = new EdRelayCommand(x => ExportPacketsOnDisk(), x =>
            { return SelectedPacket != null; });
            // All collections must exist before InitVM runs, because GetPsoXmlDates and
            // RefreshPsoXmlDetails call Clear on them straight away.
            ComboDates = new ObservableCollection<PsoXmlComboImgDateItem>();
            FileList = new ObservableCollection<PsoXmlDetailsFileItem>();
            PsoXmlDelos = new ObservableCollection<PsoXmlDeloItem>();
            PsoPackets = new ObservableCollection<PsoPacketViewModel>();
        }

        #endregion

        #region СВОЙСТВА

        #region ОБЩИЕ

        /// <summary>
        /// Format templates whose {0} takes a count. For example, 12 delos render as "Дела,
        /// включённые в ПСО [12]".
        /// </summary>
        private const string CONST_TabDelosInXmlsTitle = "Дела, включённые в ПСО [{0}]";
        private const string CONST_TabSentPacketsTitle = "Пакеты, отправленные в АИС [{0}]";
        /// <summary>
        /// Placeholder caption that stays in place until RefreshPsoXmlDetails finds the selected
        /// version and writes the item's number index into the title.
        /// </summary>
        private string _title = "Приёмо-сдаточная опись (ПСО): ---";
        /// <summary>
        /// Set only by InitVM. Every PSO_LIST_ITEMS lookup and every CheckIn.DeleteCheckIn call in
        /// this class uses this id.
        /// </summary>
        private int _psoId;
        private PsoXmlComboImgDateItem _selectedComboDate;
        /// <summary>
        /// A lone tab keeps the status text non-empty until the first refresh sets it to a message
        /// or to an empty string.
        /// </summary>
        private string _xmlStatusStr = "\t";
        private string _psoStatusStr;
        private string _psoStatusTs;
        private int _psoForYear;
        private int _delosCount;
        private int _delosFromNum;
        private int _delosToNum;
        private string _psoDepName;
        private string _psoNumberIndex;
        private string _psoStorageKind;
        private string _psoTitle;
        private PsoXmlDetailsFileItem _selectedFile;
        private string _psoDescription;
        private string _psoSostavilFIO;
        private string _psoSostavilPos;
        private string _psoSostavilDat;
        private string _psoUtverdilFIO;
        private string _psoUtverdilPos;
        private string _psoUtverdilDat;
        private bool _epkMark;
        private string _epkProtNum;
        private string _epkDat;
        private string _epkDep;
        private string _psoPeredalFIO;
        private string _psoPeredalPos;
        private string _psoPeredalDat;
        private string _psoPrinalFIO;
        private string _psoPrinalPos;
        private string _psoPrinalDat;
        /// <summary>
        /// Backs SelectedPacket, which the packet commands use; RefreshPacketsList resets it to the
        /// first packet or to null.
        /// </summary>
        private PsoPacketViewModel _selectedPacket;

        public string Title
        {
            get { return _title; }
            set { this.SetPropertyCustom(ref _title, value); }
        }

        public ObservableCollection<PsoXmlComboImgDateItem> ComboDates { get; set; }

        /// <summary>
        /// The selection drives the whole view. Each assignment re-reads the version's details
        /// before the delete and restore flags are recomputed.
        /// </summary>
        public PsoXmlComboImgDateItem SelectedComboDate
        {
            get { return _selectedComboDate; }
            set
            {
                this.SetPropertyCustom(ref _selectedComboDate, value);
                // Runs on every assignment, including the one GetPsoXmlDates makes after
                // reloading. A null selection returns early inside RefreshPsoXmlDetails, so the
                // detail fields keep their old values.
                RefreshPsoXmlDetails();
                // Exactly one of the two flags is true when a version is selected. A logically
                // deleted version enables restore; any other version enables delete. With no
                // selection, both flags are false and both buttons collapse.
                CanDeletePsoXml = _selectedComboDate != null && !_selectedComboDate.IsDeleted;
                CanRestorPsoXml = _selectedComboDate != null && _selectedComboDate.IsDeleted;
                CanDeletePsoXmlVis = CanDeletePsoXml ? Visibility.Visible : Visibility.Collapsed;
                CanRestorPsoXmlVis = CanRestorPsoXml ? Visibility.Visible : Visibility.Collapsed;
                // The four flags are plain auto-properties that never notify on their own, so
                // these explicit notifications are the only way the view learns they changed.
                OnPropertyChanged(nameof(CanDeletePsoXml));
                OnPropertyChanged(nameof(CanDeletePsoXmlVis));
                OnPropertyChanged(nameof(CanRestorPsoXml));
                OnPropertyChanged(nameof(CanRestorPsoXmlVis));
            }
        }

        /// <summary>
        /// Holds the logically-deleted notice for a deleted version and an empty string otherwise.
        /// </summary>
        public string XmlStatuStr
        {
            get { return _xmlStatusStr; }
            set { this.SetPropertyCustom(ref _xmlStatusStr, value); }
        }

        public string PsoStatusStr
        {
            get { return _psoStatusStr; }
            set { this.SetPropertyCustom(ref _psoStatusStr, value); }
        }

        public string PsoStatusTs
        {
            get { return _psoStatusTs; }
            set { this.SetPropertyCustom(ref _psoStatusTs, value); }
        }

        public int PsoForYear
        {
            get { return _psoForYear; }
            set { this.SetPropertyCustom(ref _psoForYear, value); }
        }

        public int DelosCount
        {
            get { return _delosCount; }
            set { this.SetPropertyCustom(ref _delosCount, value); }
        }

        /// <summary>
        /// Reads and writes _delosFromNum, the first delo number of the version, filled from
        /// BeginDeloNumber.
        /// </summary>
        public int DelosAtNum
        {
            get { return _delosFromNum; }
            set { this.SetPropertyCustom(ref _delosFromNum, value); }
        }

        public int DelosToNum
        {
            get { return _delosToNum; }
            set { this.SetPropertyCustom(ref _delosToNum, value); }
        }

        public string PsoDepName
        {
            get { return _psoDepName; }
            set { this.SetPropertyCustom(ref _psoDepName, value); }
        }

        public string PsoNumberIndex
        {
            get { return _psoNumberIndex; }
            set { this.SetPropertyCustom(ref _psoNumberIndex, value); }
        }

        public string PsoStorageKind
        {
            get { return _psoStorageKind; }
            set { this.SetPropertyCustom(ref _psoStorageKind, value); }
        }

        public string PsoTitle
        {
            get { return _psoTitle; }
            set { this.SetPropertyCustom(ref _psoTitle, value); }
        }

        public ObservableCollection<PsoXmlDetailsFileItem> FileList { get; set; }

        /// <summary>
        /// Signing, checking, deleting signatures, unloading and opening all act on this entry. Its
        /// FileImg flag is used throughout as the switch between the docx entry (true) and the XML
        /// entry (false).
        /// </summary>
        public PsoXmlDetailsFileItem SelectedFile
        {
            get { return _selectedFile; }
            set { this.SetPropertyCustom(ref _selectedFile, value); }
        }

        public string PsoDescription
        {
            get { return _psoDescription; }
            set { this.SetPropertyCustom(ref _psoDescription, value); }
        }

        public string PsoSostavilFIO
        {
            get { return _psoSostavilFIO; }
            set { this.SetPropertyCustom(ref _psoSostavilFIO, value); }
        }

        public string PsoSostavilPos
        {
            get { return _psoSostavilPos; }
            set { this.SetPropertyCustom(ref _psoSostavilPos, value); }
        }

        public string PsoSostavilDat
        {
            get { return _psoSostavilDat; }
            set { this.SetPropertyCustom(ref _psoSostavilDat, value); }
        }

        public string PsoUtverdilFIO
        {
            get { return _psoUtverdilFIO; }
            set { this.SetPropertyCustom(ref _psoUtverdilFIO, value); }
        }

        public string PsoUtverdilPos
        {
            get { return _psoUtverdilPos; }
            set { this.SetPropertyCustom(ref _psoUtverdilPos, value); }
        }

        public string PsoUtverdilDat
        {
            get { return _psoUtverdilDat; }
            set { this.SetPropertyCustom(ref _psoUtverdilDat, value); }
        }

        public bool EpkMark
        {
            get { return _epkMark; }
            set { this.SetPropertyCustom(ref _epkMark, value); }
        }

        public string EpkProtNum
        {
            get { return _epkProtNum; }
            set { this.SetPropertyCustom(ref _epkProtNum, value); }
        }

        public string EpkDat
        {
            get { return _epkDat; }
            set { this.SetPropertyCustom(ref _epkDat, value); }
        }

        public string EpkDep
        {
            get { return _epkDep; }
            set { this.SetPropertyCustom(ref _epkDep, value); }
        }

        public string PsoPeredalFIO
        {
            get { return _psoPeredalFIO; }
            set { this.SetPropertyCustom(ref _psoPeredalFIO, value); }
        }

        public string PsoPeredalPos
        {
            get { return _psoPeredalPos; }
            set { this.SetPropertyCustom(ref _psoPeredalPos, value); }
        }

        public string PsoPeredalDat
        {
            get { return _psoPeredalDat; }
            set { this.SetPropertyCustom(ref _psoPeredalDat, value); }
        }

        public string PsoPrinalFIO
        {
            get { return _psoPrinalFIO; }
            set { this.SetPropertyCustom(ref _psoPrinalFIO, value); }
        }

        public string PsoPrinalPos
        {
            get { return _psoPrinalPos; }
            set { this.SetPropertyCustom(ref _psoPrinalPos, value); }
        }

        public string PsoPrinalDat
        {
            get { return _psoPrinalDat; }
            set { this.SetPropertyCustom(ref _psoPrinalDat, value); }
        }

        #region дела

        /// <summary>
        /// Starts at a count of zero and is rewritten with the real count once the delos of a found
        /// version are loaded.
        /// </summary>
        private string _tabDelosInPsoTitle = string.Format(CONST_TabDelosInXmlsTitle, 0);

        public string TabDelosInPsoTitle
        {
            get { return _tabDelosInPsoTitle; }
            set { this.SetPropertyCustom(ref _tabDelosInPsoTitle, value); }
        }

        public ObservableCollection<PsoXmlDeloItem> PsoXmlDelos { get; set; }

        #endregion

        #region пакеты АИС

        /// <summary>
        /// Starts at zero and is rewritten by every RefreshPacketsList call, including calls where
        /// nothing matches.
        /// </summary>
        private string _tabSentPacketsInAisTitle = string.Format(CONST_TabSentPacketsTitle, 0);

        public string TabSentPacketsInAisTitle
        {
            get { return _tabSentPacketsInAisTitle; }
            set { this.SetPropertyCustom(ref _tabSentPacketsInAisTitle, value); }
        }

        public ObservableCollection<PsoPacketViewModel> PsoPackets { get; set; }

        public PsoPacketViewModel SelectedPacket
        {
            get { return _selectedPacket; }
            set { this.SetPropertyCustom(ref _selectedPacket, value); }
        }

        /// <summary>
        /// Assigned only in the constructor; the private setter is never used after that.
        /// </summary>
        public ICommand ViewPacketInfoCommand { get; private set; }

        public ICommand ExportPacketsOnDiskCommand { get; private set; }

        #endregion

        /// <summary>
        /// These four are recomputed only in the SelectedComboDate setter. Anything else that
        /// changes the version's deleted state must go through a fresh selection to update them.
        /// </summary>
        public bool CanDeletePsoXml { get; set; }

        public bool CanRestorPsoXml { get; set; }

        public Visibility CanDeletePsoXmlVis { get; set; }

        public Visibility CanRestorPsoXmlVis { get; set; }

        #endregion

        #endregion

        #region МЕТОДЫ

        #region инициализация таблицы

        /// <summary>
        /// Must be called before the window is used. It stores the id and loads the versions, and
        /// the resulting selection triggers the first full detail refresh.
        /// </summary>
        public void InitVM(int psoId)
        {
            _psoId = psoId;
            GetPsoXmlDates();
        }

        /// <summary>
        /// Rebuilds ComboDates from the item's ActualXmls. Non-deleted versions sort first, because
        /// false orders before true, and within each group the newest come first. For example,
        /// deleted-Jan, live-Mar and live-Feb order as Mar, Feb, Jan, so the newest live version is
        /// selected when one exists.
        /// </summary>
        private void GetPsoXmlDates()
        {
            ComboDates.Clear();
            using (var db = new IPOContextA())
            {
                var psoItem = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == _psoId);
                // A null ActualXmls collection leaves ComboDates empty, and the selection below
                // then becomes null.
                if (psoItem.ActualXmls != null)
                {
                    foreach (var psx in psoItem.ActualXmls.OrderBy(x => x.IsDeleted).ThenByDescending(x => x.CREATE_DATE))
                        ComboDates.Add(new PsoXmlComboImgDateItem(psx.CREATE_DATE, psx.IsDeleted, psx.Id));
                }

                // Notified after the loop in addition to the collection's own change events.
                OnPropertyChanged(nameof(ComboDates));
            }

            // This assignment runs the setter, which triggers the detail refresh and the flag
            // update. That is why InitVM needs no separate refresh call.
            SelectedComboDate = ComboDates.FirstOrDefault();
        }

        /// <summary>
        /// Copies the selected version's fields into the bound properties, rebuilds FileList and
        /// PsoXmlDelos, and then refreshes the packets. The version is found through the list
        /// item's ActualXmls by the selected id. If the item or the version is missing, the fields
        /// stay unchanged but FileList has already been cleared.
        /// </summary>
        private void RefreshPsoXmlDetails()
        {
            // Returns before FileList.Clear, so a null selection keeps the previous files on
            // screen.
            if (SelectedComboDate == null) return;
            FileList.Clear();
            using (var db = new IPOContextA())
            {
                var psoItem = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == _psoId);
                if (psoItem != null)
                {
                    var psx = psoItem.ActualXmls.FirstOrDefault(x => x.Id == SelectedComboDate.Id);
                    if (psx != null)
                    {
                        Title = "Приёмо-сдаточная опись (ПСО): " + psoItem.NumberIndex;
                        // Only a logically deleted version gets this notice; any other version
                        // clears the text.
                        XmlStatuStr = psx.IsDeleted ? "XML-документ для ПСО логически удален" : string.Empty;
                        PsoStatusStr = psx.Status.GetCaption();
                        PsoStatusTs = psx.StatusDate.ToString();
                        PsoForYear = psx.Year;
                        DelosCount = psx.NumberKeeping;
                        DelosAtNum = psx.BeginDeloNumber;
                        DelosToNum = psx.EndDeloNumber;
                        PsoDepName = psx.DepName;
                        PsoNumberIndex = psx.NumberIndex;
                        PsoStorageKind = psx.StoreAttribute.GetCaption();
                        PsoTitle = psx.Title;

                        // The XML file entry is always added first. Each entry also carries the
                        // composer and approver names and positions, which SignFileAsync later
                        // passes to the signature dialog.
                        FileList.Add(new PsoXmlDetailsFileItem(
                            psx.IpoFile.Id,
                            psx.IpoFile.FullFileName,
                            psx.IpoFile.EdsCount > 0,
                            psx.IpoFile.CREATE_DATE,
                            psx.IpoFile.DocumentTypeForImage,
                            psx.IpoFile.DocumentType,
                            psx.IpoFile.FileSize,
                            psx.SostavilFIO,
                            psx.SostavilPos,
                            psx.UtverdilFIO,
                            psx.UtverdilPos));

                        // A docx entry exists only after CreatePsoInDocx has attached a DocxFile
                        // to the version, so FileList holds either one entry or two.
                        if (psx.DocxFile != null)
                            FileList.Add(new PsoXmlDetailsFileItem(
                                psx.DocxFile.Id,
                                psx.DocxFile.FullFileName,
                                psx.DocxFile.EdsCount > 0,
                                psx.DocxFile.CREATE_DATE,
                                psx.DocxFile.DocumentTypeForImage,
                                psx.DocxFile.DocumentType,
                                psx.DocxFile.FileSize,
                                psx.SostavilFIO,
                                psx.SostavilPos,
                                psx.UtverdilFIO,
                                psx.UtverdilPos));

                        // Selects the XML entry, because it is always at index 0.
                        SelectedFile = FileList.FirstOrDefault();

                        PsoDescription = psx.InDescription;
                        PsoSostavilFIO = psx.SostavilFIO;
                        PsoSostavilPos = psx.SostavilPos;
                        // A missing date becomes an empty string rather than text. A present date
                        // is formatted as two-digit day, two-digit month and four-digit year,
                        // dot-separated, such as 05.03 followed by the year.
                        PsoSostavilDat = psx.SostavilEdsDat?.ToString("dd.MM.yyyy") ?? "";
                        PsoUtverdilFIO = psx.UtverdilFIO;
                        PsoUtverdilPos = psx.UtverdilPos;
                        PsoUtverdilDat = psx.UtverdilEdsDat?.ToString("dd.MM.yyyy") ?? "";

                        EpkMark = psx.EPK;
                        EpkProtNum = psx.EK_Number;
                        EpkDat = psx.EK_Date?.ToString("dd.MM.yyyy") ?? "";
                        EpkDep = psx.EK_Department;

                        PsoPeredalFIO = psx.Send_FIO;
                        PsoPeredalPos = psx.Send_Post;
                        PsoPeredalDat = psx.Send_Date?.ToString("dd.MM.yyyy") ?? "";

                        PsoPrinalFIO = psx.Accept_FIO;
                        PsoPrinalPos = psx.Accept_Post;
                        PsoPrinalDat = psx.Accept_Date?.ToString("dd.MM.yyyy") ?? "";

                        // Delos are cleared and reloaded only when the version was found. They are
                        // read from DELO_XML_ITEMS by the version id, with XmlInInv loaded eagerly
                        // alongside each row.
                        PsoXmlDelos.Clear();
                        var psxDelosAccurateY = db.DELO_XML_ITEMS.Include("XmlInInv")
                            .Where(x => x.PsoXml.Id == psx.Id).ToList();
                        foreach (var del in psxDelosAccurateY)
                        {
                            PsoXmlDelos.Add(new PsoXmlDeloItem(del));
                        }

                        OnPropertyChanged(nameof(PsoXmlDelos));
                        // The tab shows the number of rows loaded, so three matching delos give
                        // the title ending "[3]".
                        TabDelosInPsoTitle = string.Format(CONST_TabDelosInXmlsTitle, psxDelosAccurateY.Count);
                    }
                }
            }

            // Runs even when the version was not found, so the packet tab always reflects the
            // current selection.
            RefreshPacketsList();
        }

        #region список отправок

        /// <summary>
        /// Lists packets sent for the selected version. It loads the version from PSO_XML_ITEMS
        /// directly, not through ActualXmls, then collects the WEB_SENT_PACKAGES that point to it.
        /// The caller's early return guarantees that SelectedComboDate is non-null here.
        /// </summary>
        private void RefreshPacketsList()
        {
            PsoPackets.Clear();
            using (var db = new IPOContextA())
            {
                var psx = db.PSO_XML_ITEMS.FirstOrDefault(x => x.Id == SelectedComboDate.Id);
                if (psx != null)
                {
                    // The Psx null test excludes packages that are not tied to any XML version
                    // before their ids are compared.
                    var packages = db.WEB_SENT_PACKAGES.Where(x => x.Psx != null && x.Psx.Id == psx.Id).ToList();

                    foreach (var package in packages)
                    {
                        // The received package's transmission date is passed as null when the
                        // package has no linked reply.
                        var pvm = new PsoPacketViewModel(package.Id,
                                        package.DateOfTransmission,
                                        package.PackType,
                                        package.SentResult,
                                        package.PacketId,
                                        package.ReceivedPackage?.DateOfTransmission,
                                        package.RequestDenyReason);
                        PsoPackets.Add(pvm);
                    }
                }
            }

            OnPropertyChanged(nameof(PsoPackets));
            // The count reflects whatever was added, so a missing version shows "[0]".
            TabSentPacketsInAisTitle = string.Format(CONST_TabSentPacketsTitle, PsoPackets.Count);
            // Selects the first packet, or null when none exist, which disables the two packet
            // commands.
            SelectedPacket = PsoPackets.FirstOrDefault();

        }
        #endregion

        #endregion

        #region обновление настроек

        /// <summary>
        /// Re-reads only the currently selected version. The version list itself is reloaded only
        /// by InitVM, delete and restore.
        /// </summary>
        private void RefreshDetails()
        {
            RefreshPsoXmlDetails();
        }

        /// <summary>
        /// Asks PsoXmlController to delete the selected version of this item. On a true result it
        /// reloads the versions, which also reselects and refreshes. Any exception is shown as its
        /// root message, and nothing is reloaded in that case.
        /// </summary>
        private void DeletePsoXml()
        {
            try
            {
                if (SelectedComboDate != null)
                {
                    var isDeleted = PsoXmlController.DeleteOne(_psoId, SelectedComboDate.Id);
                    if (isDeleted)
                    {
                        GetPsoXmlDates();
                        // With no versions left there is nothing to display, so the window owner
                        // is asked to close.
                        if (ComboDates.Count == 0)
                            OnCloseWindowRequest?.Invoke(this, null);
                    }
                }
            }
            catch (Exception e)
            {
                DialogFactory.ShowError(e.GetRootMessage());
            }
        }

        /// <summary>
        /// Same pattern as DeletePsoXml, but awaited. A true result from the controller reloads the
        /// versions, so the restored version moves back among the live ones at the top of the list.
        /// </summary>
        private async Task RestorPsoXmlAsync()
        {
            try
            {
                if (SelectedComboDate != null)
                {
                    var isReastored = await PsoXmlController.RestoreLogicallyAsync(_psoId, SelectedComboDate.Id);
                    if (isReastored)
                        GetPsoXmlDates();
                }
            }
            catch (Exception e)
            {
                DialogFactory.ShowError(e.GetRootMessage());
            }
        }

        /// <summary>
        /// Builds a docx for the list item's ActualXml, which is the current version and not
        /// necessarily the selected one. It then links the docx to that version, saves, and appends
        /// a file entry. The finally block calls CheckIn.DeleteCheckIn on every exit, including the
        /// early return when CanCreateDocx refuses.
        /// </summary>
        private void CreatePsoInDocx()
        {
            using (var db = new IPOContextA())
            {
                try
                {
                    // Writes a log header: two blank lines, the operation name, then the
                    // application version and the current user's login and full name.
                    // SignFileAsync, CheckSign and DeleteSign write the same header.
                    PsoLogger.Instance.Write("\r\n");
                    PsoLogger.Instance.Write(string.Empty);
                    PsoLogger.Instance.Write("Операция формирования ПСО в формате .docx");
                    PsoLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);

                    // Both files of the actual version are loaded eagerly, because CanCreateDocx
                    // and the later log line read from ActualXml.
                    var psoListItem = db.PSO_LIST_ITEMS.Include("ActualXml.DocxFile").Include("ActualXml.IpoFile").FirstOrDefault(x => x.Id == _psoId);
                    string mes;
                    // When CanCreateDocx refuses, its message is shown as a warning and logged,
                    // and nothing is created.
                    if (!ObjectsCreator.CanCreateDocx(psoListItem, out mes))
                    {
                        DialogFactory.ShowWarning(mes);
                        PsoLogger.Instance.Write(mes);
                        PsoLogger.Instance.Write("Операция формирования неприменима.");
                        return;
                    }

                    PsoLogger.Instance.Write($"Формирование .docx файла для актуального XML-документа для ПСО {psoListItem.ActualXml.NumberIndex} за {psoListItem.ActualXml.Year} год с признаком хранения {psoListItem.ActualXml.StoreAttribute.GetCaption()}");
                    // The docx is created inside this context. The assignment below links it to
                    // the tracked version, so one SaveChanges persists both.
                    var docx = ObjectsCreator.CreateDocxForPSO(db, psoListItem.ActualXml);
                    psoListItem.ActualXml.DocxFile = docx;
                    db.SaveChanges();
                    // The new entry is appended after the save, so it reads the file's values as
                    // they were saved. It becomes the second entry, after the XML file.
                    FileList.Add(new PsoXmlDetailsFileItem(docx.Id, docx.FullFileName, docx.EdsCount > 0, docx.CREATE_DATE, docx.DocumentTypeForImage, docx.DocumentType, docx.FileSize, psoListItem.ActualXml.SostavilFIO, psoListItem.ActualXml.SostavilPos, psoListItem.ActualXml.UtverdilFIO, psoListItem.ActualXml.UtverdilPos));
                    DialogFactory.ShowInfo("ПСО в формате .docx сформирована.");
                    PsoLogger.Instance.Write("ПСО в формате .docx сформирована");
                }
                catch (Exception e)
                {
                    // Errors here are only logged; the user sees no dialog for them.
                    PsoLogger.Instance.Write(e.ToString());
                }
                finally
                {
                    CheckIn.DeleteCheckIn(_psoId, CheckInTargetType.X_PSO_LIST);
                }
            }
        }

        /// <summary>
        /// Deletes the docx of the selected version, but only when the selected file entry is the
        /// docx one. The version is read without tracking, only to confirm it exists and to get its
        /// id for InnInvHelper.DeleteDocx.
        /// </summary>
        private void DeletePsoDocx()
        {
            using (var db = new IPOContextA())
            {
                var currentXml = db.PSO_XML_ITEMS.AsNoTracking().FirstOrDefault(x => x.Id == SelectedComboDate.Id);
                if (currentXml == null)
                {
                    DialogFactory.ShowWarning("Файл не найден в БД. Пожалуйста обновите таблицу ПСО");
                    return;
                }
                // Selecting the XML entry makes this do nothing, with no message to the user.
                if (SelectedFile != null && SelectedFile.FileImg)
                {
                    var isDelete = DialogFactory.AskYesNo("Вы действительно хотите удалить файл " + SelectedFile.Caption + " ?", "Удаление файла ПСО в формате .docx");
                    if (isDelete)
                    {
                        // deleteObject is true. On failure, the helper's error message is shown
                        // and FileList keeps the entry.
                        var res = InnInvHelper.DeleteDocx(_psoId, currentXml.Id, deleteObject: true, errorMessage: out string mes);
                        if (!res)
                        {
                            DialogFactory.ShowError(mes);
                            return;
                        }
                        DialogFactory.ShowInfo("Файл ПСО в формате .docx удален.");
                        // Removes the first docx entry in FileList, which is the only one because
                        // a version carries at most one docx.
                        var toDel = FileList.FirstOrDefault(x => x.FileImg);
                        FileList.Remove(toDel);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the selected file into a folder the user picks. The file is read without tracking,
        /// with its content and signatures, so the signature count can decide whether to offer
        /// exporting them too.
        /// </summary>
        private void UnloadData()
        {
            if (SelectedFile != null)
            {
                using (var db = new IPOContextA())
                {
                    var fileDataItem = db.IPO_FILES.AsNoTracking().Include("FileContent").Include("Edses").FirstOrDefault(x => x.Id == SelectedFile.Id);
                    if (fileDataItem == null)
                    {
                        DialogFactory.ShowError("Файл не найден в БД. Пожалуйста обновите таблицу с ПСО.");
                        return;
                    }
                    var dlg = new VistaFolderBrowserDialog();
                    if (dlg.ShowDialog() == true)
                    {
                        var fileFolder = dlg.SelectedPath;
                        bool isWithEds = false;
                        // The signature question is asked only when the file has at least one
                        // signature; otherwise the file is unloaded without them.
                        if (fileDataItem.Edses.Count > 0)
                            isWithEds = DialogFactory.AskYesNo("Вы хотите также выгрузить ЭЦП?", "Выгрузка ЭЦП");
                        FileUnloader.UnloadIpoFileOnDisk(fileDataItem, fileFolder, isWithEds);
                        DialogFactory.ShowInfo("Файл выгружен.");
                    }
                }
            }
        }

        private void OpenFile()
        {
            if (SelectedFile != null)
            {
                // Opens the file by its id only; the content is looked up inside FileUnloader.
                FileUnloader.OpenIpoFile(SelectedFile.Id);
            }
        }

        private void ViewPacketInfo()
        {
            // SelectedPacket is not checked here; the command's CanExecute is what keeps it
            // non-null.
            PacketLogic.ViewPacketInfo(SelectedPacket.Id);
        }

        private void ExportPacketsOnDisk()
        {
            PacketExporter.ExportPackets(SelectedPacket);
        }

        /// <summary>
        /// Signs the selected file for the actual version. The steps are: pick a signer and
        /// certificate, refuse non-actual versions, run the helper's pre-check, write the content
        /// to a temp file, sign it, then store the signature through AddSignToFile. The outer
        /// finally calls CheckIn.DeleteCheckIn and writes a separator line, but only once the try
        /// has been entered.
        /// </summary>
        async Task SignFileAsync()
        {
            if (SelectedFile == null) return;

            // диалог выбора подписавшего и ЭЦП
            var dlg = new SelectSignatureDialog(true, SelectedFile.SostavilFio, SelectedFile.SostavilPos,
                SelectedFile.UtverdilFio, SelectedFile.UtverdilPos);
            // Cancelling the dialog returns before any logging and before the try, so the check-in
            // release in the finally block does not run on this path.
            if (dlg.ShowDialog() != true) return;

            var selectedEdsType = dlg.EdsType;
            var cert = dlg.CertForEds;
            var acs = dlg.AcsForEds;
            var signerFio = dlg.SignerFio;
            var signerPosition = dlg.SignerPosition;

            PsoLogger.Instance.Write("\r\n");
            PsoLogger.Instance.Write(string.Empty);
            PsoLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);
            PsoLogger.Instance.Write("Операция подписания " + (SelectedFile.FileImg ? "docx " : "XML-") + "документа для ПСО.");
            PsoLogger.Instance.Write("Выбран тип ЭЦП: " + (selectedEdsType == EdsTypeKind.EDS_SOSTAVIL ? EdsTypeKind.EDS_SOSTAVIL.GetCaption() : EdsTypeKind.EDS_UTVERDIL.GetCaption()) + "; ФИО - " + signerFio + "; должность - " + signerPosition);
            PsoLogger.Instance.Write("Выбран СОК: " + cert.HolderName);
            // The chosen attribute certificates are logged by their serial numbers, joined with ",
            // ".
            PsoLogger.Instance.Write("Выбраны АСы: " + string.Join(", ", acs.Select(x => x.SerialNumber)));
            PsoLogger.Instance.Write("==========================================================================================");

            try
            {
                try
                {
                    using (var db = new IPOContextA())
                    {
                        // Only the selected kind of file is loaded with its signatures and
                        // content, and without tracking. Nothing is saved through this context;
                        // persisting is left to SignaturesHelper.AddSignToFile.
                        var psoListItem =
                            SelectedFile.FileImg 
                            ? db.PSO_LIST_ITEMS.AsNoTracking().Include("ActualXml.DocxFile.Edses").Include("ActualXml.DocxFile.FileContent").FirstOrDefault(x => x.Id == _psoId)
                            : db.PSO_LIST_ITEMS.AsNoTracking().Include("ActualXml.IpoFile.Edses").Include("ActualXml.IpoFile.FileContent").FirstOrDefault(x => x.Id == _psoId);

                        PsoLogger.Instance.Write(string.Format("Подписание ЭЦП {0}документа для ПСО с индексом {1} с признаком хранения {2} за {3} год.", (SelectedFile.FileImg ? "docx " : "XML-"), psoListItem?.NumberIndex, psoListItem?.StoreAttribute.GetStorageCodeV2(), psoListItem?.ActualXml?.Year));

                        // Signing is allowed only on the item's actual version. For example,
                        // selecting an older version with id 7 while ActualXml has id 9 is refused
                        // here.
                        if (psoListItem.ActualXml?.Id != SelectedComboDate.Id)
                        {
                            PsoLogger.Instance.Write("Операция неприменима: подписание документов можно производить только в актуальном XML-документе для ПСО.");
                            DialogFactory.ShowError("Операция неприменима: подписание документов можно производить только в актуальном XML-документе для ПСО.");
                            return;
                        }

                        // Clears the temp folder before the content is written there.
                        FileUnloader.ClearTempFolder();

                        // проверка чтобы не 2 одинаковых ЭЦП были подписаны
                        var isForSign = false;
                        // A fresh message object is what the refusal text reads if the EDS type
                        // matches neither branch, because isForSign then stays false.
                        var quickCheckMsg = new CheckSignatureResultMessage();
                        if (SelectedFile.FileImg)
                        {
                            // Signing as composer passes isWithSostavil false and isWithUtverdil
                            // true; signing as approver swaps the two. The docx branch uses
                            // SignDocxPsoSostavil for both types, and the XML branch uses
                            // SignPsoSostavil for both.
                            if (selectedEdsType == EdsTypeKind.EDS_SOSTAVIL)
                                isForSign = SignaturesHelper.CheckForSignOperation(psoListItem, SignatureCheckType.SignDocxPsoSostavil, isWithSostavil: false, isWithUtverdil: true, message: out quickCheckMsg);

                            if (selectedEdsType == EdsTypeKind.EDS_UTVERDIL)
                                isForSign = SignaturesHelper.CheckForSignOperation(psoListItem, SignatureCheckType.SignDocxPsoSostavil, isWithSostavil: true, isWithUtverdil: false, message: out quickCheckMsg);
                        }
                        else
                        {
                            if (selectedEdsType == EdsTypeKind.EDS_SOSTAVIL)
                                isForSign = SignaturesHelper.CheckForSignOperation(psoListItem, SignatureCheckType.SignPsoSostavil, isWithSostavil: false, isWithUtverdil: true, message: out quickCheckMsg);

                            if (selectedEdsType == EdsTypeKind.EDS_UTVERDIL)
                                isForSign = SignaturesHelper.CheckForSignOperation(psoListItem, SignatureCheckType.SignPsoSostavil, isWithSostavil: true, isWithUtverdil: false, message: out quickCheckMsg);
                        }
                        if (!isForSign)
                        {
                            PsoLogger.Instance.Write("Операция неприменима: " + quickCheckMsg.Message);
                            DialogFactory.ShowError("Операция неприменима: " + quickCheckMsg.Message);
                            return;
                        }
                        PsoLogger.Instance.Write((SelectedFile.FileImg ? "docx " : "XML-") + "документ от " + SelectedFile.CreatedTs + ", файл: " + SelectedFile.Caption);

                        // The temp path is the temp folder plus "tempfile" and the item id. For
                        // example, id 42 gives the path ending in "\tempfile42".
                        var tempFile = AppFolders.Folder_TEMP + string.Format("\\tempfile{0}", psoListItem.Id);
                        FileUnloader.UnloadDataOnDisk(SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.FileContent.Content : psoListItem.ActualXml.IpoFile.FileContent.Content, tempFile);
                        PsoLogger.Instance.Write("Выбранная подпись: " + cert.HolderName);
                        // The tuple holds the cached private-key password, the signature date and
                        // the signer's result code, in that order. All three are handed on to
                        // AddSignToFile.
                        var signResult = await SignUtils.SignFileAsync(cert, acs, tempFile);
                        var cachedPassword = signResult.Item1;
                        var EdsDate = signResult.Item2;
                        var edsResult = signResult.Item3;
                        // A cancelled password prompt is reported as a warning rather than an
                        // error, and nothing is stored.
                        if (edsResult.Code == AvCmResult.AS_E_PRIVATEKEYPASSWORDCANCELED)
                        {
                            PsoLogger.Instance.Write("Операция неприменима: Подписание " + (SelectedFile.FileImg ? "docx " : "XML-") + "документа для ПСО отменено пользователем в окне ввода пароля к контейнеру НКИ");
                            DialogFactory.ShowWarning("Операция неприменима: Подписание " + (SelectedFile.FileImg ? "docx " : "XML-") + "документа для ПСО отменено пользователем в окне ввода пароля к контейнеру НКИ");
                            return;
                        }
                        // Only the All code counts as success. Any other code is shown together
                        // with the signer's result text.
                        if (edsResult.Code == AvCmResult.All)
                        {
                            if (SignaturesHelper.AddSignToFile(SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile : psoListItem.ActualXml.IpoFile, cachedPassword, EdsDate, selectedEdsType, cert, signerFio, signerPosition))
                            {
                                PsoLogger.Instance.Write($"Операция выполнена успешно: ЭЦП сформирована для {(SelectedFile.FileImg ? "docx " : "XML-")}документа. Дата формирования ЭЦП: {EdsDate}");
                                DialogFactory.ShowInfo($"Операция выполнена успешно: ЭЦП сформирована для {(SelectedFile.FileImg ? "docx " : "XML-")}документа. Дата формирования ЭЦП: {EdsDate}");
                            }
                            else
                            {
                                // A false result from AddSignToFile is only logged as a failure to
                                // save to the database; no dialog is shown.
                                PsoLogger.Instance.Write("Операция выполнена с ошибкой: ощибка сохранения подписи в БД.");
                            }
                        }
                        else
                        {
                            PsoLogger.Instance.Write("Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: " + cert.HolderName + "). " + edsResult.Text);
                            DialogFactory.ShowError("Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: " + cert.HolderName + "). " + edsResult.Text);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception from loading, writing the temp file or signing is logged in
                    // full. The user sees only the generic failure together with the certificate
                    // holder's name.
                    PsoLogger.Instance.Write(e.ToString());
                    PsoLogger.Instance.Write("Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: " + cert.HolderName + ").");
                    DialogFactory.ShowError("Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: " + cert.HolderName + ").");
                }
            }
            finally
            {
                // Runs after every path inside the try, including the early returns for a
                // non-actual version, a failed pre-check and a cancelled password prompt.
                CheckIn.DeleteCheckIn(_psoId, CheckInTargetType.X_PSO_LIST);
                PsoLogger.Instance.Write("---------------------------------------------------------------------------------------------------------------------------------");
            }
        }

        /// <summary>
        /// Verifies every signature of the selected file of the actual version and produces one
        /// result message per signature. The finally block shows all collected messages in one
        /// window on every path, including a refused pre-check and an exception. No check-in is
        /// released here.
        /// </summary>
        private void CheckSign()
        {
            using (var db = new IPOContextA())
            {
                if (SelectedFile == null) return;
                PsoLogger.Instance.Write("\r\n");
                PsoLogger.Instance.Write(string.Empty);
                PsoLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);
                PsoLogger.Instance.Write("Операция проверки подписи " + (SelectedFile.FileImg ? "docx файла" : "XML-документа") + " для ПСО.");
                PsoLogger.Instance.Write("========================================================================================================================");

                var messages = new List<CheckSignatureMessage>();
                PsoLogger.Instance.Write("Проверка ЭЦП " + (SelectedFile.FileImg ? "docx документа" : "XML-документа") + " для ПСО от " + SelectedFile.CreatedTs.ToShortDateString()
                                                         + " с индексом " + SelectedFile.Caption + " с признаком хранения " + PsoStorageKind + ".");
                // The item is loaded with tracking. Only the chosen file's content and signatures
                // are included.
                var psoListItem =
                    SelectedFile.FileImg ?
                        db.PSO_LIST_ITEMS.Include("ActualXml.DocxFile.FileContent")
                            .Include("ActualXml.DocxFile.Edses").FirstOrDefault(x => x.Id == _psoId)
                        : db.PSO_LIST_ITEMS.Include("ActualXml.IpoFile.FileContent")
                            .Include("ActualXml.IpoFile.Edses").FirstOrDefault(x => x.Id == _psoId);

                try
                {
                    // The docx uses the All check type and the XML file uses AprovOnly; both flags
                    // are false. A refusal adds one summary message and returns, and the finally
                    // block still shows it.
                    if (!SignaturesHelper.CheckForSignOperation(
                        psoListItem,
                        SelectedFile.FileImg ? SignatureCheckType.All : SignatureCheckType.AprovOnly,
                        false,
                        false,
                        out CheckSignatureResultMessage message))
                    {
                        PsoLogger.Instance.Write("Операция неприменима: " + message.Message);
                        var msg = CheckSignatureResultMessage.GetMessage(psoListItem, message.Result, psoListItem.NumberIndex, SelectedFile.FileImg);
                        messages.Add(msg);
                        return;
                    }

                    var fileCeationDate = (SelectedFile.FileImg ? "docx-документ от " + psoListItem.ActualXml.DocxFile.CREATE_DATE.ToShortDateString()
                    + ", файл: " + psoListItem.ActualXml.DocxFile.FullFileName : "XML-документ от " + psoListItem.ActualXml.CREATE_DATE.ToShortDateString()
                    + ", файл: " + psoListItem.ActualXml.IpoFile.FullFileName);
                    PsoLogger.Instance.Write(fileCeationDate);

                    FileUnloader.ClearTempFolder();

                    // All checks reuse one fixed file name in the freshly cleared temp folder.
                    string fileName = Path.Combine(AppFolders.Folder_TEMP, "CheckedFile");
                    FileUnloader.UnloadDataOnDisk(
                        SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.FileContent.Content : psoListItem.ActualXml.IpoFile.FileContent.Content, fileName);
                    // Each element pairs a signature record (Key) with the path its signature data
                    // was written to (Value), and each pair is verified against the same content
                    // file.
                    var edsesWithPath = FileUnloader.UnloadEDSOnDiskForCheck(SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile : psoListItem.ActualXml.IpoFile);
                    foreach (var eds in edsesWithPath)
                    {
                        PsoLogger.Instance.Write(string.Format("Проверка {0}:{1}, дата: {2}, ФИО: {3}.",
                                        eds.Key.EdsType.GetCaption(), eds.Key.EdsOwner, eds.Key.EdsDate, eds.Key.SignerFIO));

                        var checkResult = AvVerifier.AvVerifyEdsAsFile_ForSolteTia(fileName, eds.Value);
                        // A missing code means the verifier returned no result code, so its text
                        // is reported as the error.
                        if (!checkResult.Code.HasValue)
                        {
                            var error = "Ошибка: " + checkResult.Text;
                            PsoLogger.Instance.Write(error);
                            messages.Add(new CheckSignatureMessage(false, psoListItem.NumberIndex, SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.FullFileName : psoListItem.ActualXml.IpoFile.FullFileName,
                                eds.Key.EdsType.GetCaption(), eds.Key.EdsDate, eds.Key.EdsOwner, error));
                        }
                        else if (checkResult.Code.Value == AvCmResult.All)
                        {
                            var success = "Подпись действительна. Сертификат действителен.";
                            PsoLogger.Instance.Write(success);
                            messages.Add(new CheckSignatureMessage(true, psoListItem.NumberIndex,
                                SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.FullFileName : psoListItem.ActualXml.IpoFile.FullFileName,
                                eds.Key.EdsType.GetCaption(), eds.Key.EdsDate, eds.Key.EdsOwner, success));
                        }
                        else if (checkResult.Code.Value == AvCmResult.AS_ASV_E_CERTNOTVERIFIED)
                        {
                            // This code marks the signature invalid with the certificate not
                            // checked, and the entry is recorded as failed.
                            var error = "Ошибка: Подпись недействительна. Сертификат не проверялся.";
                            PsoLogger.Instance.Write(error);
                            messages.Add(new CheckSignatureMessage(false, psoListItem.NumberIndex,
                                SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.FullFileName : psoListItem.ActualXml.IpoFile.FullFileName,
                                eds.Key.EdsType.GetCaption(), eds.Key.EdsDate, eds.Key.EdsOwner, error));
                        }
                        else if (checkResult.Code.Value == AvCmResult.AS_ASV_E_CERTOUTOFTIMERANGE ||
                            checkResult.Code.Value == AvCmResult.AS_ASV_E_MISSINGSIGN ||
                            checkResult.Code.Value == AvCmResult.AS_ASV_E_CERTSTATUSUNKNOWN ||
                            checkResult.Code.Value == AvCmResult.AS_ASV_E_HASHDIGESTMISMATCH ||
                            checkResult.Code.Value == AvCmResult.AS_ASV_E_INVALIDSIGNERTYPE ||
                            checkResult.Code.Value == AvCmResult.AS_ASV_E_UNKNOWN ||
                            checkResult.Code.Value == AvCmResult.AS_ASV_E_USERPROHIBITEDBYPOLICY)
                        {
                            var error = "Ошибка: Подпись действительна. " + checkResult.Text;
                            PsoLogger.Instance.Write(error);
                            messages.Add(new CheckSignatureMessage(false, psoListItem.NumberIndex,
                                SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.FullFileName : psoListItem.ActualXml.IpoFile.FullFileName,
                                eds.Key.EdsType.GetCaption(), eds.Key.EdsDate, eds.Key.EdsOwner, error));
                        }
                        else
                        {
                            var error = "Ошибка: " + checkResult.Text;
                            PsoLogger.Instance.Write(error);
                            messages.Add(new CheckSignatureMessage(false, psoListItem.NumberIndex,
                                SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.FullFileName : psoListItem.ActualXml.IpoFile.FullFileName,
                                eds.Key.EdsType.GetCaption(), eds.Key.EdsDate, eds.Key.EdsOwner, error));
                        }
                    }
                }
                catch (Exception e)
                {
                    PsoLogger.Instance.Write(e.ToString());
                    // An exception adds one failed entry with dashes for the file and signature
                    // type. Messages collected before the exception are kept and shown with it.
                    messages.Add(new CheckSignatureMessage(false, psoListItem.NumberIndex, "-", "-", null, "", "Ошибка: " + e.ToString()));
                }
                finally
                {
                    var resultWindow = new CheckSignatureResultWindow(messages,
                        "Результат проверки ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML-") + "документа для ПСО");
                    resultWindow.ShowDialog();
                }
            }
        }

        /// <summary>
        /// Removes the composer and/or approver signature from the selected file of the actual
        /// version. Both removals are saved together with one SaveChanges, and the finally block
        /// releases the check-in on every path after the dialog.
        /// </summary>
        private void DeleteSign()
        {
            if (SelectedFile == null) return;

            var dlg = new DeleteSignatureSelectWindow("Удаление ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML-") + "документа для ПСО");
            // Only an explicit false result from the dialog stops here; any other result continues
            // to the deletion.
            if (dlg.ShowDialog() == false) return;
            var isDeleteAproveEds = dlg.IsDeleteAproveEds;
            var isDeleteCreatorEds = dlg.IsDeleteCreatorEds;
            using (var db = new IPOContextA())
            {
                PsoLogger.Instance.Write("\r\n");
                PsoLogger.Instance.Write(string.Empty);
                PsoLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);
                PsoLogger.Instance.Write("Операция удаления подписей  " + (SelectedFile.FileImg ? "docx " : "XML-") + "документа для ПСО.");
                PsoLogger.Instance.Write("Выбран тип ЭЦП для удаления: ЭЦП утверждающего ПСО - " + (isDeleteAproveEds ? "удалить" : "не удалять") + ", ЭЦП составляющего ПСО - " + (isDeleteCreatorEds ? "удалить" : "не удалять") + ".");
                PsoLogger.Instance.Write("==========================================================================================");

                var messages = new List<CheckSignatureMessage>();
                // Loads both files' signatures with tracking, because the removals and the count
                // changes below are saved through this same context.
                var psoListItem = db.PSO_LIST_ITEMS.Include("ActualXml.IpoFile.Edses").Include("ActualXml.DocxFile.Edses").FirstOrDefault(x => x.Id == _psoId);

                try
                {
                    PsoLogger.Instance.Write(string.Format("Удаление ЭЦП {0}документа для ПСО с индексом {1} с признаком хранения {2} за {3} год.", 
                        (SelectedFile.FileImg ? "docx " : "XML-"), psoListItem?.NumberIndex, psoListItem?.StoreAttribute.GetStorageCodeV2(), psoListItem?.ActualXml?.Year));

                    // The docx uses WithoutSosstavilEdsourProtected and the XML file uses
                    // WithoutSosstavil. The approver choice goes to isWithSostavil and the
                    // composer choice to isWithUtverdil, the same pairing SignFileAsync uses.
                    if (!SignaturesHelper.CheckForSignOperation(
                        psoListItem,
                        SelectedFile.FileImg ? SignatureCheckType.WithoutSosstavilEdsourProtected : SignatureCheckType.WithoutSosstavil,
                        isWithSostavil: isDeleteAproveEds,
                        isWithUtverdil: isDeleteCreatorEds,
                        message: out CheckSignatureResultMessage message))
                    {
                        // For the CheckIn and Protected refusals, each existing signature gets its
                        // own entry with a null success flag, all carrying the same refusal text.
                        // Other refusals, or a file with no signatures, fall through to one
                        // summary entry.
                        if (message.Result == CheckSignatureResultKind.CheckIn || message.Result == CheckSignatureResultKind.Protected)
                        {
                            if (psoListItem != null && psoListItem.ActualXml != null &&
                                    (SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.EdsCount > 0 : psoListItem.ActualXml.IpoFile.EdsCount > 0))
                            {
                                foreach (var eds in SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.Edses : psoListItem.ActualXml.IpoFile.Edses)
                                {
                                    var bb = new CheckSignatureMessage(null, psoListItem.NumberIndex, SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.FullFileName : psoListItem.ActualXml.IpoFile.FullFileName,
                                        eds.EdsType.GetCaption(), eds.EdsDate, eds.EdsOwner,
                                        CheckSignatureResultMessage.GetMessage(psoListItem, message.Result, psoListItem.NumberIndex, SelectedFile.FileImg).CheckResult);
                                    PsoLogger.Instance.Write($"{eds.EdsType.GetCaption()}: дата {eds.EdsDate}, ФИО {(eds.EdsType == EdsTypeKind.EDS_SOSTAVIL ? psoListItem.ActualXml.SostavilFIO : psoListItem.ActualXml.UtverdilFIO)}, СОК {eds.EdsOwner}.");
                                    PsoLogger.Instance.Write(bb.CheckResult);
                                    messages.Add(bb);
                                }

                                var resultWindow1 = new CheckSignatureResultWindow(messages,
                                    "Результат удаления ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML - ") + "документа для ПСО");
                                resultWindow1.ShowDialog();
                                return;
                            }
                        }

                        var ms = CheckSignatureResultMessage.GetMessage(psoListItem, message.Result, psoListItem?.NumberIndex,SelectedFile.FileImg);
                        PsoLogger.Instance.Write(ms.CheckResult);
                        messages.Add(ms);
                        var resultWindow = new CheckSignatureResultWindow(messages,
                            "Результат удаления ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML - ") + "документа для ПСО");
                        resultWindow.ShowDialog();
                        return;
                    }

                    // Takes the first signature of each type, so at most one approver and one
                    // composer signature are removed per run.
                    var aprove = SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.EDS_UTVERDIL) : psoListItem.ActualXml.IpoFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.EDS_UTVERDIL);
                    var creator = SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.EDS_SOSTAVIL) : psoListItem.ActualXml.IpoFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.EDS_SOSTAVIL);
                    CheckSignatureMessage message1 = null;
                    CheckSignatureMessage message2 = null;
                    if (isDeleteAproveEds)
                    {
                        if (aprove != null)
                        {
                            db.IPO_FILES_EDSES.Remove(aprove);
                            // A docx removal only lowers EdsCount. For the XML file, the signature
                            // date is also cleared on both the version and the list item, so the
                            // displayed dates no longer show the removed signature.
                            if (SelectedFile.FileImg) psoListItem.ActualXml.DocxFile.EdsCount--;
                            else
                            {
                                psoListItem.ActualXml.IpoFile.EdsCount--;
                                psoListItem.ActualXml.UtverdilEdsDat = null;
                                psoListItem.UtverdilEdsDat = null;
                            }
                            // The success entry is built before SaveChanges but added to the list
                            // only after it, so a failed save shows the error entries instead.
                            message1 = new CheckSignatureMessage(true,
                                psoListItem.NumberIndex, SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.FullFileName : psoListItem.ActualXml.IpoFile.FullFileName,
                                aprove.EdsType.GetCaption(), aprove.EdsDate, aprove.EdsOwner, "ЭЦП удалена.");
                        }
                    }
                    if (isDeleteCreatorEds)
                    {
                        if (creator != null)
                        {
                            // Same steps as the approver branch, except that the composer dates
                            // are cleared for the XML file.
                            db.IPO_FILES_EDSES.Remove(creator);
                            if (SelectedFile.FileImg) psoListItem.ActualXml.DocxFile.EdsCount--;
                            else
                            {
                                psoListItem.ActualXml.IpoFile.EdsCount--;
                                psoListItem.ActualXml.SostavilEdsDat = null;
                                psoListItem.SostavilEdsDat = null;
                            }
                            message2 = new CheckSignatureMessage(true,
                                psoListItem.NumberIndex, SelectedFile.FileImg ? psoListItem.ActualXml.DocxFile.FullFileName : psoListItem.ActualXml.IpoFile.FullFileName,
                                creator.EdsType.GetCaption(), creator.EdsDate, creator.EdsOwner, "ЭЦП удалена.");
                        }
                    }

                    // One save covers both removals and the count and date changes together. If it
                    // throws, neither removal is reported as done.
                    db.SaveChanges();
                    if (message1 != null)
                    {
                        messages.Add(message1);
                        // The log takes the approver's name from the list item and the certificate
                        // owner from the removed record, which the entity object still holds after
                        // removal.
                        PsoLogger.Instance.Write($"ЭЦП утверждающего ПСО: дата {message1.SignDate}, ФИО {psoListItem.UtverdilFIO}, СОК {aprove.EdsOwner}.");
                        PsoLogger.Instance.Write("Операция выполнена успешно: ЭЦП удалена");
                    }
                    if (message2 != null)
                    {
                        messages.Add(message2);
                        PsoLogger.Instance.Write($"ЭЦП составителя ПСО: дата {message2.SignDate}, ФИО {psoListItem.SostavilFIO}, СОК {creator.EdsOwner}.");
                        PsoLogger.Instance.Write("Операция выполнена успешно: ЭЦП удалена");
                    }
                    var resultWindow2 = new CheckSignatureResultWindow(messages,
                        "Результат удаления ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML - ") + "документа для ПСО");
                    resultWindow2.ShowDialog();
                }
                catch (Exception e)
                {
                    var fileCeationDate = string.Format("Ошибка: ЭЦП не удалена.{0}.", e);
                    // The error entries list the XML file's signatures, one per signature, and the
                    // exception is logged once for each. With no signatures, only the earlier
                    // messages are shown.
                    foreach (var eds in psoListItem.ActualXml.IpoFile.Edses)
                    {
                        var msgg = new CheckSignatureMessage(false, psoListItem?.NumberIndex, psoListItem.ActualXml.IpoFile.FullFileName,
                            eds.EdsType.GetCaption(), eds.EdsDate, eds.EdsOwner, fileCeationDate);
                        messages.Add(msgg);
                        PsoLogger.Instance.Write(e.ToString());
                    }

                    var resultWindow = new CheckSignatureResultWindow(messages,
                        "Результат удаления ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML - ") + "документа для ПСО");
                    resultWindow.ShowDialog();
                }
                finally
                {
                    // Also runs after the early returns in the refusal branch.
                    CheckIn.DeleteCheckIn(_psoId, CheckInTargetType.X_PSO_LIST);
                }
            }
        }

        #endregion

        #endregion
    }
}
