using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using EdCryptoW;
using EdCryptoW.CryptAPI.Avest;
using EdDelo;
using EdExtensions;
using MELVILIA.AIS.App.CustomExceptions;
using MELVILIA.AIS.App.Logic;
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.TelleNor;
using SolteTia;
using SolteTia.Loggers;
using SolteTia.CommonUI;
using SolteTia.Enums;
using Ookii.Dialogs.Wpf;

namespace MELVILIA.AIS.App
{
    /// <summary>
    /// Every method is static and the class has no fields. Data passes between steps through
    /// parameters, through the DOC_XML_ITEM objects being built, and through files in
    /// AppFolders.Folder_TEMP.
    /// </summary>
    public static class InnInvCreator
    {
        #region Public method
        /// <summary>
        /// Инициализация и запуск формирования описи
        /// </summary>
        /// <param name="depModel"></param>
        /// <param name="deloList"></param>
        /// <param name="iiCreateParams"></param>
        public static void Create(
            DepartmentModel depModel,
            List<NomenclDeloModel> deloList,
            InnInvCreationParamsVM iiCreateParams)
        {
            // Runs on the caller's thread. The window is shown and activated before the worker
            // starts, and the call returns as soon as RunWorkerAsync has queued the work, without
            // waiting for any case.
            var win = new InnInvCreationProgressWindow();
            var winVm = (InnInvCreationProgressWindowVM)win.DataContext;
            win.Show();
            win.Activate();
            // All case processing happens on the worker. The view model and the window are passed
            // in so that worker_DoWork can report into them.
            var bw = new BackgroundWorker
            {
                WorkerReportsProgress = true
            };
            bw.DoWork += worker_DoWork;
            // The array order is department, cases, parameters, view model, window. worker_DoWork
            // unpacks it by position and casts each item, so reordering either side breaks those
            // casts.
            bw.RunWorkerAsync(new object[] { depModel, deloList, iiCreateParams, winVm, win });
        }
        #endregion
        #region Private methods
        /// <summary>
        /// Processes the cases in sequence. The success path adds to SuccesFormed, and each
        /// rejection or failure path below adds to NotFormed; both totals feed the closing summary.
        /// </summary>
        private static void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var args = (object[])e.Argument;
            var depModel = (DepartmentModel)args[0];
            var deloList = (List<NomenclDeloModel>)args[1];
            var createParams = (InnInvCreationParamsVM)args[2];
            var winVm = (InnInvCreationProgressWindowVM)args[3];
            var win = (InnInvCreationProgressWindow)args[4];
            // DelosCount is set once from the full list so the window can show it from the start.
            // CanCloseWindow stays false until it is set back to true after the summary at the
            // end.
            winVm.DelosCount = deloList.Count;
            win.CanCloseWindow = false;

            // The log header records the user, version, case count and every creation option
            // before any case is touched. Each case section in the log can then be read against
            // those settings.
            WriteHeaderToLog(createParams, deloList.Count);

            foreach (var delo in deloList)
            {
                // message holds the progress line currently shown for this case. Each later stage
                // passes it to DeleteMessage and replaces it with that stage's line.
                var message = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Идет проверка дела", ProgressMessageKind.Loading, OperationKind.ПроверкаДела);
                winVm.AddMessage(message);
                // status begins as the forming status. After validation it is replaced with the
                // status stored in DELO_LIST_ITEMS, which the catch blocks write back; a failure
                // before that read writes back this initial value. checkInCreated is declared
                // outside the try so that the finally block can read it.
                var status = DeloItemStatusKind.ИдетФормXmlДляВнОписи;
                var checkInCreated = false;

                try
                {
                    #region Для каждого дела

                    InnInvLogger.Instance.Write("====================================================================================");
                    InnInvLogger.Instance.Write("Дело " + delo.Index + " «" + delo.CLASSIF_NAME + "»: ");
                    InnInvLogger.Instance.Write("Проверка дела:");
                    // CounterForFormingInnInv counts cases that have been started, including ones
                    // rejected just below.
                    winVm.CounterForFormingInnInv++;
                    // One context serves the whole case. CheckType and CheckClass resolve their
                    // dictionary rows through it, and the inventory, case row and files are saved
                    // through it inside the transaction further down.
                    using (var db = new IPOContext())
                    {
                        #region Проверка дела

                        var errors = new List<ProgressMessage>();

                        // IsDeloHaveErrors runs all the case checks and collects every failure in
                        // errors rather than stopping at the first, so the window shows all of
                        // them together. It may also have taken the check-in.
                        if (IsDeloHaveErrors(delo, depModel, errors, createParams, out checkInCreated))
                        {
                            // дело не прошло проверку - пишем ошибки в журнал и в лог-файл и переходим к следующему
                            winVm.NotFormed += 1;
                            winVm.DeleteMessage(message);
                            foreach (var error in errors)
                            {
                                winVm.AddMessage(error);
                                InnInvLogger.Instance.Write(error.Message);
                            }

                            InnInvLogger.Instance.Write("Опись не сформирована");
                            message = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                "Опись не сформирована", ProgressMessageKind.Error, OperationKind.ФормированиеОписи);
                            winVm.AddMessage(message);
                            // A case rejected here has not had its status changed yet, so no
                            // ChangeDeloStatus call is needed before moving on.
                            continue;
                        }
                        winVm.DeleteMessage(message);
                        message = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                             "Проверка дела успешно завершена", ProgressMessageKind.Complete, OperationKind.ПроверкаДела);
                        winVm.AddMessage(message);
                        InnInvLogger.Instance.Write("Проверка дела успешно завершена");

                        // Reads the current status before marking the case as being formed;
                        // FirstOrDefault returns the enum default when the case has no row yet.
                        // ChangeDeloStatus saves through its own context, so the new status is
                        // visible at once and is not part of the later transaction. For a case
                        // without a row it changes nothing.
                        status = db.DELO_LIST_ITEMS.Where(x => x.ISN == delo.ISN_LCLASSIF).Select(y => y.Status).FirstOrDefault();
                        ChangeDeloStatus(delo.ISN_LCLASSIF, DeloItemStatusKind.ИдетФормXmlДляВнОписи);

                        #endregion

                        #region Формирование описи дела

                        message = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                             "Идет подготовка документов дела", ProgressMessageKind.None, OperationKind.ПодготовкаДокументов);
                        winVm.AddMessage(message);
                        // The async query runs on a thread-pool task and the synchronous worker
                        // blocks on it. GetAwaiter().GetResult() rethrows the query's own
                        // exception rather than an AggregateException, so the catches below
                        // receive it directly.
                        var documents = Task.Run(() => SqlQueriesCustom.GetDocRCsByNomenclIsnAsync(delo.ISN_LCLASSIF)).GetAwaiter().GetResult();
                        // Each card must appear once. Grouping by Isn finds cards that the case
                        // query returned more than once, and the first such Isn aborts the case.
                        // Example: two rows with Isn 42, numbered 7 and 7a, produce a message
                        // listing "№7 от <date>; №7a от <date>". This plain Exception is handled
                        // by the general catch at the end of the loop.
                        var groupedByIsnDocuments = documents.GroupBy(x => x.Isn).ToList();

                        if (groupedByIsnDocuments.Any(x => x.Count()>1))
                        {
                            var docIsn = groupedByIsnDocuments.Where(x => x.Count() > 1).FirstOrDefault().Key;
                            var resultDocs = documents.Where(x => x.Isn == docIsn);
                            StringBuilder builder = new StringBuilder();
                            foreach (var document in resultDocs)
                            {
                                if (builder.Length > 0) 
                                    builder.Append("; ");
                                builder.Append($"№{document.FREE_NUM}" +
                                    $" от {document.DOC_DATE.ToShortDateString()}");
                            }
                            throw new Exception($"Обнаружено дублирование ID СЭД = {docIsn} при отборе документов дела: {builder.ToString()}");
                        }
                        // An empty case ends here through NoDocumentsInDeloException, whose
                        // handler reports it separately from other failures.
                        if (documents.Count == 0)
                        {
                            throw new NoDocumentsInDeloException();
                        }

                        // With LongNamesFlag 1, long annotations are allowed and are cut to 1500
                        // characters when the DOC_XML_ITEM is built. Otherwise any annotation over
                        // 1500 characters stops the case, and the exception carries the list of
                        // offending documents.
                        var maxLengthExceededNames = "";
                        if (!CheckDocumentsTitle(documents, createParams.LongNamesFlag == 1, out maxLengthExceededNames))
                        {
                            throw  new DocumentTitleLengthException(maxLengthExceededNames);
                        }




                        // Documents that fail their own checks in a way that allows skipping are
                        // left out of this list. Any other exception from a document leaves the
                        // per-document try and aborts the whole case.
                        var documentDataList = new List<DOC_XML_ITEM>();
                        foreach (var document in documents)
                        {
                            try
                            {
                                InnInvLogger.Instance.Write("----------------------------------------------------");
                                InnInvLogger.Instance.Write(string.Format("Обработка документа № {0} от {1}" +
                                    "(isn:{2}, {3})",
                                    document.FREE_NUM, document.DOC_DATE.ToShortDateString(),
                                    document.Isn, GetDocKindAsString(document.DocKind)));

                                #region Для одного документа
                                // The files, signatures, rubrics, additional properties and
                                // security note for this document are all read from edRc.
                                var edRc = EosLogic.GetEdRcOut(document.Isn);
                                #region Проверка файлов

                                var errorsList = new List<string>();
                                bool hasRkk;
                                // CheckFiles downloads and hashes every file of the card and
                                // returns them together with any separate signature files.
                                // Problems that only drop a file come back in errorsList, while
                                // problems that stop the case are thrown. hasRkk reports whether a
                                // file named РКК.pdf was among them.
                                var documentFiles = CheckFiles(edRc, document.FREE_NUM, document.DOC_DATE, createParams, errorsList, out hasRkk);

                                // Notes about skipped files are shown with the Inform kind, so
                                // they do not count as a failure of the document.
                                if (errorsList.Count > 0)
                                    InnInvLogger.Instance.Write("Итог по проверке файлов:");

                                foreach (string s in errorsList)
                                {
                                    var tmpMsg = new ProgressMessage(delo.Index + " " + $"{delo.CLASSIF_NAME}", s, ProgressMessageKind.Inform, OperationKind.ПодготовкаДокументов);
                                    winVm.AddMessage(tmpMsg);
                                    InnInvLogger.Instance.Write("        " + tmpMsg.Message);
                                }
                                // A card with no files, or whose files were all skipped, is
                                // dropped from the inventory through the
                                // NoFilesInDocumentException handler below.
                                if (documentFiles.Count <= 0)
                                {
                                    throw new NoFilesInDocumentException();
                                }

                                #endregion
                                #region Проверка языка документа

                                // Language, type and class are resolved in this order. Each may
                                // throw StopFormingException when the card lacks the value and the
                                // matching Empty...Flag is 1, which ends the whole case.
                                var docLangList = CheckLanguages(createParams, delo, document, edRc);

                                #endregion
                                #region Проверка типа документа

                                var type_cl_item = CheckType(createParams, delo, document, edRc, db);

                                #endregion
                                #region Проверка класса документа

                                var class_cl_item = CheckClass(createParams, delo, document, edRc, db);

                                #endregion
                                // Title falls back to fixed text when the annotation is empty and
                                // is cut to 1500 characters, the same limit CheckDocumentsTitle
                                // checks. NeedSanction is true only when the security note equals
                                // that exact text. OwnerName and SourceApproveTs each add a
                                // blocking database call per document. NumberInKeeping is left
                                // unset here; CheckNumeration sets it once all documents are
                                // collected.
                                var documentXml = new DOC_XML_ITEM
                                {
                                    DocFiles = documentFiles,
                                    DocKind = (int)document.DocKind,
                                    HasRkk = hasRkk,
                                    IdentificationCode = document.FREE_NUM,
                                    Title = string.IsNullOrEmpty(document.ANNOTAT)?
                                        "Заголовок документа не указан":
                                        document.ANNOTAT.Length > 1500
                                            ? document.ANNOTAT.Substring(0, 1500)
                                            : document.ANNOTAT,
                                    Keywords = AddPropsUtils.GetAddPropValue(edRc, "Keywords"),
                                    NeedSanction = Convert.ToString(edRc.Security.Note) == "СМДО_ограничение доступа",
                                    Note = createParams.PassRkNoteToAis ? document.Note : "",
                                    NoteED = AddPropsUtils.GetAddPropValue(edRc, "NoteInInven"),
                                    OwnerName = Task.Run(() => SqlQueriesCustom.GetRcOwnerAsync(document.DocKind, document.Isn)).GetAwaiter().GetResult(),
                                    SourceApproveTs = Task.Run(() => SqlQueriesCustom.GetRcApproveDate(document.Isn, document.DocKind)).GetAwaiter().GetResult(),
                                    FileCount = documentFiles.Count,
                                    VolumeFileDocument = CalculateFilesVolume(documentFiles),
                                    DocLang = docLangList,
                                    ClassDoc = class_cl_item,
                                    ObjectType = type_cl_item,
                                    CreateTs = document.DOC_DATE,
                                    SedIsn = document.Isn,
                                };
                                // Without an approval date in Delo (an incoming card with no
                                // correspondent) the document date is used.
                                if (documentXml.SourceApproveTs == DateTime.MinValue)
                                    documentXml.SourceApproveTs = document.DOC_DATE;
                                // Only documents that passed every step reach this line; the skip
                                // handlers below continue before it.
                                documentDataList.Add(documentXml);

                                #endregion
                            }
                            catch (NoFilesInDocumentException ex)
                            {
                                // A skipped document is reported as information, and the case goes
                                // on with the remaining cards. If the skipped card had a register
                                // number, the numbering check later sees the gap it leaves.
                                message = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                    "В документе дела № " + document.FREE_NUM + " от " +
                                    document.DOC_DATE.ToShortDateString() +
                                    " нет файлов. Документ не будет включен в опись.",
                                    ProgressMessageKind.Inform, OperationKind.ПодготовкаДокументов);

                                winVm.AddMessage(message);
                                InnInvLogger.Instance.Write(message.Message);
                                continue;
                            }
                            catch (CheckFilesSkipDocumentException ex)
                            {
                                // Thrown when CheckEdsesInFile finds a multi-line OID signature
                                // under the Пропустить setting. The whole document is left out,
                                // not just the file.
                                message = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                    $"В документе № {document.FREE_NUM} от {document.DOC_DATE.ToShortDateString()} в файле {ex.FileName} (ID СЭД {ex.FileIsn}), ЭЦП (ID СЭД {ex.EdsIsn}) присутствует ЭЦП с неверным форматом (многострочный OID 1.7.1). Документ не будет включен в опись.",
                                    ProgressMessageKind.Inform, OperationKind.ПодготовкаДокументов);

                                winVm.AddMessage(message);
                                InnInvLogger.Instance.Write(message.Message);
                                continue;
                            }
                        }
                        #region Проверка нумерации

                        // If every card was skipped, the case ends the same way as a case that had
                        // no documents.
                        if (documentDataList.Count == 0)
                        {
                            InnInvLogger.Instance.Write("Ни осталось подходящих документов для формирования внутренней описи.");
                            throw new NoDocumentsInDeloException();
                        }

                        // CheckNumeration either sets NumberInKeeping on every remaining document
                        // or throws. Only then can the list be sorted, and the order matters
                        // because the hash chain built in GetElectrDocumentCollection follows list
                        // order.
                        CheckNumeration(delo.ISN_LCLASSIF, documents, documentDataList, createParams);
                        //упорядочиваем докуменры по NumberInKeeping
                        documentDataList = documentDataList.OrderBy(x => x.NumberInKeeping).ToList();

                        #endregion
                        #region Формирование XML

                        #region Присвоение hash-номеров

                        // File numbers must exist before CalculateHash, which orders each
                        // document's files by them when it hashes and writes the metadata XML.
                        AssignHashNumbers(documentDataList);

                        #endregion
                        #region Расчет метаданных документа

                        // For each document this computes HashED and HashEDMetadata and copies the
                        // metadata XML into an IPO_FILE. Both hashes must exist for every document
                        // before GetElectrDocumentCollection chains them.
                        foreach (var d in documentDataList)
                        {
                            var deloIsn = delo.ISN_LCLASSIF;
                            string pathToFileContent = CalculateHash(deloIsn.ToString(), d);
                            //Создание файла
                            d.GeneratedIpoFile = CreateIpoFile(d.HashEDMetadata, pathToFileContent);
                        }
                        #endregion

                        #region Создание коллекции документов
                        // Built only after all hashes are known, because each element carries the
                        // previous document's hashes.
                        var electrDocCollection =
                            GetElectrDocumentCollection(documentDataList);
                        #endregion

                        // Replaces the preparation line with its completion line before the
                        // database stage, whose outcome is added as new lines.
                        winVm.DeleteMessage(message);
                        message = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                             "Подготовка документов успешно завершена", ProgressMessageKind.Complete, OperationKind.ПодготовкаДокументов);
                        InnInvLogger.Instance.Write("Подготовка документов успешно завершена");
                        winVm.AddMessage(message);
                        #endregion
                        // Everything written through db from here on is inside one transaction.
                        // ChangeDeloStatus and CheckIn use their own contexts and are not covered
                        // by it, so the catch block restores the status explicitly.
                        using (var transaction = db.Database.BeginTransaction())
                        {
                            try
                            {
                                #region Сохранение в БД

                                #region Вычисление дат начала и конца документов

                                // Approval dates set the date range of both the case and the
                                // inventory. The list cannot be empty, because an empty
                                // documentDataList was rejected above, so Min and Max do not
                                // throw.
                                var datesList = documentDataList.Select(x => x.SourceApproveTs).ToList();

                                #endregion
                                #region Сохранение записи о деле

                                // A case seen for the first time gets a new row. An existing row,
                                // which has already passed the check that it holds no current
                                // inventory, keeps its data and has InInvCount increased.
                                var deloListItem = db.DELO_LIST_ITEMS.FirstOrDefault(x => x.ISN == delo.ISN_LCLASSIF);
                                if (deloListItem == null)
                                {
                                    // ClosedTs works out to 1 December of END_YEAR plus 30 days,
                                    // which is 31 December of that year. END_YEAR is non-null here
                                    // because CheckDeloEndYear rejected cases without it. OpenTs
                                    // is 1 January of YEAR_NUMBER.
                                    deloListItem = new DELO_LIST_ITEM()
                                    {
                                        DUE = delo.DUE,
                                        ClosedTs = new DateTime(delo.END_YEAR.GetValueOrDefault(), 12, 1).AddDays(30), //добавил 30 дней, в соответствии с правилом "ДД не менее чем на 2 месяца позже даты формирования дела" 
                                        NumberIndex = delo.Index,
                                        OpenTs = new DateTime(delo.YEAR_NUMBER, 1, 1),
                                        ISN = delo.ISN_LCLASSIF,
                                        Security = delo.SECURITY,
                                        Status = DeloItemStatusKind.СформXmlДляВнОписи,
                                        StatusDate = DateTime.Now,
                                        InInvCount = 1,
                                        StorageArticle = delo.ARTICLE,
                                    };

                                    db.DELO_LIST_ITEMS.Add(deloListItem);
                                }
                                else
                                {
                                    // This write goes through a separate context and is saved at
                                    // once, outside the transaction. The tracked row gets the same
                                    // status again further down.
                                    ChangeDeloStatus(deloListItem.ISN, DeloItemStatusKind.СформXmlДляВнОписи);
                                    deloListItem.InInvCount += 1;
                                }
                                // RkkCount is the number of documents in which CheckFiles found a
                                // file named РКК.pdf.
                                deloListItem.RkkCount = documentDataList.Where(x => x.HasRkk).Count();
                                deloListItem.CreatorFio = createParams.InnInvCreatorFio;
                                deloListItem.CreatorPos = createParams.InnInvCreatorPos;
                                deloListItem.SubdivisionCode = delo.DepIndex;
                                // The case title is cut to 500 characters. With LongNamesFlag
                                // other than 1, longer titles were already rejected by
                                // CheckDeloTitle, so the cut only takes effect when long names are
                                // allowed.
                                deloListItem.Title = delo.CLASSIF_NAME.Length > 500
                                    ? delo.CLASSIF_NAME.Substring(0, 500)
                                    : delo.CLASSIF_NAME;
                                deloListItem.BeginAkDocsTs = datesList.Min();
                                deloListItem.EndAkDocsTs = datesList.Max();
                                deloListItem.StorageTime = delo.StorageTime;
                                // Storage.Value cannot fail here, because CheckStorageTime
                                // rejected cases whose Storage is null.
                                deloListItem.StoreAttribute = delo.Storage.Value;

                                #endregion
                                #region Сохранение записи о внутренней описи

                                // The new inventory's index is one above the highest stored for
                                // this case, or 1 for the first. With inventories 1 and 2 already
                                // stored, the new one is 3. The index also appears in the
                                // generated file name below.
                                var indexInDelo = db.INNINV_XML_ITEMS.Where(x => x.IsnDeloSed == delo.ISN_LCLASSIF).Count() == 0 ? 1 : db.INNINV_XML_ITEMS.Where(x => x.IsnDeloSed == delo.ISN_LCLASSIF).Max(x => x.IndexInDelo) + 1;

                                var innInvXml = new INNINV_XML_ITEM()
                                {
                                    IndexInDelo = indexInDelo,
                                    IsnDeloSed = delo.ISN_LCLASSIF,
                                    DocXmls = documentDataList,
                                };

                                // Links the new inventory to the case row through its navigation
                                // collection. The DOC_XML_ITEM objects, with their files,
                                // languages, type and class, are attached through DocXmls.
                                deloListItem.LinkedInnInvXml.Add(innInvXml);

                                innInvXml.CountDoc = documentDataList.Count;
                                innInvXml.CountFile = documentDataList.Sum(x => x.FileCount);
                                innInvXml.CountVolumeDoc = documentDataList.Sum(x => x.VolumeFileDocument);
                                innInvXml.BeginAkDocsTs = datesList.Min();
                                innInvXml.EndAkDocsTs = datesList.Max();
                                innInvXml.CreatorFio = createParams.InnInvCreatorFio;
                                innInvXml.CreatorPos = createParams.InnInvCreatorPos;

                                #endregion
                                #region Создание файла на основе созданных записей

                                // The inventory XML is built from the totals and the hash-chained
                                // document elements. It is written without a byte order mark to
                                // the fixed iiXDoc.xml in the temp folder; its bytes are read back
                                // below for storage, and it is signed from that path.
                                var xDocForInnerInventory = new XDocForInnerInventory();

                                var docXml = xDocForInnerInventory.Create(innInvXml.CountDoc, innInvXml.CountFile, innInvXml.CountVolumeDoc,
                                    electrDocCollection); ;

                                string xmlFileName =
                                    Path.Combine(AppFolders.Folder_TEMP, "iiXDoc.xml");

                                using (XmlTextWriter wr = new XmlTextWriter(xmlFileName, new UTF8Encoding(false)))
                                {
                                    docXml.Save(wr);
                                }
                                #region Подписание файла описи

                                int signCount = 0;
                                bool fileSigned = false;
                                string pathToEds = "";
                                DateTime eds_signDate = new DateTime();
                                // Without a signature the inventory is saved unsigned with EdsCount 0
                                // and the provider's reason is logged and shown.
                                if (createParams.UseSelectedCertForEds)
                                {
                                    AvCmResultModel avCmResult;
                                    // SignFile signs the saved XML with the certificate chosen by
                                    // serial number. It returns the path of the signature file, or
                                    // an empty string with the reason in avCmResult. eds_signDate
                                    // is recorded as the sign date on both the inventory and the
                                    // case.
                                    pathToEds = SignUtils.SignFile(createParams.CertForEds.SerialNumber, xmlFileName, out eds_signDate,
                                        out avCmResult);

                                    if (!string.IsNullOrEmpty(pathToEds))
                                    {
                                        signCount++;
                                        fileSigned = true;
                                        innInvXml.SignDate = eds_signDate;
                                        deloListItem.SignDate = eds_signDate;
                                    }
                                    else
                                    {
                                        InnInvLogger.Instance.Write("Опись не подписана: " + avCmResult.Text);
                                        winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не подписана: " + avCmResult.Text, ProgressMessageKind.Inform, OperationKind.ФормированиеОписи));
                                    }
                                }
                                #endregion
                                #region Создание записи IPO_FILE для описи

                                // Hash stays empty for the inventory file, unlike the per-document
                                // files made by CreateIpoFile. The name combines the case index,
                                // the year range and the inventory index: index X, years A and B
                                // and inventory 3 give "Вн_опись [X] за [A-B] [3].xml".
                                var fileEntity = new IPO_FILE()
                                {
                                    FileType = IpoFileTypeKind.InnInvXml,
                                    Hash = "",
                                    EdsCount = signCount,
                                    IsDeleted = false,
                                    FullFileName =
                                        $"Вн_опись [{delo.Index}] за [{delo.YEAR_NUMBER.ToString()}-{delo.END_YEAR.ToString()}] [{indexInDelo}].xml"
                                };

                                innInvXml.GeneratedIpoFile = fileEntity;

                                //Относим контент описи
                                var content = new IPO_FILE_CONTENT()
                                {
                                    Content = System.IO.File.ReadAllBytes(xmlFileName)
                                };

                                // The stored content is the XML exactly as saved. The signature is
                                // kept beside it as an IPO_FILE_EDS record rather than merged into
                                // the content.
                                fileEntity.FileContent = content;
                                fileEntity.FileSize = content.Content.Length;

                                //Если ЭЦП есть, то ладим запись IPO_FILE_EDS
                                if (fileSigned)
                                {
                                    // The signature bytes and the signer's details are stored
                                    // together. EdsOwner comes from the certificate, while
                                    // SignerFIO and SignerPosition come from the creator fields
                                    // entered in the parameters.
                                    var fileEdsEntity = new IPO_FILE_EDS()
                                    {
                                        EdsContent = System.IO.File.ReadAllBytes(pathToEds),
                                        EdsDate = eds_signDate,
                                        EdsOwner = createParams.CertForEds.FioAndUntilStr,
                                        EdsType = EdsTypeKind.CreatorEds,
                                        SignerFIO = createParams.InnInvCreatorFio,
                                        SignerPosition = createParams.InnInvCreatorPos
                                    };
                                    fileEntity.EdsCount = 1;
                                    fileEntity.Edses = new List<IPO_FILE_EDS>() { fileEdsEntity };
                                }

                                #endregion

                                #endregion

                                #region Обновление записи о деле

                                // Sets the final totals and flags on the case row. AmountED counts
                                // documents, AmountFile counts files including any separate
                                // signature files added by CheckEdsesInFile, and VolumeED sums
                                // their sizes in bytes as taken from FileInfo.Length.
                                deloListItem.Status = DeloItemStatusKind.СформXmlДляВнОписи;
                                deloListItem.AmountED = documentDataList.Count;
                                deloListItem.VolumeED = documentDataList.Sum(x => x.VolumeFileDocument);
                                deloListItem.AmountFile = documentDataList.Sum(x => x.FileCount);
                                deloListItem.IsDeleted = false;
                                deloListItem.IsProtected = false;

                                #endregion
                                #region Формирование отчета docx

                                try
                                {
                                    // The docx report is optional, and a failure while building it
                                    // stays inside this block: the error is shown, but the
                                    // inventory is still saved.
                                    if (createParams.GenerateInnInvDocx)
                                    {
                                        var firstOrDefault = ObjectsCreator.CreateDocxForDelo(deloListItem, innInvXml);
                                        innInvXml.DocxReport = firstOrDefault;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    var message2 = ex.Message;
                                    InnInvLogger.Instance.Write(message2 ?? "");
                                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, message2,
                                        ProgressMessageKind.Error, OperationKind.ФормированиеОписи));
                                }

                                #endregion

                                #region Сохранение всего

                                // The first SaveChanges inserts the inventory and gives it its Id.
                                // The languages and the case row need that Id, so they are filled
                                // in afterwards and saved a second time within the same
                                // transaction.
                                db.INNINV_XML_ITEMS.Add(innInvXml);
                                db.SaveChanges();

                                foreach (var doc in documentDataList)
                                {
                                    foreach (var lang in doc.DocLang)
                                    {
                                        lang.IDInnInv = innInvXml.Id;
                                    }
                                }

                                deloListItem.IDXmlInInv = innInvXml.Id;
                                db.SaveChanges();

                                // The register system state is changed only after the commit. A
                                // failure there does not undo the saved inventory and is only
                                // reported.
                                transaction.Commit();
                                // The case is counted as formed only after the commit has
                                // succeeded.
                                winVm.SuccesFormed += 1;
                                winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                    "Опись сформирована", ProgressMessageKind.Complete, OperationKind.ФормированиеОписи));
                                InnInvLogger.Instance.Write($"Опись успешно сформирована: включено документов в электронном виде - {deloListItem.AmountED}, объектов хранения (файлов) - {deloListItem.AmountFile}.");

                                try
                                {
                                    Task.Run(() => NomenclChanger.ChangeDeloStateAsync(deloListItem.ISN, DeloState.Закрыто)).GetAwaiter().GetResult();
                                }
                                catch (Exception exp)
                                {
                                    InnInvLogger.Instance.Write("Не удалось закрыть дело: " + exp.GetRootMessage());
                                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Не удалось закрыть дело: " + exp.GetRootMessage(), ProgressMessageKind.Error, OperationKind.ФормированиеОписи));
                                }
                                // Deletes the top-level files in the temp folder, including
                                // iiXDoc.xml, eoDoc.xml and downloaded signatures; a file that
                                // cannot be deleted is left in place and the error is ignored.
                                // This runs only after a saved inventory.
                                DirectoryInfo di = new DirectoryInfo(AppFolders.Folder_TEMP);
                                foreach (var file in di.GetFiles())
                                {
                                    try 
                                    { 
                                        file.Delete();
                                    }
                                    catch
                                    { 
                                    }
                                }

                                #endregion
                                #endregion
                            }
                            catch (Exception ex)
                            {
                                // Rollback undoes only what went through db. The status is
                                // restored separately with the value read before forming, and the
                                // chain of inner exceptions is logged line by line so nested
                                // causes appear in the log.
                                transaction.Rollback();
                                ChangeDeloStatus(delo.ISN_LCLASSIF, status);
                                InnInvLogger.Instance.Write("Возникла ошибка при сохранении в бд: " + ex.Message);
                                Exception innerEx = ex.InnerException;
                                while (innerEx != null)
                                {
                                    InnInvLogger.Instance.Write(" " + innerEx.Message);
                                    innerEx = innerEx.InnerException;
                                }

                                winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                    "Возникла ошибка при сохранении в бд: " + ex.Message, ProgressMessageKind.Error,
                                    OperationKind.ФормированиеОписи));
                                winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                    "Опись не сформирована", ProgressMessageKind.Error, OperationKind.ФормированиеОписи));
                                InnInvLogger.Instance.Write("Опись не сформирована");
                                winVm.NotFormed++;
                            }
                        }
                    }
                        #endregion
                        #endregion
                }
                catch (CheckFilesStopFormingException ex)
                {
                    // Handles a file or signature problem that stops the case: an empty file, an
                    // XML error while processing a file, an invalid file name, or a multi-line OID
                    // under the stop setting. GetErrorText supplies the text for both the window
                    // and the log.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, status);
                    winVm.DeleteMessage(message);

                    InnInvLogger.Instance.Write(ex.GetErrorText());
                    message = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                    ex.GetErrorText(), ProgressMessageKind.Error, OperationKind.ПодготовкаДокументов);

                    winVm.AddMessage(message);
                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.ФормированиеОписи));
                    InnInvLogger.Instance.Write("Опись не сформирована");
                    winVm.NotFormed++;
                    continue;
                }
                catch (NoDocumentsInDeloException ex)
                {
                    // Reached when the case query returned no cards, or when every card was
                    // skipped.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, status);
                    winVm.DeleteMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                "Идет подготовка документов дела", ProgressMessageKind.None, OperationKind.ПодготовкаДокументов));
                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "В деле нет документов, дальнейшее формирование описи невозможно", ProgressMessageKind.Error, OperationKind.ПодготовкаДокументов));
                    InnInvLogger.Instance.Write("В деле" + delo.Index + " - " + delo.CLASSIF_NAME + " нет документов, дальнейшее формирование описи невозможно");
                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.ФормированиеОписи));
                    InnInvLogger.Instance.Write("Опись не сформирована");
                    winVm.NotFormed++;

                    continue;
                }
                catch (StopFormingException ex)
                {
                    // Handles a missing language, type or class under the strict flags, any
                    // numbering error, and files whose Contents is DBNull.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, status);
                    winVm.DeleteMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                               "Идет подготовка документов дела", ProgressMessageKind.None, OperationKind.ПодготовкаДокументов));
                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Возникла ошибка: " + ex.GetErrorText(), ProgressMessageKind.Error, OperationKind.ПодготовкаДокументов));

                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.ФормированиеОписи));
                    InnInvLogger.Instance.Write("Возникла ошибка: " + ex.GetErrorText());
                    InnInvLogger.Instance.Write("Опись не сформирована");
                    winVm.NotFormed++;

                    continue;
                }
                catch (DocumentTitleLengthException ex)
                {
                    // The window gets the short error text, while the log also receives the list
                    // of documents carried in DocsList.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, status);
                    winVm.DeleteMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                "Идет подготовка документов дела", ProgressMessageKind.None, OperationKind.ПодготовкаДокументов));
                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, ex.GetErrorText(),
                        ProgressMessageKind.Error, OperationKind.ПодготовкаДокументов));

                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.ФормированиеОписи));
                    InnInvLogger.Instance.Write("Возникла ошибка: " + ex.GetErrorText() + ":\r\n" + ex.DocsList);
                    InnInvLogger.Instance.Write("Опись не сформирована");
                    winVm.NotFormed++;

                    continue;
                }
                catch (FilesDuplicateException ex)
                {
                    // Thrown by CheckFiles when one card holds several files with the same name
                    // and the same hash.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, status);
                    winVm.DeleteMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                "Идет подготовка документов дела", ProgressMessageKind.None, OperationKind.ПодготовкаДокументов));
                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, ex.GetErrorText(), ProgressMessageKind.Error, OperationKind.ПодготовкаДокументов));

                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.ФормированиеОписи));
                    InnInvLogger.Instance.Write("Возникла ошибка: " + ex.GetErrorText());
                    InnInvLogger.Instance.Write("Опись не сформирована");
                    winVm.NotFormed++;

                    continue;
                }
                catch (Exception ex)
                {
                    // Any other exception, including the duplicate-card check and failures in
                    // register system calls, is logged with its full ToString, stack trace
                    // included. The window shows only the message.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, status);
                    InnInvLogger.Instance.Write(string.Format("Возникла критическая ошибка: {0}", ex));
                    winVm.DeleteMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                "Идет подготовка документов дела", ProgressMessageKind.None, OperationKind.ПодготовкаДокументов));
                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Возникла критическая ошибка: " + ex.Message, ProgressMessageKind.Error, OperationKind.ФормированиеОписи));
                    winVm.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.ФормированиеОписи));
                    InnInvLogger.Instance.Write("Опись не сформирована");
                    winVm.NotFormed++;
                }
                finally
                {
                    // The check-in created by CheckCheckIn is released on every path, including
                    // rejection at validation and "continue". A case locked by someone else keeps
                    // that lock.
                    if (checkInCreated)
                        CheckIn.DeleteCheckIn(delo.ISN_LCLASSIF, CheckInTargetType.ISNDelo);
                }
            }

            // Summary after all cases have been processed. DelosCount was set from the list size
            // at the start.
            winVm.AddMessage(new ProgressMessage("", string.Format("выделено дел - {0}", winVm.DelosCount), ProgressMessageKind.Inform, OperationKind.ФормированиеЗавершено));
            winVm.AddMessage(new ProgressMessage("", string.Format("сформировано внутренних описей - {0}", winVm.SuccesFormed), ProgressMessageKind.Inform, OperationKind.ФормированиеЗавершено));
            winVm.AddMessage(new ProgressMessage("", string.Format("не сформировано внутренних описей - {0}", winVm.NotFormed), ProgressMessageKind.Inform, OperationKind.ФормированиеЗавершено));

            // The window may be closed only once all cases are done. The final dialog mentions how
            // many inventories were not formed when there are any, for example "Готово. Не
            // сформировано внутренних описей - 2.".
            win.CanCloseWindow = true;
            var msg = winVm.NotFormed > 0 ? string.Format("Готово. Не сформировано внутренних описей - {0}.", winVm.NotFormed) : "Готово.";
            DialogFactory.ShowInfo(msg ?? "");
        }

        /// <summary>
        /// Проверка указанного/присвоенного языка док-та документа
        /// </summary>
        /// <param name="createParams"></param>
        /// <param name="delo"></param>
        /// <param name="document"></param>
        /// <param name="edRc">EDRC объект рассматриваемого документа</param>
        /// <returns></returns>
        private static List<DOC_LANGUAGE> CheckLanguages(InnInvCreationParamsVM createParams, NomenclDeloModel delo, DocRcModel document, EdRcOut edRc)
        {
            // Language codes are taken from the card rubrics and kept only if they exist in the
            // language dictionary. When none are left, the flag decides: 1 stops the case,
            // otherwise the language chosen in the parameters is assigned. Each matched code
            // becomes its own DOC_LANGUAGE, so a document can carry several languages.
            InnInvLogger.Instance.Write("Проверка языка документа: ");

            List<string> pkSelectedLangCodes = SelectPKLangRubrics(edRc);

            var langCodes = GetActualLanguages(pkSelectedLangCodes);
            var docLangList = new List<DOC_LANGUAGE>();

            if (langCodes.Count == 0)
            {
                if (createParams.EmptyDocLangInRkFlag == 1)
                {
                    throw new StopFormingException(StopFormingErrorKind.Язык, document.DOC_DATE, delo.Index,
                        delo.CLASSIF_NAME, document.FREE_NUM);
                }
                var newLanguage = new DOC_LANGUAGE()
                {
                    Code = createParams.SelectedLanguage.Code
                };
                docLangList.Add(newLanguage);
                InnInvLogger.Instance.Write("В документе № " + document.FREE_NUM + " от " + document.DOC_DATE.ToShortDateString() + " не указан язык, будет присвоен выбранный язык - " + newLanguage.Code);
            }
            else
            {
                InnInvLogger.Instance.Write("Проверка языка прошла успешно, добавленные в файл языки:");
                foreach (var langCode in langCodes)
                {
                    DOC_LANGUAGE lang = new DOC_LANGUAGE()
                    {
                        Code = langCode.Code
                    };
                    docLangList.Add(lang);
                    InnInvLogger.Instance.Write(lang.Code);
                }
            }
            return docLangList;
        }

        /// <summary>
        /// Проверка указанного/присвоенного вида документа
        /// </summary>
        /// <param name="createParams"></param>
        /// <param name="delo"></param>
        /// <param name="document"></param>
        /// <param name="edRc">EDRC объект рассматриваемого документа</param>
        /// <returns></returns>
        private static DOC_TYPE_CL_ITEM CheckType(InnInvCreationParamsVM createParams, NomenclDeloModel delo, DocRcModel document, EdRcOut edRc, IPOContext context)
        {
            // A rubric code found in the type dictionary wins. For cases stored until no longer
            // needed (END_OF_NEED), the lookup result is returned as it is, even null, with no
            // stop and no fallback. Otherwise a missing type either stops the case (flag 1) or
            // falls back to the type from the parameters. That type must exist in the database, or
            // a plain Exception aborts the case.
            InnInvLogger.Instance.Write("Проверка вида документа: ");

            List<string> pkSelectedTypeCodes = SelectPKTypeRubrics(edRc);

            // The row is taken again from the caller's context, so the document links it
            // instead of inserting a copy of the dictionary row.
            var objectType = GetActualType(pkSelectedTypeCodes) is DOC_TYPE_CL_ITEM foundType ? context.DOC_TYPE_CL_ITEMS.Find(foundType.Id) : null;

            if (delo.Storage == StoreAttributeKind.END_OF_NEED)
            {
                InnInvLogger.Instance.Write(objectType == null ? "Документу не присвоен вид документа" : "Документу присвоен вид документа - " + objectType.Name);
                return objectType;
            }
            if (objectType != null)
            {
                InnInvLogger.Instance.Write("Документу присвоен вид документа - " + objectType.Name);
                return objectType;
            }
            if (createParams.EmptyDocTypeInRkFlag == 1)
            {
                throw new StopFormingException(StopFormingErrorKind.Тип, document.DOC_DATE,
                    delo.Index,
                    delo.CLASSIF_NAME, document.FREE_NUM);
            }
            var docType = createParams.SelectedType.GetDocType(context);
            if (docType != null)
            {
                InnInvLogger.Instance.Write("В документе № " + document.FREE_NUM + " от " + document.DOC_DATE.ToShortDateString() + " не указан вид документа, будет присвоен выбранный вид документа - " + docType.Name);
                return docType;
            }
            throw new Exception("Ошибка: указаный в параметрах вид не указан в БД.");
        }

        /// <summary>
        /// Проверка указанного/присвоенного класса документа
        /// </summary>
        /// <param name="createParams"></param>
        /// <param name="delo"></param>
        /// <param name="document"></param>
        /// <param name="edRc">EDRC объект рассматриваемого документа</param>
        /// <returns></returns>
        private static DOC_CLASS_CL_ITEM CheckClass(InnInvCreationParamsVM createParams, NomenclDeloModel delo, DocRcModel document, EdRcOut edRc, IPOContext context)
        {
            // Same as CheckType, for the document class: the same END_OF_NEED shortcut, flag and
            // fallback rules apply, and the dictionary row is looked up again in the caller's
            // context.
            InnInvLogger.Instance.Write("Проверка класса документа: ");

            List<string> pkSelectedClassCodes = SelectPKClassRubrics(edRc);

            var classDoc = GetActualClass(pkSelectedClassCodes) is DOC_CLASS_CL_ITEM foundClass ? context.DOC_CLASS_CL_ITEMS.Find(foundClass.Id) : null;

            if (delo.Storage == StoreAttributeKind.END_OF_NEED)
            {
                InnInvLogger.Instance.Write(classDoc == null ? "Документу не присвоен класс документа" : "Документу присвоен класс документа - " + classDoc.Name);
                return classDoc;
            }
            if (classDoc != null)
            {
                InnInvLogger.Instance.Write("Документу присвоен класс документа - " + classDoc.Name);
                return classDoc;
            }
            if (createParams.EmptyDocClassInRkFlag == 1)
            {
                throw new StopFormingException(StopFormingErrorKind.Класс, document.DOC_DATE,
                    delo.Index,
                    delo.CLASSIF_NAME, document.FREE_NUM);
            }
            var docClass = createParams.SelectedClass.GetDocClass(context);
            if (docClass != null)
            {
                InnInvLogger.Instance.Write("В документе № " + document.FREE_NUM + " от " + document.DOC_DATE.ToShortDateString() + " не указан класс документа, будет присвоен выбранный класс документа - " + docClass.Name);
                return docClass;
            }
            throw new Exception("Ошибка: указаный в параметрах класс не указан в БД.");
        }


        /// <summary>
        /// Проверка и установка нумерации документов
        /// </summary>
        /// <param name="deloIsn"></param>
        /// <param name="nomenclList"></param>
        /// <param name="documentList"></param>
        /// <param name="createParams"></param>
        private static void CheckNumeration(int deloIsn, List<DocRcModel> nomenclList, List<DOC_XML_ITEM> documentList, InnInvCreationParamsVM createParams)
        {
            // Numbers are accepted only when they are all non-zero, all distinct and run from 1 to
            // n without gaps. If any rule fails and EmptyDocNumberInDeloFlag is 1, the case stops
            // on the first problem, checked in the order zero, duplicate, gap. Otherwise
            // AssignNumeration renumbers all documents from 1 to n. Accepted numbers are copied
            // onto the documents.
            var numInKeepDict = GetNumInKeepDict(deloIsn, nomenclList, documentList, createParams);

            var numInKeepFlag = numInKeepDict.Any(x => x.Value == 0); //есть ли пустые поля
            var numInKeepDuplicateFlag = numInKeepDict.GroupBy(y => y.Value).Any(g => g.Count() > 1); //есть ли одинаковые поля
            int nInKeepBreakIsn;
            var numInKeepBreakFlag = CheckNumInKeepBreaks(numInKeepDict, out nInKeepBreakIsn); //есть ли разрывы

            if (numInKeepFlag || numInKeepDuplicateFlag || numInKeepBreakFlag)
            {
                if (createParams.EmptyDocNumberInDeloFlag == 1)
                {
                    if (numInKeepFlag)
                    {
                        var item = documentList.Where(x => x.NumberInKeeping == 0).FirstOrDefault();
                        if (null != item)
                            throw new StopFormingException(StopFormingErrorKind.НумерацияНоль, item.CreateTs, "", "", item.IdentificationCode);
                        throw new StopFormingException(StopFormingErrorKind.НумерацияНоль, DateTime.Now, "", "", "ошибка");
                    }
                    if (numInKeepDuplicateFlag)
                    {
                        var group = numInKeepDict.GroupBy(y => y.Value).Where(g => g.Count() > 1).FirstOrDefault();
                        if (null != group)
                            throw new StopFormingException(StopFormingErrorKind.НумерацияДубли, DateTime.Now, "", "", "", group.Key.ToString());
                        throw new StopFormingException(StopFormingErrorKind.НумерацияНоль, DateTime.Now, "", "", "", "ошибка");
                    }
                    if (numInKeepBreakFlag)
                    {
                        // The gap is reported as the numbers on either side of the missing one.
                        // For numbers 1, 2 and 4 the break is at 3, so the message gets 2 and 4.
                        throw new StopFormingException(StopFormingErrorKind.НумерацияПопуски, DateTime.Now, "", "", "", (nInKeepBreakIsn - 1).ToString(), (nInKeepBreakIsn + 1).ToString());
                    }
                }
                else
                {
                    // Renumbering ignores the numbers in the dictionary and follows the current
                    // list order, which is the order in which the case query returned the cards.
                    AssignNumeration(documentList);
                }
            }
            else
            {
                // Every document needs an entry in the dictionary. A document without one, for
                // example one absent from the user's numbering list, ends the case with a plain
                // Exception.
                foreach (var d in documentList)
                {
                    if (numInKeepDict.ContainsKey(d.SedIsn))
                    {
                        d.NumberInKeeping = numInKeepDict[d.SedIsn];
                    }
                    else
                    {
                        throw new Exception("Произошла ошибка при нумерации, нумерация бралась из СЭД");
                    }
                }
            }
        }
        /// <summary>
        /// Получает словарь {ключ - Isn документа, значение - NumInKeep}
        /// </summary>
        /// <param name="deloIsn"></param>
        /// <param name="nomenclList"></param>
        /// <param name="documentList"></param>
        /// <param name="createParams"></param>
        /// <returns></returns>
        private static Dictionary<int, int> GetNumInKeepDict(int deloIsn, List<DocRcModel> nomenclList, List<DOC_XML_ITEM> documentList, InnInvCreationParamsVM createParams)
        {
            // Numbers come from one of two sources. If the parameters hold a user ordering for
            // this case, a document's number is its position in that list plus one: the list [30,
            // 10, 20] gives 30→1, 10→2, 20→3, and the number is also written onto the document.
            // Otherwise the NumInKeep value from the register card is used. Cards not in
            // documentList are skipped, so a skipped document leaves a gap that
            // CheckNumInKeepBreaks reports.
            var res = new Dictionary<int, int>();
            if (createParams.numeration.ContainsKey(deloIsn))
            {
                foreach (var item in createParams.numeration[deloIsn])
                {
                    var x = documentList.Where(t => t.SedIsn == item).FirstOrDefault();
                    if (null != x)
                    {
                        // IndexOf returns the first position of the Isn, so the number matches the
                        // loop position as long as each Isn occurs only once in the list.
                        res.Add(x.SedIsn, createParams.numeration[deloIsn].IndexOf(item)+1);
                        x.NumberInKeeping = createParams.numeration[deloIsn].IndexOf(item) + 1;
                    }
                }
            }
            else
            {
                foreach (var item in nomenclList)
                {
                    var x = documentList.Where(t => t.SedIsn == item.Isn).FirstOrDefault();
                    if (null != x)
                    {
                        res.Add(x.SedIsn, item.NumInKeep);
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Проверяет, есть ли разрывы в нумерации и возвращает первый порядковый номер документа после разрыва
        /// </summary>
        /// <param name="numInKeepDict"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        private static bool CheckNumInKeepBreaks(Dictionary<int, int> numInKeepDict, out int number)
        {
            // Sorts by number and compares each value with its expected position 1, 2, 3 and so
            // on; the first mismatch sets number to the expected value. Values 1, 2, 4 give 3, and
            // values 0, 1, 2 give 1. Duplicates also show up here: 1, 1, 2 mismatches at position
            // 2. An empty dictionary returns false.
            bool result = false;
            number = 0;
            var orderedList = numInKeepDict.OrderBy(x => x.Value).ToList();
            int numInKeepListCheck = 0;
            foreach (var intint in orderedList)
            {
                numInKeepListCheck++;
                if (!(intint.Value == numInKeepListCheck))
                {
                    number = numInKeepListCheck;
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Numbers the documents 1 to n in list order and tries to write each number back to the
        /// card's NumInKeep property. The check that the property exists runs again for every
        /// document.
        /// </summary>
        private static void AssignNumeration(List<DOC_XML_ITEM> documentList)
        {
            int currentNumber = 1;
            foreach (var document in documentList)
            {
                document.NumberInKeeping = currentNumber;
                try
                {
                    // The number is written back to the register card only when IsDpExistsInDb
                    // returns true. A failure while writing is logged and never stops the
                    // numbering.
                    bool numIKExists = Task.Run(() => AddPropsUtils.IsDpExistsInDbAsync("NumInKeep")).GetAwaiter().GetResult();
                    if(numIKExists) EdDelo.StoredProcs.EDIT_AR(document.SedIsn, "NumInKeep", null, currentNumber.ToString());
                }
                catch (Exception ex)
                {
                    InnInvLogger.Instance.Write("Возникла ошибка при занесении numinkeep в дело.");
                    TraceLogger.Instance.Write("Возникла ошибка при занесении numinkeep в дело.\r\n" + ex.GetRootMessage());
                }

                currentNumber++;
            }
        }

        /// <summary>
        /// Numbers the files from 1 within each document, in DocFiles order, starting again at 1
        /// for the next document. CheckFiles adds a file's separate signature files before the file
        /// itself, so those come first. These numbers replace the 0 that every file received from
        /// CreateNewDocFile.
        /// </summary>
        private static void AssignHashNumbers(List<DOC_XML_ITEM> documentList)
        {
            foreach (var doc in documentList)
            {
                int hashNum = 1;
                foreach (var file in doc.DocFiles)
                {
                    file.DocumentHashNumber = hashNum;
                    hashNum++;
                }
            }
        }

        /// <summary>
        /// Total size in bytes of a document's files, from the lengths recorded by
        /// CreateNewDocFile. An empty list gives 0.
        /// </summary>
        private static long CalculateFilesVolume(List<DOC_FILE> filesList)
        {
            long result = 0;
            foreach (var file in filesList)
            {
                result = result + file.Volume;
            }
            return result;
        }

        /// <summary>
        /// Computes two hashes for a document: HashED from its file hashes in hash-number order,
        /// and HashEDMetadata from the metadata XML describing the document and its files. deloIsn
        /// is passed to ElectronicObject_XmlDoc.Create as text. Returns the path of the written XML
        /// for CreateIpoFile.
        /// </summary>
        private static string CalculateHash(string deloIsn, DOC_XML_ITEM document)
        {
            //Обработка файлов
            var hashesCollection =
                document.DocFiles.OrderBy(x => x.DocumentHashNumber).Select(x => x.HashCode);
            // CalcBeltOfContent is given the files' hash strings rather than their bytes, in
            // hash-number order, so reordering the files changes HashED.
            document.HashED =
                BeltCalculator.CalcBeltOfContent(hashesCollection);

            List<ElectronicObjectFile> electrObjList = new List<ElectronicObjectFile>();
            int filenum = 1;
            // Files go into the metadata XML in the same order that was used for HashED.
            foreach (var file in document.DocFiles.OrderBy(x => x.DocumentHashNumber))
            {
                var eoFile = GetElectronicObjectFile(file);
                electrObjList.Add(eoFile);
                filenum++;
            }

            // The cast of NumberInKeeping to uint assumes numbering has already made it positive.
            var xDocument = new ElectronicObject_XmlDoc().Create(deloIsn, (uint)document.NumberInKeeping,
                document.IdentificationCode,
                document.Title,
                "Наименование документа",
                document.OwnerName,
                document.ClassDoc?.Code,
                document.DocLang.Select(x => x.Code).ToList(),
                document.HasRkk,
                document.NeedSanction,
                document.Keywords,
                document.ObjectType?.Code,
                document.Note,
                document.CreateTs,
                document.SourceApproveTs,
                electrObjList);

            // Every document overwrites the same temporary eoDoc.xml. CreateIpoFile must read
            // it before the next document is processed, which the loop in worker_DoWork does.
            var resultPath = Path.Combine(AppFolders.Folder_TEMP, "eoDoc.xml");
            using (XmlTextWriter wr = new XmlTextWriter(resultPath,
                new UTF8Encoding(false)))
            {
                xDocument.Save(wr);
            }

            // The metadata hash is taken over the file as written, so it depends on the UTF-8
            // encoding without byte order mark chosen above.
            document.HashEDMetadata = BeltCalculator.CalcBeltOfFile(resultPath);
            return resultPath;
        }
        /// <summary>
        /// The content bytes are copied at once, and FileSize is their length. No signatures are
        /// attached (EdsCount 0), Hash is the HashEDMetadata passed in, and the stored name is
        /// eoDoc.xml for every document.
        /// </summary>
        private static IPO_FILE CreateIpoFile(string hash, string pathToContent)
        {
            var fileEntity = new IPO_FILE()
            {
                FileType = IpoFileTypeKind.DocXml,
                Hash = hash,
                EdsCount = 0,
                IsDeleted = false,
                FullFileName = "eoDoc.xml"
            };

            var content = new IPO_FILE_CONTENT()
            {
                Content = System.IO.File.ReadAllBytes(pathToContent)
            };

            fileEntity.FileContent = content;
            fileEntity.FileSize = content.Content.Length;

            return fileEntity;
        }

        /// <summary>
        /// Функция создания списка электронного документа
        /// </summary>
        /// <param name="documentList"></param>
        /// <returns></returns>
        private static List<ElectronicDocument_Element>
                GetElectrDocumentCollection(List<DOC_XML_ITEM> documentList)
        {
            // Builds one element per document in list order and chains them: each element receives
            // the HashED and HashEDMetadata of the document before it, and the first gets null for
            // both. For documents A, B and C, B carries A's hashes and C carries B's, so the list
            // must already be sorted by NumberInKeeping.
            string lastHash = null;
            string lastHashED = null;

            List<ElectronicDocument_Element> result = new List<ElectronicDocument_Element>();

            //Хесш последнего документа в выборке

            foreach (var doc in documentList)
            {
                var eDoc = new ElectronicDocument_Element(doc.NumberInKeeping,
                    doc.CreateTs,
                    doc.Title,
                    doc.FileCount,
                    doc.VolumeFileDocument,
                    lastHashED,
                    lastHash,
                    doc.HashED,
                    doc.HashEDMetadata,
                    doc.NoteED);
                result.Add(eDoc);

                lastHashED = doc.HashED;
                lastHash = doc.HashEDMetadata;
            }

            return result;
        }

        /// <summary>
        /// Приведение к виду ElectronicObjectFile
        /// </summary>
        /// <param name="df"></param>
        /// <returns></returns>
        private static ElectronicObjectFile GetElectronicObjectFile(DOC_FILE df)
        {
            // Copies only the name, size, file hash and creation time into the object used by the
            // metadata XML. The hash number, file kind and signatures are not carried over.
            var result = new ElectronicObjectFile();
            result.FileName = df.Name;
            result.Volume = df.Volume;
            result.HashCode = df.HashCode;
            result.CreateTs = df.CreateTs;
            return result;
        }



        /// <summary>
        /// Проверяет, не добавлено ли уже данное дело в опись
        /// </summary>
        /// <param name="nomenclDelo"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private static bool CheckIfDeloHaveNonDeletedInventories(NomenclDeloModel nomenclDelo, out ProgressMessage error)
        {
            // Returns true, meaning an error, when the case already has a row whose IDXmlInInv is
            // set; the save step fills that field with the new inventory's Id. A case with no row,
            // or with IDXmlInInv null, passes. The read uses AsNoTracking and its own context.
            using (var context = new IPOContext())
            {
                var deloInBase = context.DELO_LIST_ITEMS.AsNoTracking().Where(x => x.ISN == nomenclDelo.ISN_LCLASSIF).FirstOrDefault();
                if (null != deloInBase && deloInBase.IDXmlInInv != null)
                {
                    error = new ProgressMessage(nomenclDelo.Index + " " + nomenclDelo.CLASSIF_NAME, "В деле уже есть актуальная внутренняя опись", ProgressMessageKind.Error, OperationKind.ПроверкаДела);
                    return true;
                }
            }
            error = new ProgressMessage();
            return false;
        }

        /// <summary>
        /// Проверка длины наименования дела
        /// </summary>
        /// <param name="nomenclDelo"></param>
        /// <param name="cutTitle"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private static bool CheckDeloTitle(NomenclDeloModel nomenclDelo, bool cutTitle,
            out ProgressMessage error)
        {
            // Returns true, meaning an error, only when long names are not allowed and the case
            // title is longer than 500 characters. With cutTitle the title is instead shortened
            // when it is saved. A null case passes.
            using (var context = new IPOContext())
            {
                if (nomenclDelo != null && !cutTitle && nomenclDelo.CLASSIF_NAME.Length > 500)
                {
                    error = new ProgressMessage(nomenclDelo.Index + " " + nomenclDelo.CLASSIF_NAME, "Заголовок дела содержит более 500 символов", ProgressMessageKind.Error, OperationKind.ПроверкаДела);
                    return true;
                }
            }
            error = new ProgressMessage();
            return false;
        }

        /// <summary>
        /// Проверка длины имен документов
        /// </summary>
        /// <param name="documents"></param>
        /// <param name="cutTitle"></param>
        /// <param name="logMessage"></param>
        /// <returns></returns>
        private static bool CheckDocumentsTitle(List<DocRcModel> documents, bool cutTitle, out string logMessage)
        {
                // Returns true when the titles are acceptable, the opposite sense to the Check...
                // methods above. With cutTitle every list passes. Otherwise each annotation longer
                // than 1500 characters is listed in logMessage, one per line as "№ <number> от
                // <date>". Null annotations pass and later get the fixed "not specified" title.
                if (cutTitle)
                {
                    logMessage = "";
                    return true;
                }
                else
                {
                    var tooLongDocNames = documents.Where(x => x.ANNOTAT != null && x.ANNOTAT.Length > 1500).ToList();
                    if (tooLongDocNames.Count > 0)
                    {
                        StringBuilder stb = new StringBuilder();
                        foreach (var item in tooLongDocNames)
                        {
                            if (stb.Length == 0)
                                stb.Append($"№ {item.FREE_NUM} от {item.DOC_DATE.ToShortDateString()}");
                            else
                                stb.Append($"\r\n№ {item.FREE_NUM} от {item.DOC_DATE.ToShortDateString()}");
                        }
                        logMessage = stb.ToString();
                        return false;
                    }
                    else
                    {
                        logMessage = "";
                        return true;
                    }
                };
        }

        /// <summary>
        /// Проверяет наличие в БД указанных кодов языка и возвращает коллекцию валидных
        /// </summary>
        /// <param name="langCodes"></param>
        /// <returns></returns>
        private static List<DOC_LANGUAGE_CL_ITEM> GetActualLanguages(List<string> langCodes)
        {
            // Loads the whole language dictionary once and keeps, in rubric order, each code that
            // matches after lowercasing. Codes not in the dictionary are dropped without a
            // message, and a code repeated in the rubrics appears twice in the result.
            using (var context = new IPOContext())
            {
                var dbLanguages = context.DOC_LANGUAGE_CL_ITEMS.ToList();
                var actualLanguages = new List<DOC_LANGUAGE_CL_ITEM>();
                foreach (var item in langCodes)
                {
                    var lang = dbLanguages.Where(x => x.Code == item.ToLower()).FirstOrDefault();

                    if (null != lang)
                    {
                        actualLanguages.Add(lang);
                    }
                }
                return actualLanguages;
            }
        }

        /// <summary>
        /// Проверяет наличие в БД указанного кодов типа и возвращает его (или null, если не содержится)
        /// </summary>
        /// <param name="typeCodes"></param>
        /// <returns></returns>
        private static DOC_TYPE_CL_ITEM GetActualType(List<string> typeCodes)
        {

            // Returns the first rubric code, in rubric order, that exists in the type dictionary,
            // or null if none does. Unlike languages, the codes are compared exactly, without
            // lowercasing.
            using (var context = new IPOContext())
            {
                var dbTypeItems = context.DOC_TYPE_CL_ITEMS.ToList();

                DOC_TYPE_CL_ITEM resultType = null;

                foreach (var item in typeCodes)
                {
                    var type = dbTypeItems.Where(x => x.Code == item).FirstOrDefault();

                    if (null != type)
                    {
                        resultType = type;
                        break;
                    }
                }
                return resultType;
            }
        }

        /// <summary>
        /// Проверяет наличие в БД указанного кодов класса и возвращает его (или null, если не содержится)
        /// </summary>
        /// <param name="classCodes"></param>
        /// <returns></returns>
        private static DOC_CLASS_CL_ITEM GetActualClass(List<string> classCodes)
        {
            // Applies the same first-match rule as GetActualType to the class dictionary.
            using (var context = new IPOContext())
            {
                var dbClassItems = context.DOC_CLASS_CL_ITEMS.ToList();

                DOC_CLASS_CL_ITEM resultClass = null;

                foreach (var item in classCodes)
                {
                    var class_cl_item = dbClassItems.Where(x => x.Code == item).FirstOrDefault();

                    if (null != class_cl_item)
                    {
                        resultClass = class_cl_item;
                        break;
                    }
                }
                return resultClass;
            }
        }

        /// <summary>
        /// Builds a DOC_FILE from a file already on disk: the hash comes from BeltCalculator over
        /// the file, Volume from its length in bytes, and Edses starts as an empty list for the
        /// caller to fill. For signature files the content first goes through
        /// CheckSigContentAndConvertToBase64, so hash and size are taken after that step.
        /// DocumentHashNumber stays as given, and every caller passes 0, until AssignHashNumbers
        /// runs.
        /// </summary>
        private static DOC_FILE CreateNewDocFile(string datFilePath, DateTime Date_CR, int docHashNum, int EDScnt,
            int Isn, DocFileKind docFileKind, string Descript)
        {
            var docFile = new DOC_FILE
            {
                LocalPath = datFilePath,
                CreateTs = Date_CR,
                DocumentHashNumber = docHashNum,
                EDSCount = EDScnt,
                Encoding = null,
                SedIsn = Isn,
                FileKind = docFileKind,
            };
            if(docFileKind==DocFileKind.Файл_Подписи)
               SignUtils.CheckSigContentAndConvertToBase64(datFilePath, true);
            docFile.HashCode = BeltCalculator.CalcBeltOfFile(datFilePath);
            docFile.Name = Descript;

            InnInvLogger.Instance.Write(string.Format("Файл '{0}' (isn: {1})\r\nхеш: '{2}'", docFile.Name,
                docFile.SedIsn, docFile.HashCode));

            docFile.Volume = new System.IO.FileInfo(datFilePath).Length;
            docFile.Edses = new List<DOC_FILE_EDS>();

            return docFile;
        }

        private static bool IsDeloHaveErrors(NomenclDeloModel delo, DepartmentModel depModel, List<ProgressMessage> errors, InnInvCreationParamsVM formingParams, out bool checkInCreated)
        {
            // Runs all five checks without stopping at the first, so every problem reaches errors,
            // and returns true if any check failed. The check-in runs first; when it succeeds the
            // check-in is held even if a later check fails, and checkInCreated tells the caller to
            // release it.
            bool result = false;

            ProgressMessage error;

            checkInCreated = !CheckCheckIn(delo, out error);
            if (!checkInCreated)
            {
                errors.Add(error);
                result = true;
            }
            if (CheckDeloEndYear(delo, out error))
            {
                errors.Add(error);
                result = true;
            }
            if (CheckStorageTime(delo, out error))
            {
                errors.Add(error);
                result = true;
            }
            if (CheckIfDeloHaveNonDeletedInventories(delo, out error))
            {
                errors.Add(error);
                result = true;
            }
            if (CheckDeloTitle(delo, formingParams.LongNamesFlag == 1, out error))
            {
                errors.Add(error);
                result = true;
            }
            return result;
        }

        private static bool CheckCheckIn(NomenclDeloModel delo, out ProgressMessage message)
        {
            // Returns true when the case is already checked in elsewhere, an error whose text
            // comes from CheckIn.GetError. Otherwise it creates a check-in for forming an internal
            // inventory and returns false. The caller inverts the result to learn whether it now
            // holds the check-in.
            var checkInResult = CheckIn.CheckCheckIn(CheckInTargetType.ISNDelo, delo.ISN_LCLASSIF);
            if (!checkInResult)
            {
                string errorText = CheckIn.GetError(CheckInTargetType.ISNDelo, delo.ISN_LCLASSIF);
                message = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, errorText, ProgressMessageKind.Error, OperationKind.ПроверкаДела);
                return true;
            }
            CheckIn.CreateCheckIn(OperationType.Формирование_внутренней_описи, delo.ISN_LCLASSIF, CheckInTargetType.ISNDelo);

            message = new ProgressMessage();
            return false;
        }
        /// <summary>
        /// Проверяет наличие конечной даты дела
        /// </summary>
        /// <param name="delo"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private static bool CheckDeloEndYear(NomenclDeloModel delo, out ProgressMessage error)
        {
            // A case without an end year is rejected because both the closing date and the
            // inventory file name are built from END_YEAR.
            if (delo.END_YEAR == null)
            {
                error = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "В деле не проставлена дата закрытия", ProgressMessageKind.Error, OperationKind.ПроверкаДела);
                return true;
            }
            error = new ProgressMessage();
            return false;
        }
        /// <summary>
        /// Проверяет, распознан ли признак хранения дела
        /// </summary>
        /// <param name="delo"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        private static bool CheckStorageTime(NomenclDeloModel delo, out ProgressMessage error)
        {
            // Rejecting a null Storage here lets the save step read Storage.Value and lets
            // CheckType and CheckClass compare Storage with END_OF_NEED.
            if (delo.Storage == null)
            {
                error = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Не удалось распознать признак хранения дела", ProgressMessageKind.Error, OperationKind.ПроверкаДела);
                return true;
            }
            error = new ProgressMessage();
            return false;
        }
        /// <summary>
        /// Изменяет статус дела в БД
        /// </summary>
        /// <param name="deloIsn"></param>
        /// <param name="status"></param>
        private static void ChangeDeloStatus(int deloIsn, DeloItemStatusKind status)
        {
            // Saves at once through its own context, independent of any transaction the caller
            // holds. For a case with no row it does nothing. StatusDate is set to the local time
            // of the change.
            using (var context = new IPOContext())
            {
                var delo = context.DELO_LIST_ITEMS.Where(x => x.ISN == deloIsn).FirstOrDefault();
                if (null != delo)
                {
                    delo.Status = status;
                    delo.StatusDate = DateTime.Now;
                    context.SaveChanges();
                }
            }
        }
        /// <summary>
        /// Проверяет файлы РК на наличие ошибок во время формирования внутренней описи
        /// </summary>
        /// <param name="document">Рассматриваемый документ</param>
        /// <param name="docNum">Номер рассматриваемого документа</param>
        /// <param name="docDate">Дата рассматриваемого документа</param>
        /// <param name="createParams"></param>
        /// <param name="errorsList">Ошибки в процессе формирования внутренней описи</param>
        /// <param name="hasRkk">Есть ли у документа РКК</param>
        /// <returns></returns>
        private static List<DOC_FILE> CheckFiles(EdRcOut document, string docNum, DateTime docDate, InnInvCreationParamsVM createParams, List<string> errorsList, out bool hasRkk)
        {
            // Downloads each card file into its own GUID subfolder of the temp folder so that
            // names from different files cannot collide, then validates and hashes it. Each file
            // is either added to the list, skipped with a note in errorsList, or stops the case
            // with an exception. After all files are handled, files repeated with the same name
            // and hash also stop the case.
            hasRkk = false;
            var documentFileList = new List<DOC_FILE>();

            var edg = EosLogic.GetRc(document.Isn);

            InnInvLogger.Instance.Write(string.Format("Кол-во файлов в РК - {0}", edg.FILESCNT));

            foreach (EApi.Files file in edg.Files)
            {
                try
                {
                    InnInvLogger.Instance.Write(string.Format("Обработка файла {0}(isn: {1})",
                        file.Descript, Convert.ToInt32(file.Isn)));
                    var tmpDir = Path.Combine(AppFolders.Folder_TEMP, Guid.NewGuid().ToString());
                    if (!Directory.Exists(tmpDir))
                        Directory.CreateDirectory(tmpDir);

                    // A file whose Contents is DBNull stops the case with the rights error kind.
                    if (file.Contents is DBNull)
                    {
                        throw new StopFormingException(StopFormingErrorKind.Права, DateTime.Now);
                    }

                    // PREPARE is retried up to 60 times until the folder holds a file. After each
                    // failed attempt the loop's increment clause waits one second and checks the
                    // register connection, so a slow download can wait about a minute. The check
                    // after the loop turns a still-empty folder into an error naming the file.
                    for (int i = 0; i < 60; i++, Thread.Sleep(1000), SedConnector.CheckConnection())
                    {
                        file.Contents.PREPARE(tmpDir);
                        var res = Directory.GetFiles(tmpDir);
                        if (res.Length != 0)
                        {
                            break;
                        }
                    }
                    if (Directory.GetFiles(tmpDir).Length == 0)
                        throw new Exception(string.Format("Не удалось выгрузить файл {0}", file.Descript));
                    // Only the first file in the folder is used.
                    var fileResult = Directory.GetFiles(tmpDir)[0];

                    var fileInfo = new FileInfo(fileResult);
                    #region Проверка pdfa
                    // With SendOnlyPdfA1A2, a file must have "pdf" in its extension and pass
                    // PdfAHelper.IsPdfA1A2; otherwise the file is skipped, not the document. Both
                    // checks throw CheckFilesSkipFileException, which is caught below.
                    if (createParams.SendOnlyPdfA1A2)
                    {
                        if (!fileInfo.Extension.ToLower().Contains("pdf"))
                        {
                            InnInvLogger.Instance.Write("Не является файлом .pdf");
                            throw new CheckFilesSkipFileException(CheckFilesExceptionType.FileNotPdfA1A2)
                            {
                                EdsIsn = Convert.ToInt32(file.Isn),
                                FileName = file.Descript,
                                FileDate = file.Date_CR
                            };
                        }
                        if (!PdfAHelper.IsPdfA1A2(fileResult))
                        {
                            InnInvLogger.Instance.Write("Не является файлом формата pdf/A1, А2");
                            throw new CheckFilesSkipFileException(CheckFilesExceptionType.FileNotPdfA1A2)
                            {
                                EdsIsn = Convert.ToInt32(file.Isn),
                                FileName = file.Descript,
                                FileDate = file.Date_CR
                            };
                        }
                    }
                    #endregion
                    string fileDescript = Convert.ToString(file.Descript);
                    // hasRkk is set only for files that got past the PDF/A checks, and the name is
                    // compared without regard to case.
                    if (fileDescript.Equals("РКК.pdf", StringComparison.OrdinalIgnoreCase)) hasRkk = true;

                    // An empty download stops the whole case rather than skipping just the file.
                    if (fileInfo.Length <= 0)
                    {
                        throw new CheckFilesStopFormingException(CheckFilesExceptionType.FileSizeError)
                        {
                            DocNum = docNum,
                            DocDate = docDate,
                            FileName = file.Descript,
                            FileDate = file.Date_CR,
                        };
                    }

                    // Long descriptions are shortened here before they become the stored file
                    // name.
                    string fileName = GetFileName(fileDescript);

                    // Valid signatures of the file are attached to it as DOC_FILE_EDS records.
                    // Signatures that CheckEdsesInFile turns into separate files go into
                    // documentFileList before this file is added. A missing or non-date Date_CR
                    // becomes DateTime.MinValue.
                    if (Convert.ToInt32(file.EDScnt) > 0)
                    {
                        var timeForSort = DateTime.MinValue;
                        if (file.Date_CR is DateTime)
                            timeForSort = (DateTime)file.Date_CR;

                        var edsList = CheckEdsesInFile(documentFileList, file, createParams, errorsList,
                            fileName, docNum, docDate);

                        var docFile = CreateNewDocFile(fileInfo.FullName, timeForSort,
                           0, edsList.Count,
                           Convert.ToInt32(file.Isn), DocFileKind.Файл_Документа, fileName);
                        docFile.Edses.AddRange(edsList);
                        documentFileList.Add(docFile);
                    }
                    else
                    {
                        DateTime timeForSort = DateTime.MinValue;

                        if (file.Date_CR is DateTime)
                            timeForSort = (DateTime)file.Date_CR;

                        var docFile = CreateNewDocFile(fileInfo.FullName, timeForSort,
                            0, 0,
                            Convert.ToInt32(file.Isn), DocFileKind.Файл_Документа, fileName);

                        documentFileList.Add(docFile);
                    }

                }
                catch (CheckFilesSkipFileException ex)
                {
                    // MultiEds comes from CheckEdsesInFile under the skip setting and is raised to
                    // skipping the whole document. The other skip type drops only this file and
                    // records a note, which shows the file's Isn through EdsIsn.
                    if (ex.ExceptionType == CheckFilesExceptionType.MultiEds)
                    {
                        throw new CheckFilesSkipDocumentException(ex.FileName, ex.FileDate, Convert.ToInt32(ex.EdsIsn), Convert.ToInt32(file.Isn));
                    }
                    var errormsg = string.Format("В документе №{0} от {1} файл {2} от {3} (ID СЭД {4}) не является файлом формата pdf/A1, А2. Файл не будет включен в опись.",
                            docNum, docDate.ToShortDateString(),
                            ex.FileName, ex.FileDate, ex.EdsIsn);
                    errorsList.Add(errormsg);
                }
                catch (XmlException ex)
                {
                    // An XmlException while processing the file is reported as a signature error
                    // and stops the case.
                    var cff = new CheckFilesStopFormingException(CheckFilesExceptionType.EdsError)
                    {
                        DocNum = docNum,
                        DocDate = docDate,
                        FileName = file.Descript,
                        FileDate = file.Date_CR,
                    };
                    throw cff;
                }
                catch (ArgumentException ex)
                {
                    // An ArgumentException is treated as a name error when the description
                    // contains characters that are invalid in a path. Any other ArgumentException
                    // is rethrown to the caller.
                    if (!IsValidFilename(Convert.ToString(file.Descript)))
                    {
                        var cff = new CheckFilesStopFormingException(CheckFilesExceptionType.NameError)
                        {
                            DocNum = docNum,
                            DocDate = docDate,
                            FileName = file.Descript,
                            FileDate = file.Date_CR,
                        };
                        throw cff;
                    }
                    throw ex;
                }
                finally
                {
                    // UNPREPARE runs for every file that had contents, whatever the outcome. Its
                    // own failure is ignored so that it cannot hide the original exception.
                    try
                    {
                        if (!(file.Contents is DBNull))
                            file.Contents.UNPREPARE();
                    }
                    catch
                    {
                    }

                }
            }

            #region Проверка дубликации файлов

            Dictionary<string, string> fileNameWithHash = new Dictionary<string, string>();
            // Files are grouped by the pair of hash and name. Two files both named a.pdf with the
            // same content form a group of 2 and stop the case. The same content under different
            // names, or the same name with different content, passes. Each duplicated name is
            // listed once.
            var hashGroup = documentFileList.GroupBy(f => new { f.HashCode, f.Name });
            foreach (var group in hashGroup)
            {
                var hash = group.Key.HashCode;
                var name = group.Key.Name;
                int hashcnt = group.Count();

                if (hashcnt > 1)
                {
                    var f = group.Key.Name;
                    var h = group.Key.HashCode;

                    if (!fileNameWithHash.ContainsKey(f))
                        fileNameWithHash.Add(f, h);
                }
            }
            if (fileNameWithHash.Count > 0)
                throw new FilesDuplicateException(docNum, docDate.ToShortDateString(), fileNameWithHash);

            #endregion

            return documentFileList;
        }

        /// <summary>
        /// Проверяет ЭЦП в каждом файле - наличие многострочного OID(1.7.1). В результате проверка
        /// добавляет ЭЦП в список для файла с созданием нового файла, если пользователь установил соответствующую
        /// настройку.
        /// </summary>
        /// <param name="docFiles">Список DOC_FILE, куда добавляются файлы ЭЦП</param>
        /// <param name="file">Обрабатываемый файл</param>
        /// <param name="createParams"></param>
        /// <param name="errorsList">Список ошибок, которые будут выведены в лог внутренней описи</param>
        /// <param name="fileName"></param>
        /// <param name="docNum"></param>
        /// <param name="docDate"></param>
        /// <returns></returns>
        private static List<DOC_FILE_EDS> CheckEdsesInFile(List<DOC_FILE> docFiles, EApi.Files file, InnInvCreationParamsVM createParams, List<string> errorsList,
            string fileName, string docNum, DateTime docDate)
        {
            // For each signature of the file, saves it to a temp .sig file, reads the signer info
            // used in messages, and tests it with IsSigContainsPkcs7Data. Normal signatures become
            // DOC_FILE_EDS records in the returned list. A flagged signature is handled by
            // SelectedOperationMultiAttr: stop the case, skip the document, leave the signature
            // out with a note, or add it to docFiles as a separate .sig file. A failure of the
            // test itself aborts the case with a plain Exception.
            var edsList = new List<DOC_FILE_EDS>();

            int sfpIndex = 1;
            foreach (EApi.FileEDS f in file.EDS)
            {
                string signname; DateTime? signtime; string signinfo; string signPath;
                string signcon = GetSignContent(f, out signPath);
                PkcsUtils.ExtractSignerInfoAndSigningTime(signcon, out signinfo, out signtime, out signname);

                bool signHaveAttr = false; //содержатся ли в ЭЦП атрибуты
                try
                {
                    signHaveAttr = SignUtils.IsSigContainsPkcs7Data(signPath);
                }
                catch
                {
                    throw new Exception(String.Format(
                                                    "Ошибка при проверке ЭЦП на многострочный OID 1.7.1 (неверное содержимое ЭЦП). Документ №{0} номер от {1}, файл {2} (ISN {3}).",
                                                    docNum,
                                                    docDate.ToShortDateString(), file.Descript,file.Isn));
                }
                if (signHaveAttr)
                {
                    InnInvLogger.Instance.Write(
                        String.Format("В файле {0} (ID СЭД {1}), ЭЦП (ID СЭД {2}) {3} присутствует ЭЦП с неверным форматом (многострочный OID 1.7.1).",
                                      file.Descript, file.Isn, f.Isn, signinfo));
                    if (createParams.SelectedOperationMultiAttr == IsHaveAtributeOperationKind.ОстановитьФормирование)
                    {
                        throw new CheckFilesStopFormingException(default(CheckFilesExceptionType))
                        {
                            DocNum = docNum,
                            DocDate = docDate,
                            EdsIsn = Convert.ToInt32(f.Isn),
                            FileName = file.Descript,
                            FileDate = file.Date_CR
                        };
                    }
                    if (createParams.SelectedOperationMultiAttr == IsHaveAtributeOperationKind.Пропустить)
                    {
                        throw new CheckFilesSkipFileException(CheckFilesExceptionType.MultiEds)
                        {
                            EdsIsn = Convert.ToInt32(f.Isn),
                            FileName = file.Descript,
                            FileDate = file.Date_CR
                        };
                    }
                    if (createParams.SelectedOperationMultiAttr == IsHaveAtributeOperationKind.НеПередаватьЭЦП)
                    {
                        errorsList.Add(String.Format(
                                                    "В документе №{0} от {1} в файле {2} (ID СЭД {3}), ЭЦП (ID СЭД {4}) {5} присутствует ЭЦП с неверным форматом (многострочный OID 1.7.1). Файл будет передан без этой ЭЦП.",
                                                    docNum,
                                                    docDate.ToShortDateString(), file.Descript, file.Isn,
                                                    f.Isn, signinfo));
                    }
                    if (createParams.SelectedOperationMultiAttr == IsHaveAtributeOperationKind.ПередаватьЭЦПвВидеФайла)
                    {
                        var timeForSort = DateTime.Now;
                        if (f.SignDate is DateTime)
                            timeForSort = (DateTime)f.SignDate;

                        // Separate signature files are named after the source file plus a running
                        // number that counts only such files, so report.pdf gives
                        // report.pdf.1.sig, then report.pdf.2.sig. A missing sign date is recorded
                        // as the current time.
                        string newName = String.Format("{0}.{1}.sig", fileName, sfpIndex); sfpIndex++;
                        string dPath = signPath;
                        var docFile = CreateNewDocFile(dPath, timeForSort,
                           0, 0,
                           Convert.ToInt32(f.Isn), DocFileKind.Файл_Подписи, newName);

                        docFiles.Add(docFile);
                    }
                }
                else
                {
                    var dFile = new DOC_FILE_EDS
                    {
                        FileEdsIsn = Convert.ToInt32(f.Isn),
                        FileIsn = Convert.ToInt32(file.Isn),
                        SignKind = f.SignKind.Name
                    };
                    // CreateTs is set only when SignDate holds a DateTime.
                    if (f.SignDate is DateTime) dFile.CreateTs = f.SignDate;
                    edsList.Add(dFile);
                }
            }
            return edsList;
        }

        /// <summary>
        /// If the name without its extension is longer than 187 characters, the first 187
        /// characters of the full description are kept and the extension is appended. A
        /// 200-character name plus ".pdf" becomes 187 characters plus ".pdf". Shorter names are
        /// returned unchanged.
        /// </summary>
        private static string GetFileName(string fileDescript)
        {
            var newDescript = fileDescript;
            if (Path.GetFileNameWithoutExtension(fileDescript).Length > 187)
            {
                var ext = Path.GetExtension(fileDescript);
                var fname = fileDescript.Substring(0, 187);
                newDescript = fname + ext;
            }
            return newDescript;
        }
        /// <summary>
        /// Получает контент ЭЦП из записи СЭД и выгружает его во временный файл
        /// </summary>
        /// <param name="fileEDS"></param>
        /// <param name="filePath">Возвращает путь к файлу ЭЦП</param>
        /// <returns></returns>
        private static string GetSignContent(EApi.FileEDS fileEDS, out string filePath)
        {
            // Writes the signature under a fresh GUID name in the temp folder, so signatures never
            // overwrite each other, passes the file through CheckSigContentAndConvertToBase64, and
            // returns its text. filePath points to the same file that CheckEdsesInFile then tests
            // and may store as a separate signature file.
            InnInvLogger.Instance.Write(string.Format("ЭЦП (isn:{0})", fileEDS.Isn));

            string fileName = string.Format("{0}.sig", Guid.NewGuid());
            InnInvLogger.Instance.Write("Имя для выгрузки ЭЦП " + fileName);
            filePath = Path.Combine(AppFolders.Folder_TEMP, fileName);

            InnInvLogger.Instance.Write("Путь для выгрузки ЭЦП " + filePath);
            fileEDS.SaveToFile(filePath);

            InnInvLogger.Instance.Write(System.IO.File.Exists(filePath)
                ? "Файл ЭЦП выгружен"
                : "Файл ЭЦП не выгружен");
            SignUtils.CheckSigContentAndConvertToBase64(filePath, true);
            string result = System.IO.File.ReadAllText(filePath);
            return result;
        }

        private static void WriteHeaderToLog(InnInvCreationParamsVM iiCreateParams, int deloListCount)
        {
            // Writes the header, then one line per creation option, each text taken from the
            // parameters object.
            InnInvLogger.Instance.WriteHeaderForInnInvCreate(DatabaseLogic.CurrentUser.Login, DatabaseLogic.CurrentUser.FIO, AppVariables.SysVersion, deloListCount);
            InnInvLogger.Instance.Write(iiCreateParams.GetEmptyDocNumberInDeloString);
            InnInvLogger.Instance.Write(iiCreateParams.GetEmptyDocLangInRkString);
            InnInvLogger.Instance.Write(iiCreateParams.GetEmptyDocTypeInRkString);
            InnInvLogger.Instance.Write(iiCreateParams.GetEmptyDocClassInRkString);
            InnInvLogger.Instance.Write(iiCreateParams.GetNoFilesInDocumentString);
            InnInvLogger.Instance.Write("Составитель вн.описи: " + iiCreateParams.InnInvCreatorFio + ", " + iiCreateParams.InnInvCreatorPos);
            InnInvLogger.Instance.Write(iiCreateParams.GetUseSelectedCertForEdsString);
            InnInvLogger.Instance.Write(iiCreateParams.GetPassRkNoteToAisString);
            InnInvLogger.Instance.Write(iiCreateParams.GetGenerateInnInvDocxString);
            InnInvLogger.Instance.Write(iiCreateParams.GetOperationMultiAttr);
            InnInvLogger.Instance.Write(iiCreateParams.GetLongRecordsString);
            InnInvLogger.Instance.Write(iiCreateParams.GetSendonlyPdfA);
        }

        /// <summary>
        /// Метод на основы EosLCAPI.IsRubr, но выдает список всех подошедших рубрик языка
        /// </summary>
        /// <param name="edRc"></param>
        /// <returns></returns>
        private static List<string> SelectPKLangRubrics(EdRcOut edRc)
        {
            // Takes every rubric whose index contains "яз." in any case and keeps its last three
            // characters as the language code, so an index ending in ".abc" yields "abc". No match
            // gives an empty list, which CheckLanguages treats as no language.
            var pkLangCodes = new List<string>();

            foreach (EdDelo.EdRubric rub in edRc.Rubrics)
            {
                string rubrRs = rub.Index;

                if (rubrRs.ContainsIgnoreCase("яз."))
                    pkLangCodes.Add(rubrRs.Substring(rubrRs.Length - 3));
            }

            return pkLangCodes;
        }
        /// <summary>
        /// Метод на основы EosLCAPI.IsRubr, но выдает список всех подошедших рубрик класса
        /// </summary>
        /// <param name="edRc"></param>
        /// <returns></returns>
        private static List<string> SelectPKClassRubrics(EdRcOut edRc)
        {
            // Class rubrics are those containing "кд.". The code is the text after the last dot,
            // so "x.кд.12" yields "12" whatever its length.
            var pkClassCodes = new List<string>();

            foreach (EdDelo.EdRubric rub in edRc.Rubrics)
            {
                string rubrRs = rub.Index;

                if (rubrRs.ContainsIgnoreCase("кд."))
                {
                    var str = rubrRs.Split('.');
                    pkClassCodes.Add(str[str.Length - 1]);
                }
            }

            return pkClassCodes;
        }

        /// <summary>
        /// Метод на основы EosLCAPI.IsRubr, но выдает список всех подошедших рубрик типа
        /// </summary>
        /// <param name="edRc"></param>
        /// <returns></returns>
        private static List<string> SelectPKTypeRubrics(EdRcOut edRc)
        {
            // Type rubrics contain "вд." and, like language rubrics, keep the last three
            // characters of the index.
            var pkTypeCodes = new List<string>();

            foreach (EdDelo.EdRubric rub in edRc.Rubrics)
            {
                string rubrRs = rub.Index;

                if (rubrRs.ContainsIgnoreCase("вд."))
                    pkTypeCodes.Add(rubrRs.Substring(rubrRs.Length - 3));
            }

            return pkTypeCodes;
        }

        /// <summary>
        /// Short label used in each document's log line; any value not listed gives an empty
        /// string.
        /// </summary>
        private static string GetDocKindAsString(RcType rcType)
        {
            switch (rcType)
            {
                case RcType.Входящий:
                    return "вх.";
                case RcType.Письмо:
                    return "обр.";
                case RcType.Исходящий:
                    return "исх.";
                case RcType.Неопределен:
                    return "неопр.";
                default:
                    return "";
            }
        }

        #region ПРОВЕРКА АСТРАНОМИЧЕСКОГО ИМЕНИ
        /// <summary>
        /// Returns false when the name contains any character from Path.GetInvalidPathChars.
        /// CheckFiles uses it to decide whether an ArgumentException was caused by the file name.
        /// </summary>
        private static bool IsValidFilename(string testName)
        {
            Regex containsABadCharacter = new Regex("[" 
                                                    + Regex.Escape(new string(Path.GetInvalidPathChars())) + "]");
            
            if (containsABadCharacter.IsMatch(testName))
            {
                return false;
            }
            return true;
        }
        #endregion
        #endregion
    }
}
