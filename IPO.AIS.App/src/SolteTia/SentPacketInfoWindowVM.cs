/*
 * Backs the sent-packet window: it loads one WEB_SENT_PACKAGES row by its database Id, fills
 * display strings and the PackElements list according to the package type, and exposes commands
 * that write stored packet bodies to temporary files and open them. InitVM must run before any
 * command is used, because the commands read _packetId, _responseId and _rkIsn, which InitVM and
 * LoadInfo set. Each method opens its own IPOContextA and disposes it before returning, so no
 * entity is kept between calls. Failures are reported through DialogFactory dialogs instead of
 * being rethrown.
 */
using EdWpfPack;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.WebService.IntegraService;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using EdExtensions;
using System.Xml;
using SolteTia.Enums;
using SolteTia.TelleNor;

namespace SolteTia
{
    /// <summary>
    /// ViewModel for SentPacketInfoWindow
    /// </summary>
    sealed class SentPacketInfoWindowVM : EdBaseViewModel
    {
        /// <summary>
        /// Primary key (Id) of the WEB_SENT_PACKAGES row, not the packet's PacketId shown in the
        /// title.
        /// </summary>
        int _packetId;
        /// <summary>
        /// Id of the received package linked to the sent one; it stays null when the packet has
        /// none, and then the lookup in OpenResponseXml finds no row.
        /// </summary>
        int? _responseId;
        /// <summary>
        /// SedIsn of the document in a DOC package; only the DOC branch of LoadInfo sets it, and
        /// OpenRk tests it.
        /// </summary>
        int? _rkIsn;

        /// <summary>
        /// "---" placeholders stay visible for every field that LoadInfo does not fill, for example
        /// when the row is missing or belongs to another package type.
        /// </summary>
        string _winTitle = $"Пакет: ---";
        string _requestTitle = "RequestTitle";
        string _responseTitle = "ResponseTitle";
        int _selectedTabIndex = 0;

        string _psoInfo1 = "---";
        string _psoInfo2 = "---";

        string _psoContainerTitle = $"---";
        string _voContainerTitle = $"---";
        string _edocInfo = $"---";
        string _edocTitle = $"---";
        string _edocDeloInfo = $"---";
        string _edocDeloTitle = $"---";
        string _edContainerTitle = $"---";

        string _endPsoTitle = $"---";
        string _endPsoDep = $"---";

        string _statusPsoTitle = $"---";
        string _statusPsoDep = $"---";
        string _statusPsoResult = $"---";

        /// <summary>
        /// Each command is built in the constructor as an EdRelayCommand that ignores its parameter
        /// and calls one private method.
        /// </summary>
        public ICommand OpenRequestXmlCommand { get; }
        public ICommand OpenResponseXmlCommand { get; }
        public ICommand OpenPsoXmlCommand { get; }
        public ICommand OpenDocEdXmlCommand { get; }
        public ICommand OpenRkCommand { get; }

        public SentPacketInfoWindowVM()
        {
            OpenRequestXmlCommand = new EdRelayCommand(x => OpenRequestXml());
            OpenResponseXmlCommand = new EdRelayCommand(x => OpenResponseXml());
            OpenPsoXmlCommand = new EdRelayCommand(x => OpenPsoXml());
            OpenDocEdXmlCommand = new EdRelayCommand(x => OpenDocEdXml());
            OpenRkCommand = new EdRelayCommand(x => OpenRk());
            // Starts empty; LoadInfo only appends to it, so calling InitVM twice on one instance
            // would list items twice.
            this.PackElements = new ObservableCollection<SentPacketSubItem>();
        }

        #region Property

        public string WinTitle { get => _winTitle; set => this.SetPropertyCustom(ref _winTitle, value); }
        public string RequestTitle { get => _requestTitle; set => this.SetPropertyCustom(ref _requestTitle, value); }
        public string ResponseTitle { get => _responseTitle; set => this.SetPropertyCustom(ref _responseTitle, value); }
        /// <summary>
        /// LoadInfo picks the index from the package type: PSO 0, InnerInventory 1, DOC 2,
        /// ENDING_PSO 3, PSO_STATUS 4, INTRODUCTION 5; other types leave 0.
        /// </summary>
        public int SelectedTabIndex { get => _selectedTabIndex; set => this.SetPropertyCustom(ref _selectedTabIndex, value); }
        public string PsoInfo1 { get => _psoInfo1; set => this.SetPropertyCustom(ref _psoInfo1, value); }
        public string PsoInfo2 { get => _psoInfo2; set => this.SetPropertyCustom(ref _psoInfo2, value); }
        public string PsoContainerTitle { get => _psoContainerTitle; set => this.SetPropertyCustom(ref _psoContainerTitle, value); }
        /// <summary>
        /// A plain auto-property without SetPropertyCustom, so replacing the collection raises no
        /// notification; LoadInfo therefore fills the existing instance and raises the change for
        /// it explicitly.
        /// </summary>
        public ObservableCollection<SentPacketSubItem> PackElements { get; set; }
        public string VoContainerTitle { get => _voContainerTitle; set => this.SetPropertyCustom(ref _voContainerTitle, value); }
        public string EDocInfo { get => _edocInfo; set => this.SetPropertyCustom(ref _edocInfo, value); }
        public string EDocTitle { get => _edocTitle; set => this.SetPropertyCustom(ref _edocTitle, value); }
        public string EDocDeloInfo { get => _edocDeloInfo; set => this.SetPropertyCustom(ref _edocDeloInfo, value); }
        public string EDocDeloTitle { get => _edocDeloTitle; set => this.SetPropertyCustom(ref _edocDeloTitle, value); }
        public string EdContainerTitle { get => _edContainerTitle; set => this.SetPropertyCustom(ref _edContainerTitle, value); }
        public string EndPsoTitle { get => _endPsoTitle; set => this.SetPropertyCustom(ref _endPsoTitle, value); }
        public string EndPsoDep { get => _endPsoDep; set => this.SetPropertyCustom(ref _endPsoDep, value); }
        public string StatusPsoTitle { get => _statusPsoTitle; set => this.SetPropertyCustom(ref _statusPsoTitle, value); }
        public string StatusPsoDep { get => _statusPsoDep; set => this.SetPropertyCustom(ref _statusPsoDep, value); }
        public string StatusPsoResult { get => _statusPsoResult; set => this.SetPropertyCustom(ref _statusPsoResult, value); }

        #endregion

        /// <summary>
        /// The id is stored before loading, so the commands still target this packet even when
        /// LoadInfo throws; the error is shown by its root message and the window keeps its
        /// placeholders.
        /// </summary>
        public void InitVM(int packetId)
        {
            _packetId = packetId;
            try
            {
                LoadInfo();
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.GetRootMessage());
            }
        }

        /// <summary>
        /// Reads the packet and its navigation properties while the context is still open, then
        /// branches on PackType to fill only the fields of the matching tab; an unknown Id returns
        /// early and leaves every field untouched.
        /// </summary>
        void LoadInfo()
        {
            using (var db = new IPOContextA())
            {
                var pack = db.WEB_SENT_PACKAGES.FirstOrDefault(x => x.Id == _packetId);
                if (pack == null)
                    return;
                // Null when the sent package has no ReceivedPackage, which OpenResponseXml reports
                // as no response.
                _responseId = pack.ReceivedPackage?.Id;
                // The title uses PacketId's string form in upper case, not the database Id passed
                // in.
                WinTitle = $"Пакет: {pack.PacketId.ToString().ToUpper()}";
                switch (pack.PackType)
                {
                    case PackageType.INTRODUCTION:
                        SelectedTabIndex = 5;
                        RequestTitle = "Пакет \"Регистрация\"";
                        ResponseTitle = "Пакет-ответ";
                        break;
                    case PackageType.PSO:
                        SelectedTabIndex = 0;
                        RequestTitle = "Пакет \"Приёмо-сдаточная опись\"";
                        ResponseTitle = "Пакет-ответ";
                        if (pack.Elements != null)
                        {
                            // Only the first element that carries an XmlPSO supplies the header
                            // lines; if none does, PsoInfo1 and PsoInfo2 keep "---" while the case
                            // list is still built.
                            var pso = pack.Elements.FirstOrDefault(x => x.XmlPSO != null)?.XmlPSO;
                            if (pso != null)
                            {
                                PsoInfo1 = $"ПСО № {pso.NumberIndex} за {pso.Year} год. " +
                                    $"Признак хранения: {pso.StoreAttribute.GetCaption()}. " +
                                    $"XML документ для ПСО от {pso.CREATE_DATE}";
                                PsoInfo2 = $"Подразделение: {pso.DepName}";
                            }
                            PsoContainerTitle = "Список дел:";
                            var delos = pack.Elements.Where(x => x.XmlDelo != null).ToList();
                            // Cases are listed by their position in the inventory, so elements
                            // with IndexInInventory 3, 1, 2 appear as 1, 2, 3; each sub item keeps
                            // the case's XmlDelo.Id.
                            foreach (var item in delos.OrderBy(x => x.XmlDelo.IndexInInventory))
                            {
                                var c1 = $"{item.XmlDelo.IndexInInventory}. " +
                                  $"Дело № {item.XmlDelo.NumberIndex}. " +
                                  $"Год начала: {item.XmlDelo.OpenTs.Year}. " +
                                  $"Год закрытия: {item.XmlDelo.ClosedTs.Year}.";
                                var c2 = $"Заголовок: {item.XmlDelo.Title}.";
                                PackElements.Add(new SentPacketSubItem(SentPacketSubItemKind.PsoChildDelo, item.XmlDelo.Id, c1, c2));
                            }
                        }
                        OnPropertyChanged(nameof(PackElements));
                        break;
                    case PackageType.InnerInventory:
                        SelectedTabIndex = 1;
                        RequestTitle = "Пакет \"Внутренние описи\"";
                        ResponseTitle = "Пакет-ответ";
                        VoContainerTitle = "Список внутренних описей для дел:";
                        if (pack.Elements != null)
                        {
                            foreach (var elemII in pack.Elements.Where(x => x.XmlInnInv != null))
                            {
                                // One query per inner-inventory element finds the case whose
                                // XmlInInv has the same Id; elements with no matching case are
                                // skipped without a message.
                                var deloXI = db.DELO_XML_ITEMS.FirstOrDefault(x => x.XmlInInv != null && x.XmlInInv.Id == elemII.XmlInnInv.Id);
                                if (deloXI != null)
                                {
                                    var c1 = $"{deloXI.IndexInInventory}. " +
                                       $"Дело № {deloXI.NumberIndex}. " +
                                       $"Год начала: {deloXI.OpenTs.Year}. " +
                                       $"Год закрытия: {deloXI.ClosedTs.Year}. " +
                                       $"ВО от {deloXI.XmlInInv.CREATE_DATE}";
                                    var c2 = $"Заголовок: {deloXI.Title}.";
                                    // This sub item carries the inner inventory's Id, not the
                                    // case's, unlike the PSO branch.
                                    PackElements.Add(new SentPacketSubItem(SentPacketSubItemKind.InnerInvInDelo, elemII.XmlInnInv.Id, c1, c2));
                                }
                            }
                        }
                        OnPropertyChanged(nameof(PackElements));
                        break;
                    case PackageType.DOC:
                        SelectedTabIndex = 2;
                        RequestTitle = $"Пакет \"Документы\"";
                        ResponseTitle = "Пакет-ответ";
                        // Looks up the first element linked to this package through SentPackage.Id
                        // instead of using pack.Elements.
                        var elem = db.WEB_SENT_PACKAGES_ELEMENTS.FirstOrDefault(x => x.SentPackage != null && x.SentPackage.Id == pack.Id);
                        if (elem == null)
                        {
                            // With no element the DOC fields keep their placeholders and _rkIsn
                            // stays null, so OpenRk later reports that nothing is available.
                            DialogFactory.ShowError("Пакет не отправлялся.");
                            break;
                        }
                        // Setting this value is what lets OpenRk go past its info dialog.
                        _rkIsn = elem.XmlDoc.SedIsn;
                        EDocInfo = $"Документ № {elem.XmlDoc.IdentificationCode} от {elem.XmlDoc.CreateTs.ToShortDateString()} " +
                            $"(Порядковый номер в ВО: {elem.XmlDoc.NumberInKeeping})";
                        EDocTitle = $"Заголовок: {elem.XmlDoc.Title}";
                        EDocDeloInfo = $"Включён в дело № {elem.XmlDelo.NumberIndex}. " +
                           $"Год начала: {elem.XmlDelo.OpenTs.Year}. " +
                           $"Год закрытия: {elem.XmlDelo.ClosedTs.Year}.";
                        EDocDeloTitle = $"Заголовок: {elem.XmlDelo.Title}";
                        EdContainerTitle = "Список файлов:";
                        // Files are listed by DocumentHashNumber; each sub item receives the
                        // parent document's SedIsn, so all files of one document share the same
                        // id.
                        foreach (var docFile in elem.XmlDoc.DocFiles.OrderBy(x=>x.DocumentHashNumber))
                        {
                            var c1 = $"{docFile.DocumentHashNumber}. {docFile.Name}.";
                            var c2 = $"Объём, байт: {docFile.Volume}.";
                            PackElements.Add(new SentPacketSubItem(SentPacketSubItemKind.DocFile, elem.XmlDoc.SedIsn, c1, c2));
                        }
                        OnPropertyChanged(nameof(PackElements));
                        break;
                    case PackageType.ENDING_PSO:
                        SelectedTabIndex = 3;
                        RequestTitle = "Пакет \"Признак окончания передачи данных по ПСО\"";
                        ResponseTitle = "Пакет-ответ";
                        // ENDING_PSO and PSO_STATUS read the inventory from pack.Pso directly and
                        // add nothing to PackElements.
                        EndPsoTitle = $"ПСО № {pack.Pso.NumberIndex} за {pack.Pso.Year} год. " +
                            $"Признак хранения: {pack.Pso.StoreAttribute.GetCaption()}.";
                        EndPsoDep = $"Подразделение: {pack.Pso.DepName}";
                        break;
                    case PackageType.PSO_STATUS:
                        SelectedTabIndex = 4;
                        RequestTitle = "Пакет \"Статус ПСО\"";
                        ResponseTitle = "Пакет-ответ";
                        StatusPsoTitle = $"ПСО № {pack.Pso.NumberIndex} за {pack.Pso.Year} год. " +
                            $"Признак хранения: {pack.Pso.StoreAttribute.GetCaption()}.";
                        StatusPsoDep = $"Подразделение: {pack.Pso.DepName}";
                        StatusPsoResult = $"Статус ПСО в АИС: {pack.Pso.Status.GetCaption()}.";
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Decodes the stored request body as UTF-8 and tries to parse it as XML. On success the
        /// document is saved to a new GUID-named .xml file in the temp folder. If parsing fails,
        /// the user is warned and the raw text is written to the same name with ".txt" appended,
        /// for example "&lt;guid&gt;.xml.txt". The saved file is then opened with the program
        /// Windows associates with its extension.
        /// </summary>
        void OpenRequestXml()
        {
            try
            {
                string tmpName = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xml");
                using (var db = new IPOContextA())
                {
                    var pack = db.WEB_SENT_PACKAGES.FirstOrDefault(x => x.Id == _packetId);
                    var xmlString = Encoding.UTF8.GetString(pack.PackageBody.Data);
                    // Only parsing and saving sit inside this inner try, so a non-XML body falls
                    // back to text, while a failing database lookup goes to the outer catch.
                    try // Если пакет не является xml-документом, то сохранить, как обычный текст
                    {
                        var xml = new XmlDocument();
                        xml.LoadXml(xmlString);
                        xml.Save(tmpName);
                    }
                    catch (Exception ex)
                    {
                        DialogFactory.ShowWarning("Ошибка при преобразовании в xml:\r\n" +
                           $"{ex.GetRootMessage()}\r\n\r\nДанные сохранены как обычный текст.");
                        tmpName += ".txt";
                        File.WriteAllText(tmpName, xmlString);
                    }
                }
                // Process.Start runs only when a file was actually written.
                if (File.Exists(tmpName))
                    Process.Start(tmpName);
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.GetRootMessage());
            }
        }

        /// <summary>
        /// Saves the stored XML file of the first element that carries an XmlPSO and opens it. A
        /// packet without such an element does nothing and shows nothing. Unlike OpenRequestXml,
        /// content that fails to parse has no text fallback and ends in the error dialog.
        /// </summary>
        void OpenPsoXml()
        {
            try
            {
                string tmpName = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xml");
                using (var db = new IPOContextA())
                {
                    var pack = db.WEB_SENT_PACKAGES.FirstOrDefault(x => x.Id == _packetId);
                    if (pack.Elements != null)
                    {
                        var pso = pack.Elements.FirstOrDefault(x => x.XmlPSO != null)?.XmlPSO;
                        if (pso != null)
                        {
                            var doc = new XmlDocument();
                            doc.LoadXml(Encoding.UTF8.GetString(pso.IpoFile.FileContent.Content));
                            doc.Save(tmpName);
                            if (File.Exists(tmpName))
                                Process.Start(tmpName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.GetRootMessage());
            }
        }

        /// <summary>
        /// Works like OpenPsoXml but takes the GeneratedIpoFile of the first element that carries
        /// an XmlDoc.
        /// </summary>
        void OpenDocEdXml()
        {
            try
            {
                string tmpName = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xml");
                using (var db = new IPOContextA())
                {
                    var pack = db.WEB_SENT_PACKAGES.FirstOrDefault(x => x.Id == _packetId);
                    if (pack.Elements != null)
                    {
                        var doc = pack.Elements.FirstOrDefault(x => x.XmlDoc != null)?.XmlDoc;
                        if (doc != null)
                        {
                            var xmlDoc = new XmlDocument();
                            xmlDoc.LoadXml(Encoding.UTF8.GetString(doc.GeneratedIpoFile.FileContent.Content));
                            xmlDoc.Save(tmpName);
                            if (File.Exists(tmpName))
                                Process.Start(tmpName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.GetRootMessage());
            }
        }

        /// <summary>
        /// Opens the received response linked to this packet, using _responseId from LoadInfo. When
        /// no row matches, the user is told that no response was received. A body that contains
        /// "Content-Type:" in any letter case is written unparsed, because it is not a bare XML
        /// document. Any other body is parsed and saved as XML, so malformed XML ends in the error
        /// dialog.
        /// </summary>
        void OpenResponseXml()
        {
            try
            {
                string tmpName = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xml");
                using (var db = new IPOContextA())
                {
                    var pack = db.WEB_RECEIVED_PACKAGES.FirstOrDefault(x => x.Id == _responseId);
                    if (pack == null)
                    {
                        DialogFactory.ShowInfo("Ответ не был получен");
                        return;
                    }
                    var xmlString = Encoding.UTF8.GetString(pack.PackageBody.Data);
                    if (xmlString.ContainsIgnoreCase("Content-Type:"))
                    {
                        // The raw text still goes into the file with the .xml extension, so it
                        // opens in the same program as the parsed case.
                        File.WriteAllText(tmpName, xmlString);
                    }
                    else
                    {
                        var resp = new XmlDocument();
                        resp.LoadXml(xmlString);
                        resp.Save(tmpName);
                    }
                }
                if (File.Exists(tmpName))
                    Process.Start(tmpName);
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError(ex.GetRootMessage());
            }
        }

        /// <summary>
        /// Depends only on _rkIsn, which is set only by the DOC branch of LoadInfo. Without it the
        /// user gets an info dialog.
        /// </summary>
        void OpenRk()
        {
            if (_rkIsn.HasValue)
            {
                EdMessageBox.ShowWarning("Переписать на IDeloProvider");
            }
            else
                DialogFactory.ShowInfo("Ответ не был получен.");
        }
    }
}
