/*
 * Shows the details of one sent web package, read from the database by its id. InitVM stores the
 * id and runs LoadInfo, which loads the package and keeps the id of its linked received package.
 * LoadInfo also sets the window title, then picks a tab by package type and fills the text
 * properties and the PackElements list. Each open command reopens the database using the stored
 * ids, writes the request, response, PSO or document XML to a new temp file and passes it to
 * Process.Start. InitVM must therefore run before any command, and OpenRk depends on _rkIsn, which
 * only the eo branch of LoadInfo sets.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using EdDelo;
using EdExtensions;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.WebService.IntegraService;
using SolteTia.CommonUI;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public sealed class SentPacketInfoWindowViewModel : BaseViewModel
    {
        /// <summary>
        /// Key of the row in WEB_SENT_PACKAGES, set by InitVM. LoadInfo, OpenRequestXml, OpenPsoXml
        /// and OpenDocEdXml each look this row up again by it.
        /// </summary>
        private int _packetId;
        /// <summary>
        /// Id of the linked received package, or null when the sent package has none;
        /// OpenResponseXml searches WEB_RECEIVED_PACKAGES by it.
        /// </summary>
        private int? _responseId;
        /// <summary>
        /// SedIsn of the sent document, filled only for eo packages; while it is null, OpenRk shows
        /// a message instead of calling EosLogic.ViewRc.
        /// </summary>
        private int? _rkIsn;

        public SentPacketInfoWindowViewModel()
        {
            // Each command calls a private handler with no argument. Every handler except OpenRk
            // catches its own exceptions and shows them in a dialog.
            OpenRequestXmlCommand = new RelayCommand(() => OpenRequestXml());
            OpenResponseXmlCommand = new RelayCommand(() => OpenResponseXml());
            OpenPsoXmlCommand = new RelayCommand(() => OpenPsoXml());
            OpenDocEdXmlCommand = new RelayCommand(() => OpenDocEdXml());
            OpenRkCommand = new RelayCommand(() => OpenRk());

            // Created once here and only appended to by LoadInfo, so rows from a second InitVM
            // call would be added after the existing ones.
            PackElements = new ObservableCollection<SentPacketSubItem>();
        }

        #region Свойства основные

        /// <summary>
        /// Placeholder until LoadInfo finds the package and replaces it with the prefix plus the
        /// upper-cased PacketId.
        /// </summary>
        private string _winTitle = "Пакет: ---";
        public string WinTitle
        {
            get { return _winTitle; }
            set { SetPropertyCustom(ref _winTitle, value); }
        }

        private string _requestTitle = "RequestTitle";
        public string RequestTitle
        {
            get { return _requestTitle; }
            set { SetPropertyCustom(ref _requestTitle, value); }
        }

        private string _responseTitle = "ResponseTitle";
        public string ResponseTitle
        {
            get { return _responseTitle; }
            set { SetPropertyCustom(ref _responseTitle, value); }
        }

        /// <summary>
        /// Tab chosen per package type in LoadInfo: 0 acceptance inventory, 1 inner inventory, 2
        /// eo, 3 transfer completed, 4 КодСоответствиеПФ, 5 registration. Other types and a missing
        /// package leave 0.
        /// </summary>
        private int _selectedTabIndex = 0;
        public int SelectedTabIndex
        {
            get { return _selectedTabIndex; }
            set { SetPropertyCustom(ref _selectedTabIndex, value); }
        }

        /// <summary>
        /// PSO header lines for the acceptance inventory tab. They keep the placeholder when no
        /// element carries XmlPSO.
        /// </summary>
        private string _psoInfo1 = "---";
        public string PsoInfo1
        {
            get { return _psoInfo1; }
            set { SetPropertyCustom(ref _psoInfo1, value); }
        }

        private string _psoInfo2 = "---";
        public string PsoInfo2
        {
            get { return _psoInfo2; }
            set { SetPropertyCustom(ref _psoInfo2, value); }
        }

        private string _psoContainerTitle = "---";
        public string PsoContainerTitle
        {
            get { return _psoContainerTitle; }
            set { SetPropertyCustom(ref _psoContainerTitle, value); }
        }

        /// <summary>
        /// Rows for the active tab: dossiers (pso kind), inner inventories (vo kind) or document
        /// files (doc kind), each built from a title line and an info line.
        /// </summary>
        public ObservableCollection<SentPacketSubItem> PackElements { get; set; }

        private string _voContainerTitle = "---";
        public string VoContainerTitle
        {
            get { return _voContainerTitle; }
            set { SetPropertyCustom(ref _voContainerTitle, value); }
        }

        private string _edocInfo = "---";
        public string EDocInfo
        {
            get { return _edocInfo; }
            set { SetPropertyCustom(ref _edocInfo, value); }
        }

        private string _edocTitle = "---";
        public string EDocTitle
        {
            get { return _edocTitle; }
            set { SetPropertyCustom(ref _edocTitle, value); }
        }

        private string _edocDeloInfo = "---";
        public string EDocDeloInfo
        {
            get { return _edocDeloInfo; }
            set { SetPropertyCustom(ref _edocDeloInfo, value); }
        }

        private string _edocDeloTitle = "---";
        public string EDocDeloTitle
        {
            get { return _edocDeloTitle; }
            set { SetPropertyCustom(ref _edocDeloTitle, value); }
        }

        private string _edContainerTitle = "---";
        public string EdContainerTitle
        {
            get { return _edContainerTitle; }
            set { SetPropertyCustom(ref _edContainerTitle, value); }
        }

        private string _endPsoTitle = "---";
        public string EndPsoTitle
        {
            get { return _endPsoTitle; }
            set { SetPropertyCustom(ref _endPsoTitle, value); }
        }

        private string _endPsoDep = "---";
        public string EndPsoDep
        {
            get { return _endPsoDep; }
            set { SetPropertyCustom(ref _endPsoDep, value); }
        }

        private string _statusPsoTitle = "---";
        public string StatusPsoTitle
        {
            get { return _statusPsoTitle; }
            set { SetPropertyCustom(ref _statusPsoTitle, value); }
        }

        private string _statusPsoDep = "---";
        public string StatusPsoDep
        {
            get { return _statusPsoDep; }
            set { SetPropertyCustom(ref _statusPsoDep, value); }
        }

        private string _statusPsoResult = "---";
        public string StatusPsoResult
        {
            get { return _statusPsoResult; }
            set { SetPropertyCustom(ref _statusPsoResult, value); }
        }


        #endregion

        #region Команды

        /// <summary>
        /// Assigned once in the constructor and getter-only, so these instances never change after
        /// construction.
        /// </summary>
        public System.Windows.Input.ICommand OpenRequestXmlCommand { get; }
        public System.Windows.Input.ICommand OpenResponseXmlCommand { get; }
        public System.Windows.Input.ICommand OpenPsoXmlCommand { get; }
        public System.Windows.Input.ICommand OpenDocEdXmlCommand { get; }
        public System.Windows.Input.ICommand OpenRkCommand { get; }

        #endregion

        #region ИнитЬВьэ

        /// <summary>
        /// Must be called before the commands are used. Any exception from LoadInfo is shown as an
        /// error message, and properties set before the failure keep their values.
        /// </summary>
        public void InitVM(int packetId)
        {
            _packetId = packetId;
            try
            {
                LoadInfo();
            }
            catch (Exception e)
            {
                DialogFactory.ShowError(e.Message);
            }
        }

        private void LoadInfo()
        {
            // Every navigation property of the package is read inside this block, before the
            // context is disposed.
            using (var db = new IPOContext(1))
            {
                // A missing package returns without an error and leaves every placeholder in
                // place, with tab 0 selected.
                var pack = db.WEB_SENT_PACKAGES.FirstOrDefault(x => x.Id == _packetId);
                if (pack == null)
                    return;

                // Null when no received package is linked.
                _responseId = pack.ReceivedPackage?.Id;
                WinTitle = "Пакет: " + pack.PacketId.ToString().ToUpper();

                switch (pack.PackType)
                {
                    case PackageType.ПакетРегистрации:
                        {
                            SelectedTabIndex = 5;
                            // Registration packages only set the titles and tab 5; no details are
                            // loaded.
                            RequestTitle = "Пакет \"Регистрация\"";
                            ResponseTitle = "Пакет-ответ";
                            break;
                        }
                    case PackageType.saveAcceptanceInventory:
                        {
                            SelectedTabIndex = 0;
                            RequestTitle = "Пакет \"Приёмо-сдаточная опись\"";
                            ResponseTitle = "Пакет-ответ";
                            if (pack.Elements != null)
                            {
                                // The PSO header comes from the first element that has XmlPSO;
                                // later ones are ignored.
                                var psoXml = pack.Elements.FirstOrDefault(x => x.XmlPSO != null)?.XmlPSO;
                                if (psoXml != null)
                                {
                                    PsoInfo1 = string.Format("ПСО № {0} за {1} год. Признак хранения: {2}. XML документ для ПСО от {3}",
                                        psoXml.NumberIndex, psoXml.Year, psoXml.StoreAttribute.GetDescription(), psoXml.CREATE_DATE);
                                    PsoInfo2 = "Подразделение: " + psoXml.DepName;
                                }

                                PsoContainerTitle = "Список дел:";
                                // Only elements with a dossier become rows, sorted by their
                                // position in the inventory, so indexes 3, 1, 2 are listed as 1,
                                // 2, 3. Each row stores the dossier's Id.
                                var elems = pack.Elements.Where(x => x.XmlDelo != null).ToList();
                                foreach (var elem in elems.OrderBy(x=>x.XmlDelo.IndexInInventory))
                                {
                                    string title = string.Format("{0}. Дело № {1}. Год начала: {2}. Год закрытия: {3}.",
                                        elem.XmlDelo.IndexInInventory, elem.XmlDelo.NumberIndex, elem.XmlDelo.OpenTs.Year, elem.XmlDelo.ClosedTs.Year);
                                    string info = "Заголовок: " + elem.XmlDelo.Title + ".";
                                    PackElements.Add(new SentPacketSubItem(SentPacketSubItemKind.pso, elem.XmlDelo.Id, title, info));
                                }
                            }

                            // Raised even when Elements is null and no rows were added.
                            OnPropertyChanged("PackElements");
                            break;
                        }
                    case PackageType.saveInnerInventory:
                        {
                            SelectedTabIndex = 1;
                            RequestTitle = "Пакет \"Внутренние описи\"";
                            ResponseTitle = "Пакет-ответ";
                            VoContainerTitle = "Список внутренних описей для дел:";
                            if (pack.Elements != null)
                            {
                                // For each element with an inner inventory, the dossier is looked
                                // up separately as the first DELO_XML_ITEMS row whose XmlInInv has
                                // the same Id. Elements without such a dossier produce no row.
                                foreach (var elemII in pack.Elements.Where(x => x.XmlInnInv != null))
                                {
                                    var delo = db.DELO_XML_ITEMS.FirstOrDefault(x => x.XmlInInv != null && x.XmlInInv.Id == elemII.XmlInnInv.Id);
                                    if(delo!=null)
                                    {
                                        string title = string.Format("{0}. Дело № {1}. Год начала: {2}. Год закрытия: {3}. ВО от {4}",
                                            delo.IndexInInventory, delo.NumberIndex, delo.OpenTs.Year, delo.ClosedTs.Year, delo.XmlInInv.CREATE_DATE);
                                        string info = "Заголовок: " + delo.Title + ".";
                                        // Unlike the acceptance inventory branch, this row keeps
                                        // the inner inventory's Id, not the dossier's.
                                        PackElements.Add(new SentPacketSubItem(SentPacketSubItemKind.vo, elemII.XmlInnInv.Id, title, info));
                                    }
                                }
                            }

                            OnPropertyChanged("PackElements");
                            break;
                        }
                    case PackageType.eo:
                        {
                            SelectedTabIndex = 2;
                            RequestTitle = "Пакет \"Документы\"";
                            ResponseTitle = "Пакет-ответ";
                            // The element is queried from WEB_SENT_PACKAGES_ELEMENTS by its
                            // SentPackage link rather than taken from pack.Elements, and only the
                            // first match is used.
                            var elem = db.WEB_SENT_PACKAGES_ELEMENTS.FirstOrDefault(x => x.SentPackage != null && x.SentPackage.Id == pack.Id);
                            if (elem == null)
                            {
                                // With no element, the tab stays selected with its placeholders,
                                // _rkIsn stays null and no PackElements change is raised.
                                DialogFactory.ShowError("Пакет не отправлялся.");
                                break;
                            }

                            // This is the only place _rkIsn is set, and OpenRk passes this value
                            // to EosLogic.ViewRc.
                            _rkIsn = elem.XmlDoc.SedIsn;
                            EDocInfo = string.Format("Документ № {0} от {1} (Порядковый номер в ВО: {2})", elem.XmlDoc.IdentificationCode, elem.XmlDoc.CreateTs.ToShortDateString(), elem.XmlDoc.NumberInKeeping);
                            EDocTitle = "Заголовок: " + elem.XmlDoc.Title;
                            EDocDeloInfo = string.Format("Включён в дело № {0}. Год начала: {1}. Год закрытия: {2}.", elem.XmlDelo.NumberIndex, elem.XmlDelo.OpenTs.Year, elem.XmlDelo.ClosedTs.Year);
                            EDocDeloTitle = "Заголовок: " + elem.XmlDelo.Title;
                            EdContainerTitle = "Список файлов:";
                            // Files are listed by DocumentHashNumber. Every row carries the
                            // document's SedIsn rather than a per-file id, so all rows of one
                            // package share the same id.
                            foreach (var item in elem.XmlDoc.DocFiles.OrderBy(x=>x.DocumentHashNumber))
                            {
                                string title = string.Format("{0}. {1}.",item.DocumentHashNumber, item.Name);
                                string info = string.Format("Объём, байт: {0}.",item.Volume);
                                PackElements.Add(new SentPacketSubItem(SentPacketSubItemKind.doc, elem.XmlDoc.SedIsn, title, info));
                            }

                            OnPropertyChanged("PackElements");
                            break;
                        }
                    case PackageType.inventoryTransferCompleted:
                        {
                            // This case and the next read pack.Pso directly and fill only text
                            // fields; PackElements is left untouched.
                            SelectedTabIndex = 3;
                            RequestTitle = "Пакет \"Признак окончания передачи данных по ПСО\"";
                            ResponseTitle = "Пакет-ответ";
                            EndPsoTitle = string.Format("ПСО № {0} за {1} год. Признак хранения: {2}.",
                                pack.Pso.NumberIndex, pack.Pso.Year, pack.Pso.StoreAttribute.GetDescription());
                            EndPsoDep = "Подразделение: " + pack.Pso.DepName;
                            break;
                        }
                    case PackageType.КодСоответствиеПФ:
                        {
                            SelectedTabIndex = 4;
                            RequestTitle = "Пакет \"Статус ПСО\"";
                            ResponseTitle = "Пакет-ответ";
                            StatusPsoTitle = string.Format("ПСО № {0} за {1} год. Признак хранения: {2}.",
                                pack.Pso.NumberIndex, pack.Pso.Year, pack.Pso.StoreAttribute.GetDescription());
                            StatusPsoDep = "Подразделение: " + pack.Pso.DepName;
                            // The status line uses the description of the PSO status stored in the
                            // database, not anything from the response package.
                            StatusPsoResult = "Статус ПСО в АИС: " + pack.Pso.Status.GetDescription() + ".";
                            break;
                        }
                }
            }
        }

        #endregion

        #region Методы

        /// <summary>
        /// Writes the sent package body to a temp file named by a new Guid. The body is re-saved
        /// through XmlDocument when it parses and written as plain text otherwise, and the file is
        /// then opened.
        /// </summary>
        private void OpenRequestXml()
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), string.Format("{0}.xml", Guid.NewGuid()));
                using (var db = new IPOContext(1))
                {
                    var item = db.WEB_SENT_PACKAGES.FirstOrDefault(x=>x.Id==_packetId);
                    // The body bytes are decoded as UTF-8 whatever encoding the XML declares.
                    string xmlStr = Encoding.UTF8.GetString(item.PackageBody.Data);

                    try
                    {
                        var doc = new XmlDocument();
                        doc.LoadXml(xmlStr);
                        doc.Save(path);
                    }
                    catch (Exception e)
                    {
                        DialogFactory.ShowWarning("Ошибка при преобразовании в xml:\r\n" + e.Message + "\r\n\r\nДанные сохранены как обычный текст.");
                        // Appending .txt gives a name like <guid>.xml.txt, so raw text is not
                        // saved under an .xml name. The Exists check below then finds this file.
                        path += ".txt";
                        File.WriteAllText(path, xmlStr);
                    }
                }

                // The file is passed to Process.Start by its path. Any failure here or in the
                // database lookup goes to the outer catch.
                if (System.IO.File.Exists(path))
                    System.Diagnostics.Process.Start(path);
            }
            catch (Exception e)
            {
                DialogFactory.ShowError(e.Message);
            }
        }

        /// <summary>
        /// Parses the PSO XML file of the first element with XmlPSO and opens a temp copy. There is
        /// no plain-text fallback, so a parse error reaches the outer catch, and a package without
        /// a PSO does nothing.
        /// </summary>
        private void OpenPsoXml()
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), string.Format("{0}.xml", Guid.NewGuid()));
                using (var db = new IPOContext(1))
                {
                    var item = db.WEB_SENT_PACKAGES.FirstOrDefault(x => x.Id == _packetId);
                    if (item.Elements != null)
                    {
                        var psoXml = item.Elements.FirstOrDefault(x => x.XmlPSO != null)?.XmlPSO;
                        if (psoXml != null)
                        {
                            var doc = new XmlDocument();
                            doc.LoadXml(Encoding.UTF8.GetString(psoXml.IpoFile.FileContent.Content));
                            doc.Save(path);

                            if (File.Exists(path))
                                System.Diagnostics.Process.Start(path);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DialogFactory.ShowError(e.Message);
            }
        }

        /// <summary>
        /// Same flow as OpenPsoXml, but it uses the first element with XmlDoc and reads the content
        /// of its GeneratedIpoFile.
        /// </summary>
        private void OpenDocEdXml()
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), string.Format("{0}.xml", Guid.NewGuid()));
                using (var db = new IPOContext(1))
                {
                    var item = db.WEB_SENT_PACKAGES.FirstOrDefault(x => x.Id == _packetId);
                    if (item.Elements != null)
                    {
                        var docXml = item.Elements.FirstOrDefault(x => x.XmlDoc != null)?.XmlDoc;
                        if (docXml != null)
                        {
                            var doc = new XmlDocument();
                            doc.LoadXml(Encoding.UTF8.GetString(docXml.GeneratedIpoFile.FileContent.Content));
                            doc.Save(path);

                            if (File.Exists(path))
                                System.Diagnostics.Process.Start(path);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                DialogFactory.ShowError(e.Message);
            }
        }

        /// <summary>
        /// Writes the linked received package body to a temp file and opens it. If no received
        /// package matches _responseId, an info message is shown and no file is written.
        /// </summary>
        private void OpenResponseXml()
        {
            try
            {
                string path = Path.Combine(Path.GetTempPath(), string.Format("{0}.xml", Guid.NewGuid()));
                using (var db = new IPOContext(1))
                {
                    var item = db.WEB_RECEIVED_PACKAGES.FirstOrDefault(x => x.Id == _responseId);
                    if (item == null)
                    {
                        DialogFactory.ShowInfo("Ответ не был получен");
                        return;
                    }

                    string xmlStr = Encoding.UTF8.GetString(item.PackageBody.Data);
                    // A body containing a Content-Type header, checked ignoring case, would not
                    // load as XML, so it is written unchanged, still under the .xml name. Any
                    // other body must parse, or the error goes to the outer catch.
                    if (xmlStr.ContainsIgnoreCase("Content-Type:"))
                    {
                        File.WriteAllText(path, xmlStr);
                    }
                    else
                    {
                        var doc = new XmlDocument();
                        doc.LoadXml(xmlStr);
                        doc.Save(path);
                    }
                }

                if (File.Exists(path))
                    System.Diagnostics.Process.Start(path);
            }
            catch (Exception e)
            {
                DialogFactory.ShowError(e.Message);
            }
        }

        /// <summary>
        /// Passes the stored SedIsn to EosLogic.ViewRc. For package types other than eo, _rkIsn is
        /// null and only the info message appears. This method has no try/catch, so errors from
        /// ViewRc are not turned into a dialog here.
        /// </summary>
        private void OpenRk()
        {
            if (_rkIsn.HasValue)
                EosLogic.ViewRc(_rkIsn.Value);
            else
                DialogFactory.ShowInfo("Ответ не был получен.");
        }

        #endregion
    }
}
