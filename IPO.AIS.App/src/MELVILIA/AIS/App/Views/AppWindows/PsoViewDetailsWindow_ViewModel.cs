/*
 * A details window's view model for one PSO_LIST_ITEM record, which is identified by the id passed
 * to InitVM. InitVM fills ComboDates from the record's ActualXmls and selects the first entry.
 * Each change of SelectedComboDate reloads that XML's fields, its file list (the XML file plus an
 * optional docx), its DELO_XML_ITEMS and its WEB_SENT_PACKAGES, and then recomputes the delete and
 * restore flags. The commands act on the selected XML or the selected file: logical delete and
 * restore, creating and deleting the docx, unloading and opening files, and signing, verifying and
 * removing signatures, most of which write to PsoLogger. Each operation opens its own short-lived
 * IPOContext, and docx creation, signing and signature removal release the PSO check-in in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SolteTia.Enums;
using System.Windows;
using System.Windows.Input;
using EdCryptoW.CryptAPI.Avest;
using EdExtensions;
using Ookii.Dialogs.Wpf;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Loggers;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.CommonUI;
using SolteTia.Extensions;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Логика представления для окна "ПСО: Просмотр подробной информации о ПСО"
    /// </summary>
    public sealed class PsoViewDetailsWindow_ViewModel : BaseViewModel
    {
        /// <summary>
        /// Id of the PSO_LIST_ITEM shown by this window. Only InitVM sets it, and every database
        /// lookup filters on it, so it stays 0 and matches nothing until InitVM has run.
        /// </summary>
        private int _psoId;

        /// <summary>
        /// Placeholder title. RefreshPsoXmlDetails replaces it with the record's NumberIndex once a
        /// selected XML is found among ActualXmls.
        /// </summary>
        private string _title = "Приёмо-сдаточная опись (ПСО): ---";
        public string Title
        {
            get { return _title; }
            set { this.SetPropertyCustom(ref _title, value); }
        }

        /// <summary>
        /// One entry per ActualXmls item, built by GetPsoXmlDates. The entry's Id is the key that
        /// RefreshPsoXmlDetails, RefreshPacketsList, DeletePsoXml, RestorPsoXml and SignFile use to
        /// find the XML in the database.
        /// </summary>
        public ObservableCollection<PsoXmlComboImgDateItem> ComboDates { get; set; }
        PsoXmlComboImgDateItem _selectedComboDate;
        public PsoXmlComboImgDateItem SelectedComboDate
        {
            get { return _selectedComboDate; }
            // The order matters: the value is stored first because RefreshPsoXmlDetails reads
            // SelectedComboDate, and the flags are computed afterwards. The reload runs on every
            // assignment, so reassigning the same entry still queries the database. Assigning null
            // makes the refresh return at once and leaves the previously shown fields in place.
            set
            {
                this.SetPropertyCustom(ref _selectedComboDate, value);
                RefreshPsoXmlDetails();

                // With an entry selected, exactly one flag is true. A deleted XML allows only
                // restore and a live XML allows only delete, so a deleted entry gives
                // CanDeletePsoXml false and CanRestorPsoXml true. With no entry, both flags are
                // false and both Visibility values are Collapsed.
                CanDeletePsoXml = _selectedComboDate != null && (!_selectedComboDate.IsDeleted);
                CanRestorPsoXml = _selectedComboDate != null && _selectedComboDate.IsDeleted;

                CanDeletePsoXmlVis = CanDeletePsoXml == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                CanRestorPsoXmlVis = CanRestorPsoXml == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

                // The four flag properties are plain auto-properties with no notification of their
                // own. These explicit calls are the only way bound controls learn of new values,
                // so they must follow all four assignments.
                OnPropertyChanged("CanDeletePsoXml");
                OnPropertyChanged("CanDeletePsoXmlVis");
                OnPropertyChanged("CanRestorPsoXml");
                OnPropertyChanged("CanRestorPsoXmlVis");
            }
        }

        /// <summary>
        /// Starts as a tab character. RefreshPsoXmlDetails later sets it to the logical-deletion
        /// message for a deleted XML and to an empty string otherwise.
        /// </summary>
        private string _xmlStatusStr = "\t";
        public string XmlStatuStr
        {
            get { return _xmlStatusStr; }
            set { this.SetPropertyCustom(ref _xmlStatusStr, value); }
        }

        private string _psoStatusStr;
        public string PsoStatusStr
        {
            get { return _psoStatusStr; }
            set { this.SetPropertyCustom(ref _psoStatusStr, value); }
        }

        private string _psoStatusTs;
        public string PsoStatusTs
        {
            get { return _psoStatusTs; }
            set { this.SetPropertyCustom(ref _psoStatusTs, value); }
        }

        private int _psoForYear;
        public int PsoForYear
        {
            get { return _psoForYear; }
            set { this.SetPropertyCustom(ref _psoForYear, value); }

        }
        private int _delosCount;
        public int DelosCount
        {
            get { return _delosCount; }
            set { this.SetPropertyCustom(ref _delosCount, value); }
        }

        private int _delosFromNum;
        /// <summary>
        /// DelosAtNum is stored in _delosFromNum and filled from BeginDeloNumber. DelosToNum comes
        /// from EndDeloNumber and DelosCount from NumberKeeping.
        /// </summary>
        public int DelosAtNum
        {
            get { return _delosFromNum; }
            set { this.SetPropertyCustom(ref _delosFromNum, value); }
        }

        private int _delosToNum;
        public int DelosToNum
        {
            get { return _delosToNum; }
            set { this.SetPropertyCustom(ref _delosToNum, value); }
        }

        private string _psoDepName;
        public string PsoDepName
        {
            get { return _psoDepName; }
            set { this.SetPropertyCustom(ref _psoDepName, value); }
        }

        private string _psoNumberIndex;
        public string PsoNumberIndex
        {
            get { return _psoNumberIndex; }
            set { this.SetPropertyCustom(ref _psoNumberIndex, value); }
        }

        private string _psoStorageKind;
        public string PsoStorageKind
        {
            get { return _psoStorageKind; }
            set { this.SetPropertyCustom(ref _psoStorageKind, value); }
        }

        private string _psoTitle;
        public string PsoTitle
        {
            get { return _psoTitle; }
            set { this.SetPropertyCustom(ref _psoTitle, value); }
        }

        /// <summary>
        /// After a refresh this holds the XML's IpoFile first, followed by its DocxFile when one
        /// exists. CreatePsoInDocx appends a docx item and DeletePsoDocx removes one. Items with
        /// FileImg true are handled as the docx throughout this class.
        /// </summary>
        public ObservableCollection<PsoXmlDetailsFileItem> FileList { get; set; }
        PsoXmlDetailsFileItem _selectedFile;
        /// <summary>
        /// Drives UnloadData, OpenFile, SignFile, CheckSign and DeleteSign. In the last three, its
        /// FileImg flag chooses between the docx path and the XML path.
        /// </summary>
        public PsoXmlDetailsFileItem SelectedFile
        {
            get { return _selectedFile; }
            set { this.SetPropertyCustom(ref _selectedFile, value); }
        }

        private string _psoDescription;
        public string PsoDescription
        {
            get { return _psoDescription; }
            set { this.SetPropertyCustom(ref _psoDescription, value); }
        }

        private string _psoSostavilFIO;
        public string PsoSostavilFIO
        {
            get { return _psoSostavilFIO; }
            set { this.SetPropertyCustom(ref _psoSostavilFIO, value); }
        }

        private string _psoSostavilPos;
        public string PsoSostavilPos
        {
            get { return _psoSostavilPos; }
            set { this.SetPropertyCustom(ref _psoSostavilPos, value); }
        }

        private string _psoSostavilDat;
        public string PsoSostavilDat
        {
            get { return _psoSostavilDat; }
            set { this.SetPropertyCustom(ref _psoSostavilDat, value); }
        }

        private string _psoUtverdilFIO;
        public string PsoUtverdilFIO
        {
            get { return _psoUtverdilFIO; }
            set { this.SetPropertyCustom(ref _psoUtverdilFIO, value); }
        }

        private string _psoUtverdilPos;
        public string PsoUtverdilPos
        {
            get { return _psoUtverdilPos; }
            set { this.SetPropertyCustom(ref _psoUtverdilPos, value); }
        }

        private string _psoUtverdilDat;
        public string PsoUtverdilDat
        {
            get { return _psoUtverdilDat; }
            set { this.SetPropertyCustom(ref _psoUtverdilDat, value); }
        }

        private bool _epkMark;
        public bool EpkMark
        {
            get { return _epkMark; }
            set { this.SetPropertyCustom(ref _epkMark, value); }
        }

        private string _epkProtNum;
        public string EpkProtNum
        {
            get { return _epkProtNum; }
            set { this.SetPropertyCustom(ref _epkProtNum, value); }
        }

        private string _epkDat;
        public string EpkDat
        {
            get { return _epkDat; }
            set { this.SetPropertyCustom(ref _epkDat, value); }
        }

        private string _epkDep;
        public string EpkDep
        {
            get { return _epkDep; }
            set { this.SetPropertyCustom(ref _epkDep, value); }
        }

        private string _psoPeredalFIO;
        public string PsoPeredalFIO
        {
            get { return _psoPeredalFIO; }
            set { this.SetPropertyCustom(ref _psoPeredalFIO, value); }
        }

        private string _psoPeredalPos;
        public string PsoPeredalPos
        {
            get { return _psoPeredalPos; }
            set { this.SetPropertyCustom(ref _psoPeredalPos, value); }
        }

        private string _psoPeredalDat;
        public string PsoPeredalDat
        {
            get { return _psoPeredalDat; }
            set { this.SetPropertyCustom(ref _psoPeredalDat, value); }
        }

        private string _psoPrinalFIO;
        public string PsoPrinalFIO
        {
            get { return _psoPrinalFIO; }
            set { this.SetPropertyCustom(ref _psoPrinalFIO, value); }
        }

        private string _psoPrinalPos;
        public string PsoPrinalPos
        {
            get { return _psoPrinalPos; }
            set { this.SetPropertyCustom(ref _psoPrinalPos, value); }
        }

        private string _psoPrinalDat;
        public string PsoPrinalDat
        {
            get { return _psoPrinalDat; }
            set { this.SetPropertyCustom(ref _psoPrinalDat, value); }
        }

        /// <summary>
        /// Starts with a count of 0. RefreshPsoXmlDetails reformats it with the number of
        /// DELO_XML_ITEMS found for the selected XML.
        /// </summary>
        private string _tabDelosInPsoTitle = string.Format(CONST_TabDelosInXmlsTitle, 0);
        public string TabDelosInPsoTitle
        {
            get { return _tabDelosInPsoTitle; }
            set { this.SetPropertyCustom(ref _tabDelosInPsoTitle, value); }
        }

        /// <summary>
        /// Rebuilt by RefreshPsoXmlDetails from DELO_XML_ITEMS that point at the selected XML.
        /// </summary>
        public ObservableCollection<PsoXmlDeloItem> PsoXmlDelos { get; set; }

        private string _tabSentPacketsInAisTitle = string.Format(CONST_TabSentPacketsTitle, 0);
        public string TabSentPacketsInAisTitle
        {
            get { return _tabSentPacketsInAisTitle; }
            set { this.SetPropertyCustom(ref _tabSentPacketsInAisTitle, value); }
        }

        /// <summary>
        /// Rebuilt by RefreshPacketsList. SelectedPacket being non-null is the CanExecute condition
        /// of both packet commands.
        /// </summary>
        public ObservableCollection<PsoPacketViewModel> PsoPackets { get; set; }
        PsoPacketViewModel _selectedPacket;
        public PsoPacketViewModel SelectedPacket
        {
            get { return _selectedPacket; }
            set { this.SetPropertyCustom(ref _selectedPacket, value); }
        }

        #region Какие действия можно совершать?

        /// <summary>
        /// Plain auto-properties with no change notification. Only the SelectedComboDate setter
        /// assigns them, and it raises PropertyChanged for them itself.
        /// </summary>
        public bool CanDeletePsoXml { get; set; }

        public bool CanRestorPsoXml { get; set; }

        /// <summary>
        /// Visibility copies of the two flags: Visible when the flag is true and Collapsed
        /// otherwise. They are kept in step in the same setter.
        /// </summary>
        public Visibility CanDeletePsoXmlVis { get; set; }

        public Visibility CanRestorPsoXmlVis { get; set; }

        #endregion

        #region События закрытия окна

        /// <summary>
        /// Событие запроса на закрытие формы
        /// </summary>
        public event EventHandler OnCloseWindowRequest = null;
        #endregion

        #region Команды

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

        public ICommand ViewPacketInfoCommand { get; private set; }

        public ICommand ExportPacketsOnDiskCommand { get; private set; }

        #endregion

        #region Конструктор

        /// <summary>
        /// Конструктор
        /// </summary>
        public PsoViewDetailsWindow_ViewModel()
        {
            // Four commands (CreatePsoInDocx, SignFile, CheckSign and DeleteSign) are enabled only
            // while a non-deleted XML is selected. The two packet commands need a SelectedPacket.
            // The remaining commands have no predicate, so their methods check their own inputs.
            this.RefreshDetailsCommand = new RelayCommand(() => this.RefreshDetails());
            this.DeletePsoXmlCommand = new RelayCommand(() => this.DeletePsoXml());
            this.RestorPsoXmlCommand = new RelayCommand(() => this.RestorPsoXml());
            this.CreatePsoInDocxCommand = new RelayCommand(() => this.CreatePsoInDocx(), x => SelectedComboDate != null && !SelectedComboDate.IsDeleted);
            this.DeletePsoDocxCommand = new RelayCommand(() => this.DeletePsoDocx());
            this.UnloadDataCommand = new RelayCommand(() => this.UnloadData());
            this.OpenFileCommand = new RelayCommand(() => this.OpenFile());
            this.SignFileCommand = new RelayCommand(() => this.SignFile(), x => SelectedComboDate != null && !SelectedComboDate.IsDeleted);
            this.CheckSignCommand = new RelayCommand(() => this.CheckSign(), x => SelectedComboDate != null && !SelectedComboDate.IsDeleted);
            this.DeleteSignCommand = new RelayCommand(() => this.DeleteSign(), x => SelectedComboDate != null && !SelectedComboDate.IsDeleted);
            this.ViewPacketInfoCommand = new RelayCommand(() => ViewPacketInfo(), x => SelectedPacket != null);
            this.ExportPacketsOnDiskCommand = new RelayCommand(() => ExportPacketsOnDisk(), x => SelectedPacket != null);

            // The collections are created once and later only cleared and refilled, so bindings
            // keep pointing at the same instances. No data is loaded until InitVM is called.
            ComboDates = new ObservableCollection<PsoXmlComboImgDateItem>();
            FileList = new ObservableCollection<PsoXmlDetailsFileItem>();
            PsoXmlDelos = new ObservableCollection<PsoXmlDeloItem>();
            PsoPackets = new ObservableCollection<PsoPacketViewModel>();
        }
        #endregion 

        /// <summary>
        /// The entry point after construction. It stores the PSO id and loads the XML list, and the
        /// selection made there sets off the whole refresh chain: details, then files, then delos,
        /// then packets.
        /// </summary>
        public void InitVM(int psoId)
        {
            this._psoId = psoId;

            GetPsoXmlDates();
        }

        /// <summary>
        /// Rebuilds ComboDates from the PSO's ActualXmls. OrderBy on IsDeleted places false before
        /// true, and ThenByDescending puts newer items first within each group. Example: A live
        /// created at time 1, B deleted at time 3, C live at time 2 gives the order C, A, B.
        /// </summary>
        private void GetPsoXmlDates()
        {
            ComboDates.Clear();

            using (IPOContext db = new IPOContext())
            {
                var res = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == this._psoId);
                // When ActualXmls is null the list stays empty, so the selection below becomes
                // null and both flags end up false.
                if (res.ActualXmls != null)
                {
                    foreach (var item in res.ActualXmls.OrderBy(x => x.IsDeleted).ThenByDescending(x => x.CREATE_DATE))
                        ComboDates.Add(new PsoXmlComboImgDateItem(item.CREATE_DATE, item.IsDeleted, item.Id));
                }

                // ComboDates has a plain setter, so the list change is announced explicitly.
                OnPropertyChanged("ComboDates");
            }

            // Selecting the first entry reloads everything through the setter. Because InitVM,
            // DeletePsoXml and RestorPsoXml all call this method, the selection always returns to
            // the first (newest live) entry after those operations.
            SelectedComboDate = ComboDates.FirstOrDefault();
        }

        /// <summary>
        /// Finds the PSO record, then looks for the selected XML among its ActualXmls rather than
        /// querying the XML table directly. If the XML is not in that collection, the scalar fields
        /// keep their old values while FileList stays empty. Whether or not it is found,
        /// RefreshPacketsList runs at the end.
        /// </summary>
        private void RefreshPsoXmlDetails()
        {
            // Returns before clearing FileList and before the packet refresh, so a null selection
            // leaves every list as it was.
            if (SelectedComboDate == null)
                return;

            // Cleared before the lookups, so a missing PSO record or a missing XML leaves no files
            // listed.
            FileList.Clear();

            using (IPOContext db = new IPOContext())
            {
                PSO_LIST_ITEM psoItem = db.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == this._psoId);
                if (psoItem != null)
                {
                    PSO_XML_ITEM psx = psoItem.ActualXmls.FirstOrDefault(x => x.Id == this.SelectedComboDate.Id);
                    if (psx != null)
                    {
                        // The title uses the list record's NumberIndex, while PsoNumberIndex below
                        // is taken from the XML item itself.
                        this.Title = "Приёмо-сдаточная опись (ПСО): " + psoItem.NumberIndex;

                        this.XmlStatuStr = psx.IsDeleted ? "XML-документ для ПСО логически удален" : string.Empty;

                        // Status and StoreAttribute are turned into text through GetDescription.
                        // StatusDate uses the default ToString, so its format follows the current
                        // culture.
                        this.PsoStatusStr = psx.Status.GetDescription();
                        this.PsoStatusTs = psx.StatusDate.ToString();
                        this.PsoForYear = psx.Year;
                        this.DelosCount = psx.NumberKeeping;
                        this.DelosAtNum = psx.BeginDeloNumber;
                        this.DelosToNum = psx.EndDeloNumber;
                        this.PsoDepName = psx.DepName;
                        this.PsoNumberIndex = psx.NumberIndex;
                        this.PsoStorageKind = psx.StoreAttribute.GetDescription();
                        this.PsoTitle = psx.Title;
                        // The XML's own file always comes first. EdsCount > 0 becomes the
                        // has-signature flag. The XML's Sostavil and Utverdil names and positions
                        // are copied into the item, and SignFile later passes them to the
                        // signature dialog.
                        this.FileList.Add(new PsoXmlDetailsFileItem(psx.IpoFile.Id, psx.IpoFile.FullFileName, psx.IpoFile.EdsCount > 0,
                            psx.IpoFile.CREATE_DATE, psx.IpoFile.DocumentTypeForImage, psx.IpoFile.DocumentType, psx.IpoFile.FileSize,
                            psx.SostavilFIO, psx.SostavilPos,
                            psx.UtverdilFIO, psx.UtverdilPos));
                        // The docx item is added only when the XML has a DocxFile. It carries the
                        // same name and position fields as the XML item.
                        if (psx.DocxFile != null)
                            this.FileList.Add(new PsoXmlDetailsFileItem(psx.DocxFile.Id, psx.DocxFile.FullFileName, psx.DocxFile.EdsCount > 0,
                                psx.DocxFile.CREATE_DATE, psx.DocxFile.DocumentTypeForImage, psx.DocxFile.DocumentType, psx.DocxFile.FileSize,
                                psx.SostavilFIO, psx.SostavilPos,
                                psx.UtverdilFIO, psx.UtverdilPos));
                        // After every refresh the XML file (the first item) is selected, or
                        // nothing if the list is empty.
                        this.SelectedFile = this.FileList.FirstOrDefault();

                        this.PsoDescription = psx.InDescription;

                        this.PsoSostavilFIO = psx.SostavilFIO;
                        this.PsoSostavilPos = psx.SostavilPos;
                        // Nullable dates are formatted as two-digit day, two-digit month and
                        // four-digit year separated by dots. A missing date shows as an empty
                        // string. The Epk, Peredal and Prinal dates below follow the same rule.
                        this.PsoSostavilDat = psx.SostavilEdsDat?.ToString("dd.MM.yyyy") ?? "";
                        this.PsoUtverdilFIO = psx.UtverdilFIO;
                        this.PsoUtverdilPos = psx.UtverdilPos;
                        this.PsoUtverdilDat = psx.UtverdilEdsDat?.ToString("dd.MM.yyyy") ?? "";

                        // EPK and EK_ fields of the XML go to the Epk properties. Send_ fields go
                        // to the Peredal properties and Accept_ fields to the Prinal properties.
                        this.EpkMark = psx.EPK;
                        this.EpkProtNum = psx.EK_Number;
                        this.EpkDat = psx.EK_Date?.ToString("dd.MM.yyyy") ?? "";
                        this.EpkDep = psx.EK_Department;

                        this.PsoPeredalFIO = psx.Send_FIO;
                        this.PsoPeredalPos = psx.Send_Post;
                        this.PsoPeredalDat = psx.Send_Date?.ToString("dd.MM.yyyy") ?? "";

                        this.PsoPrinalFIO = psx.Accept_FIO;
                        this.PsoPrinalPos = psx.Accept_Post;
                        this.PsoPrinalDat = psx.Accept_Date?.ToString("dd.MM.yyyy") ?? "";

                        //Дела, включенные в ПСО
                        this.PsoXmlDelos.Clear();

                        // Queries DELO_XML_ITEMS directly by the XML's id and eager-loads
                        // XmlInInv. ToList runs the query while the context is still open.
                        List<DELO_XML_ITEM> delosInPso = db.DELO_XML_ITEMS.Include("XmlInInv").Where(x => x.PsoXml.Id == psx.Id).ToList();
                        foreach (var item in delosInPso)
                        {
                            this.PsoXmlDelos.Add(new PsoXmlDeloItem(item));
                        }
                        OnPropertyChanged(nameof(this.PsoXmlDelos));

                        // The tab title shows the count, for example three items give "Дела,
                        // включённые в ПСО [3]".
                        this.TabDelosInPsoTitle = string.Format(CONST_TabDelosInXmlsTitle, delosInPso.Count);
                    } 
                }
            }
            
            // Runs after the details context has been disposed. It opens its own context and
            // relies on SelectedComboDate being non-null, which the early return above guarantees.
            RefreshPacketsList();
        }

        /// <summary>
        /// Loads the selected XML straight from PSO_XML_ITEMS, so deleted XMLs are found here as
        /// well. It then loads every WEB_SENT_PACKAGE whose Psx is that XML and wraps each one in a
        /// PsoPacketViewModel.
        /// </summary>
        private void RefreshPacketsList()
        {
            PsoPackets.Clear();

            using (var db = new IPOContext())
            {
                PSO_XML_ITEM psx = db.PSO_XML_ITEMS.FirstOrDefault(x => x.Id == this.SelectedComboDate.Id);
                if (psx != null)
                {
                    // The Psx != null condition keeps packages that are not linked to any XML out
                    // of the comparison.
                    List<WEB_SENT_PACKAGE> sentPackets = db.WEB_SENT_PACKAGES.Where(x => x.Psx != null && x.Psx.Id == psx.Id).ToList();

                    foreach (WEB_SENT_PACKAGE item in sentPackets)
                    {
                        // ReceivedPackage is optional, so its transmission date is passed as null
                        // when no received package is linked.
                        PsoPacketViewModel VM = new PsoPacketViewModel(item.Id, item.DateOfTransmission, item.PackType, item.SentResult,
                                     item.PacketId, item.ReceivedPackage?.DateOfTransmission, item.RequestDenyReason);
                        PsoPackets.Add(VM);
                    }
                } 
            }

            OnPropertyChanged(nameof(this.PsoPackets));

            // The tab title is based on the final list count, which is 0 when the XML was not
            // found.
            this.TabSentPacketsInAisTitle = string.Format(CONST_TabSentPacketsTitle, this.PsoPackets.Count);

            // With no packets this is null, which disables ViewPacketInfoCommand and
            // ExportPacketsOnDiskCommand.
            this.SelectedPacket = this.PsoPackets.FirstOrDefault();
        }

        /// <summary>
        /// Reloads only the selected XML's data. ComboDates is not rebuilt, so XML items added or
        /// removed elsewhere appear only after GetPsoXmlDates runs again.
        /// </summary>
        private void RefreshDetails()
        {
            RefreshPsoXmlDetails();
        }

        /// <summary>
        /// Hands the deletion to PsoXmlController.DeleteOne. On success it reloads the list, which
        /// also resets the selection. Exceptions are shown as an error dialog and nothing is
        /// reloaded.
        /// </summary>
        private void DeletePsoXml()
        {
            try
            {
                if (SelectedComboDate != null)
                {
                    bool res = PsoXmlController.DeleteOne(this._psoId, this.SelectedComboDate.Id);

                    if (res)
                    {
                        GetPsoXmlDates();

                        // When no XML entries remain, the window is asked to close, with this view
                        // model as sender and null event args.
                        if (ComboDates.Count == 0)
                            OnCloseWindowRequest?.Invoke(this, null);
                    }
                }
            }
            catch (Exception exc)
            {
                DialogFactory.ShowError(exc.Message);
            }
        }

        /// <summary>
        /// Calls PsoXmlController.RestoreLogically for the selected XML and reloads the list on
        /// success. The reordering then moves the restored item among the live entries.
        /// </summary>
        private void RestorPsoXml()
        {
            try
            {
                if (SelectedComboDate != null)
                {
                    bool res = PsoXmlController.RestoreLogically(this._psoId, this.SelectedComboDate.Id);

                    if (res)
                        GetPsoXmlDates();
                }
            }
            catch (Exception exc)
            {
                DialogFactory.ShowError(exc.Message);
            }
        }

        /// <summary>
        /// Builds a docx for the PSO's ActualXml, not for the selected combo entry. Refusals from
        /// CanCreateDocx are shown and logged, while exceptions are only logged. The finally block
        /// removes the PSO check-in on every path, including the early return after a refusal.
        /// </summary>
        private void CreatePsoInDocx()
        {
            using (IPOContext db = new IPOContext())
            {
                try
                {
                    // The empty writes separate this operation's entries from earlier ones in the
                    // log.
                    PsoLogger.Instance.Write("\r\n");
                    PsoLogger.Instance.Write("");
                    PsoLogger.Instance.Write("Операция формирования ПСО в формате .docx");
                    PsoLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);

                    // Both files of ActualXml are loaded so that CanCreateDocx and
                    // CreateDocxForPSO can read them.
                    var psoItem = db.PSO_LIST_ITEMS.Include("ActualXml.DocxFile").Include("ActualXml.IpoFile")
                        .FirstOrDefault(x => x.Id == this._psoId);

                    string msg = String.Empty;
                    if (!ObjectsCreator.CanCreateDocx(psoItem, out msg))
                    {
                        DialogFactory.ShowWarning(msg);
                        PsoLogger.Instance.Write(msg);
                        PsoLogger.Instance.Write("Операция формирования неприменима.");
                        return;
                    }
                    PsoLogger.Instance.Write($"Формирование .docx файла для актуального XML-документа для ПСО {psoItem.ActualXml.NumberIndex} за {psoItem.ActualXml.Year} год с признаком хранения {psoItem.ActualXml.StoreAttribute.GetDescription()}");

                    // The new IPO_FILE is created through the same context, so the SaveChanges
                    // below stores the file and its link to ActualXml together.
                    IPO_FILE docxFileInDb = ObjectsCreator.CreateDocxForPSO(db, psoItem.ActualXml);

                    psoItem.ActualXml.DocxFile = docxFileInDb;
                    db.SaveChanges();

                    // The item is appended directly instead of reloading, so FileList now shows
                    // the new docx without another database round trip.
                    this.FileList.Add(new PsoXmlDetailsFileItem(docxFileInDb.Id, docxFileInDb.FullFileName, docxFileInDb.EdsCount > 0,
                            docxFileInDb.CREATE_DATE, docxFileInDb.DocumentTypeForImage, docxFileInDb.DocumentType, docxFileInDb.FileSize,
                            psoItem.ActualXml.SostavilFIO, psoItem.ActualXml.SostavilPos, 
                            psoItem.ActualXml.UtverdilFIO, psoItem.ActualXml.UtverdilPos));

                    DialogFactory.ShowInfo("ПСО в формате .docx сформирована.", "Информация");

                    PsoLogger.Instance.Write("ПСО в формате .docx сформирована");
                }
                catch (Exception exc)
                {
                    PsoLogger.Instance.Write(exc.ToString());
                }
                finally
                {
                    // Runs after success, after the early return and after an exception alike, so
                    // the check-in never outlives the operation.
                    CheckIn.DeleteCheckIn(this._psoId, CheckInTargetType.PsoId);
                }
            }
        }

        /// <summary>
        /// Confirms the selected XML still exists, reading it untracked because nothing is saved
        /// through this context. It acts only when the selected file is the docx and the user
        /// confirms. InnInvHelper.DeleteDocx does the removal, and its message is shown if it
        /// fails.
        /// </summary>
        private void DeletePsoDocx()
        {
            using (IPOContext db = new IPOContext())
            {
                PSO_XML_ITEM psx = db.PSO_XML_ITEMS.AsNoTracking().FirstOrDefault(x => x.Id == this.SelectedComboDate.Id);
                if (psx == null)
                {
                    DialogFactory.ShowWarning("Файл не найден в БД. Пожалуйста обновите таблицу ПСО");
                    return;
                }

                // When the XML file is selected, the method does nothing and shows no message.
                if (SelectedFile != null && SelectedFile.FileImg == true)
                {
                    if (DialogFactory.AskYesNo("Вы действительно хотите удалить файл " + SelectedFile.Caption + " ?", "Удаление файла ПСО в формате .docx"))
                    {
                        bool res = InnInvHelper.DeleteDocx(this._psoId, psx.Id, true, out string outMessage);
                        if (!res)
                        {
                            DialogFactory.ShowError(outMessage);
                            return;
                        }

                        DialogFactory.ShowInfo("Файл ПСО в формате .docx удален.");
                        // Removes the first docx item from the list. After a refresh the list
                        // holds at most one such item.
                        PsoXmlDetailsFileItem fileDocxInList = FileList.FirstOrDefault(x => x.FileImg == true);
                        FileList.Remove(fileDocxInList);
                    }
                }
            }
        }

        /// <summary>
        /// Выгрузить файл на локальный диск
        /// </summary>
        private void UnloadData()
        {
            // Loads the selected file with its content and signature records, lets the user pick a
            // folder, and writes the file there through FileUnloader. It asks about exporting
            // signatures only when the file has at least one.
            if (SelectedFile != null)
            {
                using (IPOContext db = new IPOContext())
                {
                    // Untracked read, since the file is only read. FileContent and Edses are
                    // included because UnloadIpoFileOnDisk receives the whole entity.
                    IPO_FILE file = db.IPO_FILES.AsNoTracking().Include("FileContent").Include("Edses").FirstOrDefault(x => x.Id == SelectedFile.Id);

                    if (file == null)
                    {
                        DialogFactory.ShowError("Файл не найден в БД. Пожалуйста обновите таблицу с ПСО.");
                        return;
                    }

                    var dialog = new VistaFolderBrowserDialog();
                    // ShowDialog returns a nullable bool, and only an explicit true counts as a
                    // chosen folder.
                    if (dialog.ShowDialog() == true)
                    {
                        string path = dialog.SelectedPath;

                        bool unloadEds = false;
                        if (file.Edses.Count > 0)
                            unloadEds = DialogFactory.AskYesNo("Вы хотите также выгрузить ЭЦП?", "Выгрузка ЭЦП");

                        FileUnloader.UnloadIpoFileOnDisk(file, path, unloadEds);
                    }
                }

                DialogFactory.ShowInfo("Файл выгружен.");
            }
        }

        /// <summary>
        /// Открыть файл и просмотреть
        /// </summary>
        private void OpenFile()
        {
            if (SelectedFile != null)
            {
                // Only the id is passed. FileUnloader loads and opens the file on its own.
                FileUnloader.OpenIpoFile(SelectedFile.Id);
            }
        }

        private void ViewPacketInfo()
        {
            // CanExecute ensures SelectedPacket is not null here. Only its Id is passed on.
            PacketLogic.ViewPacketInfo(SelectedPacket.Id);
        }

        private void ExportPacketsOnDisk()
        {
            // The whole packet view model is handed to the exporter.
            PacketExporter.ExportPackets(SelectedPacket);
        }

        #region Операция подписания XML-документа или DOCX-документа для ПСО

        /// <summary>
        /// Signs the selected XML or docx file of the PSO's actual XML with a certificate chosen in
        /// SelectSignature. Steps in order: pre-checks, then writing the content to a temp file,
        /// signing with the certificate's serial number, and storing the signature through
        /// SignaturesHelper.AddSignToFile. Failures are logged and shown. Once the dialog is
        /// confirmed, the finally block removes the check-in and writes a separator line to the
        /// log.
        /// </summary>
        private void SignFile()
        {
            if (SelectedFile == null)
                return;

            SelectSignature signForm = new SelectSignature(true, SelectedFile.SostavilFio, SelectedFile.SostavilPos, SelectedFile.UtverdilFio, SelectedFile.UtverdilPos);
            // Cancelling the dialog (false or null) returns before any logging and before the try
            // block, so no check-in is removed on that path.
            bool? result = signForm.ShowDialog();
            if (result == true)
            {
                EdsTypeKind edsType = signForm.EdsType;
                StdCert cert = signForm.CertForEds;
                string fio = signForm.SignerFio;
                string position = signForm.SignerPosition;

                PsoLogger.Instance.Write("\r\n");
                PsoLogger.Instance.Write("");
                PsoLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);
                PsoLogger.Instance.Write("Операция подписания " + (SelectedFile.FileImg ? "docx " : "XML-") + "документа для ПСО.");
                // Any type other than CreatorEds is logged with the ApproverEds description.
                PsoLogger.Instance.Write("Выбран тип ЭЦП: " + (edsType == EdsTypeKind.CreatorEds ? EdsTypeKind.CreatorEds.GetDescription() : EdsTypeKind.ApproverEds.GetDescription()) + "; ФИО - " + fio + "; должность - " + position);
                PsoLogger.Instance.Write("Выбран СОК: " + cert.Subject);
                PsoLogger.Instance.Write("==========================================================================================");

                try
                {
                    using (IPOContext db = new IPOContext())
                    {
                        PSO_LIST_ITEM psItem;
                        // Only the selected file's signatures and content are loaded, untracked.
                        // Nothing is saved through this context; the signature is stored by
                        // AddSignToFile.
                        if (SelectedFile.FileImg)
                        {
                            psItem = db.PSO_LIST_ITEMS.AsNoTracking().Include("ActualXml.DocxFile.Edses").Include("ActualXml.DocxFile.FileContent").FirstOrDefault(x => x.Id == this._psoId);
                        }
                        else
                        {
                            psItem = db.PSO_LIST_ITEMS.AsNoTracking().Include("ActualXml.IpoFile.Edses").Include("ActualXml.IpoFile.FileContent").FirstOrDefault(x => x.Id == this._psoId);
                        }

                        // The null-conditionals let this log line be written even when the PSO
                        // record is missing; the missing values just appear empty.
                        PsoLogger.Instance.Write(string.Format("Подписание ЭЦП {0}документа для ПСО с индексом {1} с признаком хранения {2} за {3} год.",
                            SelectedFile.FileImg ? "docx " : "XML-", psItem?.NumberIndex, psItem?.StoreAttribute.GetStorageCodeV2(), psItem?.ActualXml?.Year));
                        // Signing is allowed only when the selected combo entry is the PSO's
                        // ActualXml. Example: selecting an older XML with id 7 while ActualXml has
                        // id 9 is refused. A missing record or ActualXml also fails this check,
                        // because null never equals an int.
                        if (psItem?.ActualXml?.Id != this.SelectedComboDate.Id)
                        {
                            PsoLogger.Instance.Write("Операция неприменима: подписание документов можно производить только в актуальном XML-документе для ПСО.");
                            DialogFactory.ShowError("Операция неприменима: подписание документов можно производить только в актуальном XML-документе для ПСО.");
                            return;
                        }

                        // Temp files from earlier operations are removed before the content is
                        // written again.
                        FileUnloader.ClearTempFolder();

                        bool outbool = false;
                        CheckSignatureResultMessage checkSignResult = new CheckSignatureResultMessage();
                        // The two flags are (false, true) for CreatorEds and (true, false) for
                        // ApproverEds, matching the approver-then-creator order that DeleteSign
                        // passes. For any other type, outbool stays false and the operation is
                        // refused with the default result message.
                        if (SelectedFile.FileImg)
                        {
                            if (edsType == EdsTypeKind.CreatorEds)
                            {
                                outbool = SignaturesHelper.CheckForSignOperation(psItem, SignatureCheckType.ПодписаниеDocxПСО, false, true, out checkSignResult);
                            }
                            if (edsType == EdsTypeKind.ApproverEds)
                            {
                                outbool = SignaturesHelper.CheckForSignOperation(psItem, SignatureCheckType.ПодписаниеDocxПСО, true, false, out checkSignResult);
                            }
                        }
                        else
                        {
                            if (edsType == EdsTypeKind.CreatorEds)
                            {
                                outbool = SignaturesHelper.CheckForSignOperation(psItem, SignatureCheckType.ПодписаниеXmlПСО, false, true, out checkSignResult);
                            }
                            if (edsType == EdsTypeKind.ApproverEds)
                            {
                                outbool = SignaturesHelper.CheckForSignOperation(psItem, SignatureCheckType.ПодписаниеXmlПСО, true, false, out checkSignResult);
                            }
                        }
                        if (!outbool)
                        {
                            PsoLogger.Instance.Write("Операция неприменима: " + checkSignResult.Message);
                            DialogFactory.ShowError("Операция неприменима: " + checkSignResult.Message);
                            return;
                        }

                        PsoLogger.Instance.Write((SelectedFile.FileImg ? "docx " : "XML-") + "документ от " + SelectedFile.CreatedTs + ", файл: " + SelectedFile.Caption);

                        // The temp file is named after the PSO id, for example id 42 gives
                        // "tempfile42" in Folder_TEMP.
                        string tempFilePath = Path.Combine(AppFolders.Folder_TEMP, $"tempfile{psItem.Id}");
                        FileUnloader.UnloadDataOnDisk(SelectedFile.FileImg ? psItem.ActualXml.DocxFile.FileContent.Content : psItem.ActualXml.IpoFile.FileContent.Content, tempFilePath);

                        PsoLogger.Instance.Write("Выбранная подпись: " + cert.Subject);

                        // Returns a signature string, which is stored later, and reports the
                        // signing time in signDate and the status in signResult.
                        string funcResult = SignUtils.SignFile(cert.SerialNumber, tempFilePath, out DateTime signDate, out AvCmResultModel signResult);
                        // This single result code is handled as a cancellation: it produces a
                        // warning instead of an error and returns, and the finally block still
                        // runs.
                        if (signResult.Code == unchecked((AvCmResult)(-399900361)))
                        {
                            PsoLogger.Instance.Write("Операция неприменима: Подписание " + (SelectedFile.FileImg ? "docx " : "XML-") + $"документа для ПСО отменено пользователем в окне ввода пароля к контейнеру НКИ");
                            DialogFactory.ShowWarning("Операция неприменима: Подписание " + (SelectedFile.FileImg ? "docx " : "XML-") + $"документа для ПСО отменено пользователем в окне ввода пароля к контейнеру НКИ");
                            return;
                        }

                        // Only AVCMR_OK leads to storing the signature. If AddSignToFile returns
                        // false, the failure is logged without a dialog.
                        if (signResult.Code == AvCmResult.AVCMR_OK)
                        {
                            if (SignaturesHelper.AddSignToFile((SelectedFile.FileImg ? psItem.ActualXml.DocxFile : psItem.ActualXml.IpoFile), funcResult, signDate, edsType, cert, fio, position))
                            {
                                PsoLogger.Instance.Write($"Операция выполнена успешно: ЭЦП сформирована для {(SelectedFile.FileImg ? "docx " : "XML-")}документа. Дата формирования ЭЦП: {signDate}");
                                DialogFactory.ShowInfo($"Операция выполнена успешно: ЭЦП сформирована для {(SelectedFile.FileImg ? "docx " : "XML-")}документа. Дата формирования ЭЦП: {signDate}");
                            }
                            else
                            {
                                PsoLogger.Instance.Write("Операция выполнена с ошибкой: ощибка сохранения подписи в БД.");
                            }
                        }
                        else
                        {
                            PsoLogger.Instance.Write("Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: " + cert.Subject + "). " + signResult.Text);
                            DialogFactory.ShowError("Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: " + cert.Subject + "). " + signResult.Text);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // An exception anywhere in the context block, such as a missing ActualXml
                    // file, ends up here and is logged and shown with the certificate subject.
                    PsoLogger.Instance.Write(exc.ToString());
                    PsoLogger.Instance.Write("Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: " + cert.Subject + ").");
                    DialogFactory.ShowError("Операция выполнена с ошибкой: ЭЦП не сформирована (выбран СОК: " + cert.Subject + ").");
                }
                finally
                {
                    CheckIn.DeleteCheckIn(this._psoId, CheckInTargetType.PsoId);
                    PsoLogger.Instance.Write("---------------------------------------------------------------------------------------------------------------------------------");
                }
            }
        }
        #endregion

        #region Операция проверки подписи XML-документа или DOCX-документа для ПСО

        /// <summary>
        /// Verifies every stored signature of the selected XML or docx file. It writes the file
        /// content and each signature to temp files and runs AvVerifier on each pair, building one
        /// CheckSignatureMessage per signature. The finally block always shows the collected
        /// results, including after a refusal or an exception.
        /// </summary>
        private void CheckSign()
        {
            using (IPOContext db = new IPOContext())
            {
                if (SelectedFile == null)
                    return;

                PsoLogger.Instance.Write("\r\n");
                PsoLogger.Instance.Write("");
                PsoLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);
                PsoLogger.Instance.Write("Операция проверки подписи " + (SelectedFile.FileImg ? "docx файла" : "XML-документа") + " для ПСО.");
                PsoLogger.Instance.Write("========================================================================================================================");

                List<CheckSignatureMessage> msgs = new List<CheckSignatureMessage>();

                PsoLogger.Instance.Write("Проверка ЭЦП " + (SelectedFile.FileImg ? "docx документа" : "XML-документа") + " для ПСО от " + SelectedFile.CreatedTs.ToShortDateString() + " с индексом " + SelectedFile.Caption + " с признаком хранения " + PsoStorageKind + ".");

                // Loads the content and Edses of the selected file only, choosing the include
                // paths by FileImg.
                PSO_LIST_ITEM psItem = db.PSO_LIST_ITEMS.Include(SelectedFile.FileImg ? "ActualXml.DocxFile.FileContent" : "ActualXml.IpoFile.FileContent")
                    .Include(SelectedFile.FileImg ? "ActualXml.DocxFile.Edses" : "ActualXml.IpoFile.Edses")
                    .FirstOrDefault(x => x.Id == this._psoId);

                try
                {
                    SignatureCheckType signCheckType = SelectedFile.FileImg ? SignatureCheckType.ПроверкаDocxПСО : SignatureCheckType.ПроверкаXmlПСО;

                    // Both flags are false because no signature type is being added or removed. A
                    // refusal adds one message built by GetMessage and returns, and the finally
                    // block still shows it.
                    if (!SignaturesHelper.CheckForSignOperation(psItem, signCheckType, false, false,
                        out CheckSignatureResultMessage result))
                    {
                        PsoLogger.Instance.Write("Операция неприменима: " + result.Message);

                        CheckSignatureMessage checkResult = CheckSignatureResultMessage.GetMessage(psItem, result.Result, psItem.NumberIndex, SelectedFile.FileImg);

                        msgs.Add(checkResult);
                        return;
                    }

                    string titleFileInDoc = SelectedFile.FileImg ? "docx-документ от " + psItem.ActualXml.DocxFile.CREATE_DATE.ToShortDateString() + ", файл: " + psItem.ActualXml.DocxFile.FullFileName :
                        "XML-документ от " + psItem.ActualXml.CREATE_DATE.ToShortDateString() + ", файл: " + psItem.ActualXml.IpoFile.FullFileName;
                    PsoLogger.Instance.Write(titleFileInDoc);

                    //Очистка временной папки
                    FileUnloader.ClearTempFolder();

                    //Выгрузка файла для проверки
                    string fileNameForCheck = Path.Combine(AppFolders.Folder_TEMP, "CheckedFile");
                    // The content goes to a fixed name, "CheckedFile", in the temp folder that was
                    // just cleared, and each signature is verified against that path.
                    FileUnloader.UnloadDataOnDisk(SelectedFile.FileImg ? psItem.ActualXml.DocxFile.FileContent.Content : psItem.ActualXml.IpoFile.FileContent.Content, fileNameForCheck);

                    //Получаем список ЭЦП в виде "IPO_FILE_EDS, имя_файла_с_ЭЦП"
                    Dictionary<IPO_FILE_EDS, string> edsAndFileName = FileUnloader.UnloadEDSOnDiskForCheck(SelectedFile.FileImg ? psItem.ActualXml.DocxFile : psItem.ActualXml.IpoFile);

                    // The verifier is disposed after the whole loop. Every signature is checked
                    // even when an earlier one fails.
                    using (var verifier = new AvVerifier())
                    {
                        foreach (var item in edsAndFileName)
                        {
                            PsoLogger.Instance.Write($"Проверка {item.Key.EdsType.GetDescription()}:{item.Key.EdsOwner}, дата: {item.Key.EdsDate}, ФИО: {item.Key.SignerFIO}.");
                            AvCmResultModel funcResult = verifier.Verify(fileNameForCheck, item.Value);

                            // A result with no code is recorded as a failure using the verifier's
                            // text.
                            if (!funcResult.Code.HasValue)
                            {
                                string failReport = "Ошибка: " + funcResult.Text;
                                PsoLogger.Instance.Write(failReport);
                                msgs.Add(new CheckSignatureMessage(false, psItem.NumberIndex, SelectedFile.FileImg ? psItem.ActualXml.DocxFile.FullFileName : psItem.ActualXml.IpoFile.FullFileName,
                                     item.Key.EdsType.GetDescription(), item.Key.EdsDate, item.Key.EdsOwner, failReport));

                                continue;
                            }

                            // Only AVCMR_OK counts as a successful check.
                            if (funcResult.Code.Value == AvCmResult.AVCMR_OK)
                            {
                                string okReport = "Подпись действительна. Сертификат действителен.";
                                PsoLogger.Instance.Write(okReport);
                                msgs.Add(new CheckSignatureMessage(true, psItem.NumberIndex, SelectedFile.FileImg ? psItem.ActualXml.DocxFile.FullFileName : psItem.ActualXml.IpoFile.FullFileName,
                                     item.Key.EdsType.GetDescription(), item.Key.EdsDate, item.Key.EdsOwner, okReport));

                                continue;
                            }

                            // An invalid signature is reported without checking the certificate.
                            if (funcResult.Code.Value == AvCmResult.AVCMR_SIGN_INVALID)
                            {
                                string failReport = "Ошибка: Подпись недействительна. Сертификат не проверялся.";
                                PsoLogger.Instance.Write(failReport);
                                msgs.Add(new CheckSignatureMessage(false, psItem.NumberIndex, SelectedFile.FileImg ? psItem.ActualXml.DocxFile.FullFileName : psItem.ActualXml.IpoFile.FullFileName,
                                     item.Key.EdsType.GetDescription(), item.Key.EdsDate, item.Key.EdsOwner, failReport));

                                continue;
                            }

                            // For these certificate and revocation-list codes, the report states
                            // that the signature itself is valid and appends the verifier's text.
                            // The entry is still recorded as failed.
                            if (funcResult.Code.Value == AvCmResult.AVCMR_CERT_TEMPORARY_REVOKED
                                || funcResult.Code.Value == AvCmResult.AVCMR_CERT_REVOKED
                                || funcResult.Code.Value == AvCmResult.AVCMR_CERT_ALREADY_EXPIRED
                                || funcResult.Code.Value == AvCmResult.AVCMR_CERT_EXPIRED
                                || funcResult.Code.Value == AvCmResult.AVCMR_CRL_NOT_FOUND
                                || funcResult.Code.Value == AvCmResult.AVCMR_CERT_NOT_TRUSTED
                                || funcResult.Code.Value == AvCmResult.AVCMR_CRL_EXPIRED)
                            {
                                string failReport = "Ошибка: Подпись действительна. " + funcResult.Text;
                                PsoLogger.Instance.Write(failReport);
                                msgs.Add(new CheckSignatureMessage(false, psItem.NumberIndex, SelectedFile.FileImg ? psItem.ActualXml.DocxFile.FullFileName : psItem.ActualXml.IpoFile.FullFileName,
                                     item.Key.EdsType.GetDescription(), item.Key.EdsDate, item.Key.EdsOwner, failReport));

                                continue;
                            }
                            else
                            {
                                // Any other code is recorded as a failure using the verifier's
                                // text.
                                string failReport = "Ошибка: " + funcResult.Text;
                                PsoLogger.Instance.Write(failReport);
                                msgs.Add(new CheckSignatureMessage(false, psItem.NumberIndex, SelectedFile.FileImg ? psItem.ActualXml.DocxFile.FullFileName : psItem.ActualXml.IpoFile.FullFileName,
                                     item.Key.EdsType.GetDescription(), item.Key.EdsDate, item.Key.EdsOwner, failReport));

                                continue;
                            }
                        }
                    }



                }
                catch (Exception exc)
                {
                    PsoLogger.Instance.Write(exc.ToString());
                    // Exception entries use "-" for the file and signature type and a null date.
                    // They carry the full exception text.
                    msgs.Add(new CheckSignatureMessage(false, psItem.NumberIndex, "-", "-", null, "", "Ошибка: " + exc.ToString()));
                }
                finally
                {
                    // Runs on success, on refusal and on exception, so the user always sees a
                    // result window, even an empty one.
                    CheckSignatureResultWindow view = new CheckSignatureResultWindow(msgs, "Результат проверки ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML-") + "документа для ПСО", LoggerType.Pso);
                    view.ShowDialog();
                }
            }
        }

        #endregion

        #region Операция удаления подписи XML-документа или DOCX-документа для ПСО

        /// <summary>
        /// Removes the approver and/or creator signature of the selected XML or docx file, as
        /// picked in DeleteSignatureSelectWindow. Changes go through this tracked context and are
        /// saved with one SaveChanges. Every outcome is shown in a CheckSignatureResultWindow, and
        /// the finally block removes the PSO check-in.
        /// </summary>
        private void DeleteSign()
        {
            if (SelectedFile == null)
                return;

            DeleteSignatureSelectWindow delSignatureForm = new DeleteSignatureSelectWindow("Удаление ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML-") + "документа для ПСО");
            // Anything but an explicit true ends the method before logging and before the check-in
            // is touched.
            if (delSignatureForm.ShowDialog() != true)
                return;

            bool existDeleteAproveEds = delSignatureForm.IsDeleteAproveEds;
            bool existDeleteCreatorEds = delSignatureForm.IsDeleteCreatorEds;

            using (IPOContext db = new IPOContext())
            {
                PsoLogger.Instance.Write("\r\n");
                PsoLogger.Instance.Write("");
                PsoLogger.Instance.Write("Версия ИПО_АИС: " + AppVariables.SysVersion + ", пользователь: " + DatabaseLogic.CurrentUser.Login + " / " + DatabaseLogic.CurrentUser.FIO);
                PsoLogger.Instance.Write("Операция удаления подписей  " + (SelectedFile.FileImg ? "docx " : "XML-") + "документа для ПСО.");
                PsoLogger.Instance.Write("Выбран тип ЭЦП для удаления: ЭЦП утверждающего ПСО - " + (existDeleteAproveEds ? "удалить" : "не удалять") + ", ЭЦП составляющего ПСО - " + (existDeleteCreatorEds ? "удалить" : "не удалять") + ".");
                PsoLogger.Instance.Write("==========================================================================================");

                List<CheckSignatureMessage> outMessage = new List<CheckSignatureMessage>();

                // The Edses of both files are loaded and tracked, because the removals below are
                // saved through this context.
                var psItem = db.PSO_LIST_ITEMS.Include("ActualXml.IpoFile.Edses")
                .Include("ActualXml.DocxFile.Edses")
                .FirstOrDefault(x => x.Id == this._psoId);

                try
                {
                    PsoLogger.Instance.Write(string.Format("Удаление ЭЦП {0}документа для ПСО с индексом {1} с признаком хранения {2} за {3} год.",
                        SelectedFile.FileImg ? "docx " : "XML-", psItem?.NumberIndex, psItem?.StoreAttribute.GetStorageCodeV2(), psItem?.ActualXml?.Year));

                    //Код операции проверки
                    SignatureCheckType signCheckType = SelectedFile.FileImg ? SignatureCheckType.УдалениеDocxПСО : SignatureCheckType.УдалениеXmlПСО;

                    // The two choices are passed as the approver and creator flags, in that order.
                    if (!SignaturesHelper.CheckForSignOperation(psItem, signCheckType, existDeleteAproveEds,
                        existDeleteCreatorEds, out CheckSignatureResultMessage result))
                    {
                        // For CheckIn or Protected refusals on a file that has signatures, one
                        // entry is listed per existing signature, each carrying the refusal text.
                        // Other refusals fall through to a single summary message.
                        if (result.Result == CheckSignatureResultKind.CheckIn || result.Result == CheckSignatureResultKind.Protected)
                        {
                            if (psItem != null && psItem.ActualXml != null && (SelectedFile.FileImg ? psItem.ActualXml.DocxFile.EdsCount > 0 : psItem.ActualXml.IpoFile.EdsCount > 0))
                            {
                                foreach (var item in SelectedFile.FileImg ? psItem.ActualXml.DocxFile.Edses : psItem.ActualXml.IpoFile.Edses)
                                {
                                    var res = new CheckSignatureMessage(null, psItem.NumberIndex, SelectedFile.FileImg ? psItem.ActualXml.DocxFile.FullFileName : psItem.ActualXml.IpoFile.FullFileName,
                                         item.EdsType.GetDescription(), item.EdsDate, item.EdsOwner, CheckSignatureResultMessage.GetMessage(psItem,
                                        result.Result, psItem.NumberIndex, SelectedFile.FileImg).CheckResult);

                                    string message = $"{item.EdsType.GetDescription()}: дата {item.EdsDate}, ФИО {(item.EdsType == EdsTypeKind.CreatorEds ? psItem.ActualXml.SostavilFIO : psItem.ActualXml.UtverdilFIO)}, СОК {item.EdsOwner}.";

                                    PsoLogger.Instance.Write(message);
                                    PsoLogger.Instance.Write(res.CheckResult);

                                    outMessage.Add(res);
                                }

                                new CheckSignatureResultWindow(outMessage, "Результат удаления ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML - ") + "документа для ПСО", LoggerType.Pso).ShowDialog();
                                return;
                            }
                        }

                        // Built with a null-safe NumberIndex because psItem may be null on this
                        // path.
                        var resultMessage = CheckSignatureResultMessage.GetMessage(psItem, result.Result, psItem?.NumberIndex, SelectedFile.FileImg);

                        PsoLogger.Instance.Write(resultMessage.CheckResult);
                        outMessage.Add(resultMessage);

                        new CheckSignatureResultWindow(outMessage, "Результат удаления ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML - ") + "документа для ПСО", LoggerType.Pso).ShowDialog();
                        return;
                    }

                    // At most one signature of each type is taken, the first match in Edses.
                    IPO_FILE_EDS approveEds = SelectedFile.FileImg ? psItem.ActualXml.DocxFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.ApproverEds) : psItem.ActualXml.IpoFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.ApproverEds);
                    IPO_FILE_EDS createEds = SelectedFile.FileImg ? psItem.ActualXml.DocxFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.CreatorEds) : psItem.ActualXml.IpoFile.Edses.FirstOrDefault(x => x.EdsType == EdsTypeKind.CreatorEds);
                    CheckSignatureMessage resultForApproveMsg = null;
                    CheckSignatureMessage resultForCreateMsg = null;
                    // Example: with only the approver signature chosen on an XML file that has two
                    // signatures, one record is removed, EdsCount goes from 2 to 1 and
                    // UtverdilEdsDat is cleared. The creator signature stays.
                    if (existDeleteAproveEds)
                    {
                        if (approveEds != null)
                        {
                            db.IPO_FILES_EDSES.Remove(approveEds);
                            // For the docx only the counter changes. For the XML, the signature
                            // date is also cleared on both ActualXml and the PSO record. That date
                            // is the one RefreshPsoXmlDetails shows as PsoUtverdilDat.
                            if (SelectedFile.FileImg)
                            {
                                psItem.ActualXml.DocxFile.EdsCount--;
                            }
                            else
                            {
                                psItem.ActualXml.IpoFile.EdsCount--;
                                psItem.ActualXml.UtverdilEdsDat = null;
                                psItem.UtverdilEdsDat = null;
                            }

                            // The message is built from the removed record's values before
                            // SaveChanges. It is added to the results only if the save succeeds.
                            resultForApproveMsg = new CheckSignatureMessage(true, psItem.NumberIndex, SelectedFile.FileImg ? psItem.ActualXml.DocxFile.FullFileName : psItem.ActualXml.IpoFile.FullFileName,
                                         approveEds.EdsType.GetDescription(), approveEds.EdsDate, approveEds.EdsOwner, "ЭЦП удалена.");
                        }
                    }
                    if (existDeleteCreatorEds)
                    {
                        if (createEds != null)
                        {
                            db.IPO_FILES_EDSES.Remove(createEds);
                            if (SelectedFile.FileImg)
                            {
                                psItem.ActualXml.DocxFile.EdsCount--;
                            }
                            else
                            {
                                // Mirrors the approver branch: the creator date is cleared on both
                                // the XML and the PSO record. RefreshPsoXmlDetails shows it as
                                // PsoSostavilDat.
                                psItem.ActualXml.IpoFile.EdsCount--;
                                psItem.ActualXml.SostavilEdsDat = null;
                                psItem.SostavilEdsDat = null;
                            }

                            resultForCreateMsg = new CheckSignatureMessage(true, psItem.NumberIndex, SelectedFile.FileImg ? psItem.ActualXml.DocxFile.FullFileName : psItem.ActualXml.IpoFile.FullFileName,
                                         createEds.EdsType.GetDescription(), createEds.EdsDate, createEds.EdsOwner, "ЭЦП удалена.");
                        }
                    }

                    // One save covers the record removals and counter changes together. If it
                    // throws, the catch block reports an error for the XML file's signatures.
                    db.SaveChanges();

                    if (resultForApproveMsg != null)
                    {
                        outMessage.Add(resultForApproveMsg);

                        // The log takes the name from the PSO record's UtverdilFIO and the owner
                        // from the removed record.
                        PsoLogger.Instance.Write($"ЭЦП утверждающего ПСО: дата {resultForApproveMsg.SignDate}, ФИО {psItem.UtverdilFIO}, СОК {approveEds.EdsOwner}.");
                        PsoLogger.Instance.Write("Операция выполнена успешно: ЭЦП удалена");
                    }

                    if (resultForCreateMsg != null)
                    {
                        outMessage.Add(resultForCreateMsg);

                        PsoLogger.Instance.Write($"ЭЦП составителя ПСО: дата {resultForCreateMsg.SignDate}, ФИО {psItem.SostavilFIO}, СОК {createEds.EdsOwner}.");
                        PsoLogger.Instance.Write("Операция выполнена успешно: ЭЦП удалена");
                    }

                    new CheckSignatureResultWindow(outMessage, "Результат удаления ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML - ") + "документа для ПСО", LoggerType.Pso).ShowDialog();
                }
                catch (Exception exc)
                {
                    // Builds one error entry per signature of the XML's IpoFile and logs the
                    // exception for each.
                    string msg = string.Format($"Ошибка: ЭЦП не удалена.{exc}.");
                    foreach (var item in psItem.ActualXml.IpoFile.Edses)
                    {
                        var error = new CheckSignatureMessage(false, psItem?.NumberIndex, psItem.ActualXml.IpoFile.FullFileName,
                                     item.EdsType.GetDescription(), item.EdsDate, item.EdsOwner, msg);
                        outMessage.Add(error);

                        PsoLogger.Instance.Write(exc.ToString());
                    }

                    new CheckSignatureResultWindow(outMessage, "Результат удаления ЭЦП " + (SelectedFile.FileImg ? "docx " : "XML - ") + "документа для ПСО", LoggerType.Pso).ShowDialog();
                }
                finally
                {
                    // Removes the check-in after every path that reaches the try block: success,
                    // refusal or exception.
                    CheckIn.DeleteCheckIn(this._psoId, CheckInTargetType.PsoId);
                }
            }
        }

        #endregion

        #region Заголовки вкладок

        /// <summary>
        /// Tab header templates in which {0} is replaced by the item count.
        /// </summary>
        const string CONST_TabDelosInXmlsTitle = "Дела, включённые в ПСО [{0}]",
             CONST_TabSentPacketsTitle = "Пакеты, отправленные в АИС [{0}]";
        #endregion
    }
}
