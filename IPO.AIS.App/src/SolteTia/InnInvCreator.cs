/*
 * Builds internal inventories for a batch of cases. For each selected case it checks readiness and
 * takes a lock, fetches the case's documents, unloads and hashes their files and signatures,
 * numbers the documents, writes metadata XML per document and one inventory XML, optionally signs
 * it, and saves everything in one database transaction. Create shows a progress window and starts
 * a BackgroundWorker whose handler runs the per-case loop, reporting through the window's view
 * model and InnInvLogger. Numbering must precede file numbering, which must precede hashing, which
 * must precede building the hash chain. Per-case failures surface as exceptions caught at the loop
 * level, which restore the case's previous status and count it as not formed.
 */
using EdCryptoW;
using EdDelo;
using EdExtensions;
using EdWpfPack;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.TelleNor;
using SolteTia.Enums;
using SolteTia.Loggers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using SolteTia.CommonUI;

namespace SolteTia
{
    /// <summary>
    /// Класс составляющий опись по параметрам формирования.
    /// </summary>
    public static class InnInvCreator
    {
        /// <summary>
        /// Entry point: opens the non-modal progress window and hands all inputs to a
        /// BackgroundWorker, so the per-case loop runs off the calling thread. It returns right
        /// after starting the worker, before any case is processed.
        /// </summary>
        public static void Create(DepartmentModel depModel, List<NomenclDeloModel> deloList, InnInvCreationParamsVM iiCreateParams)
        {
            var createProgressWindow = new InnInvCreationProgressWindow();
            var createProgressWindowVM = (InnInvCreationProgressWindowVM)createProgressWindow.DataContext;
            createProgressWindow.Show();
            createProgressWindow.Activate();

            // The five arguments travel in one object array whose positions worker_DoWork reads
            // back by index, so the order here and there must stay in step.
            var thread = new System.ComponentModel.BackgroundWorker();
            thread.WorkerReportsProgress = true;
            thread.DoWork += worker_DoWork;
            thread.RunWorkerAsync(new object[] { depModel, deloList, iiCreateParams, createProgressWindowVM, createProgressWindow });
        }

        /// <summary>
        /// Runs the whole batch. For each case it checks readiness, prepares document records and
        /// files, numbers and hashes them, then saves the inventory in one transaction. Any
        /// exception thrown for a case is caught at the loop level, so one failed case is counted
        /// as not formed and the loop moves on to the next.
        /// </summary>
        private async static void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            var arguments = (Array)e.Argument;
            var depModel = (DepartmentModel)arguments.GetValue(0);
            var deloList = (List<NomenclDeloModel>)arguments.GetValue(1);
            var iiCreateParams = (InnInvCreationParamsVM)arguments.GetValue(2);
            var createProgressWindowVM = (InnInvCreationProgressWindowVM)arguments.GetValue(3);
            var createProgressWindow = (InnInvCreationProgressWindow)arguments.GetValue(4);

            // DelosCount feeds the final summary. CanCloseWindow stays false until the loop ends,
            // so the window can't be closed mid-batch.
            createProgressWindowVM.DelosCount = deloList.Count;
            createProgressWindow.CanCloseWindow = false;
            WriteHeaderToLog(iiCreateParams, deloList.Count);
            foreach (var delo in deloList)
            {
                // Set by IsDeloHaveErrors only when this run placed the case lock. It stays false
                // if anything throws before that call, so the finally block then leaves the lock
                // alone.
                var deloCheckInCreated = false;
                // The catch handlers further down remove this kind of message by building a new
                // ProgressMessage with the same texts, kind and operation, not by holding this
                // reference.
                var progressMessage = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Идет проверка дела", ProgressMessageKind.Process, OperationKind.Checking);
                createProgressWindowVM.AddMessage(progressMessage);


                // Status to restore on failure. It keeps this initial value until the stored
                // status is read after the checks pass. ChangeDeloStatus does nothing when the
                // case has no row, so restoring it for a case never saved has no effect.
                var deloOldStatus = DeloItemStatusKind.NotFormed;
                try
                {
                    InnInvLogger.Instance.Write("====================================================================================", nameof(worker_DoWork));
                    InnInvLogger.Instance.Write("Дело " + delo.Index + " «" + delo.CLASSIF_NAME + "»: ", nameof(worker_DoWork));
                    InnInvLogger.Instance.Write("Проверка дела:", nameof(worker_DoWork));
                    // Counts every case that starts processing, whether or not its inventory ends
                    // up formed.
                    createProgressWindowVM.CounterForFormingInnInv += 1;


                    #region Проверка дела
                    // This context serves the status read, the type and class lookups and the
                    // final transaction. Several helpers open their own short-lived contexts
                    // instead, and their writes are not part of that transaction.
                    using (var context = new MELVILIAContextA())
                    {
                        var errors = new List<ProgressMessage>();
                        // All readiness checks run and every failure is listed, not only the
                        // first. A failing case is counted and skipped with continue, and its
                        // status is left untouched because nothing has changed it yet. The finally
                        // block still runs.
                        if (IsDeloHaveErrors(delo, depModel, errors, iiCreateParams, out deloCheckInCreated))
                        {
                            createProgressWindowVM.NotFormed += 1;
                            createProgressWindowVM.DeleteMessage(progressMessage);
                            foreach (var error in errors)
                            {
                                createProgressWindowVM.AddMessage(error);
                                InnInvLogger.Instance.Write(error.Message, nameof(worker_DoWork));
                            }
                            InnInvLogger.Instance.Write("Опись не сформирована", nameof(worker_DoWork));
                            progressMessage = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.FormInnerInventory);
                            createProgressWindowVM.AddMessage(progressMessage);
                            continue;
                        }
                        #endregion

                        #region Подготовка документов

                        createProgressWindowVM.DeleteMessage(progressMessage);
                        progressMessage = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Проверка дела успешно завершена", ProgressMessageKind.Succes, OperationKind.Checking);
                        createProgressWindowVM.AddMessage(progressMessage);
                        InnInvLogger.Instance.Write("Проверка дела успешно завершена", nameof(worker_DoWork));

                        // The stored status is read before it is overwritten, so every failure
                        // path below can put it back. When the case has no row, FirstOrDefault
                        // yields the enum's default value.
                        deloOldStatus = context.DELO_LIST_ITEMS.Where(x => x.ISN == delo.ISN_LCLASSIF).Select(y => y.Status).FirstOrDefault();
                        // Saved at once through a separate context, so InProcess is committed
                        // independently of the transaction opened later. Success later overwrites
                        // it, and every catch handler below writes the old status back.
                        ChangeDeloStatus(delo.ISN_LCLASSIF, DeloItemStatusKind.InProcess);

                        progressMessage = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Идёт подготовка документов дела", ProgressMessageKind.Process, OperationKind.PreparingDocuments);
                        createProgressWindowVM.AddMessage(progressMessage);
                        var documentList = await SqlQueriesCustom.GetDocRCsByNomenclIsnAsync(delo.ISN_LCLASSIF);
                        // Documents are grouped by Isn to catch the same document returned twice.
                        // For example, two rows with Isn 42 build a message listing both as
                        // "№FREE_NUM от date" joined by "; ". It is thrown as a plain Exception,
                        // which the general handler reports as critical.
                        var dublIsn = documentList.GroupBy(x => x.Isn).ToList();
                        if (dublIsn.Any(x => x.Count() > 1))
                        {
                            var isn = dublIsn.Where(x => x.Count() > 1).FirstOrDefault().Key;
                            var docs = documentList.Where(x => x.Isn == isn);
                            var sbDocumentsID = new StringBuilder();
                            foreach (var item in docs)
                            {
                                if (sbDocumentsID.Length > 0)
                                    sbDocumentsID.Append("; ");
                                sbDocumentsID.Append($"№{item.FREE_NUM} от {item.DOC_DATE.ToShortDateString()}");
                            }
                            throw new Exception($"Обнаружено дублирование ID СЭД = {isn} при отборе документов дела: {sbDocumentsID}");
                        }
                        // An empty case goes to the NoDocumentsInDeloException handler, which
                        // restores the status and counts the case as not formed.
                        if (documentList.Count == 0)
                        {
                            throw new NoDocumentsInDeloException();
                        }
                        // With LongNamesFlag set to 1 the check always passes and long titles are
                        // cut later. Otherwise one annotation over 1500 characters stops the whole
                        // case, and the exception lists the offending documents.
                        if (!CheckDocumentsTitle(documentList, (iiCreateParams.LongNamesFlag == 1), out var logmessage))
                        {
                            throw new DocumentTitleLengthException(logmessage);
                        }
                        // Only documents that pass every per-document step land here. Documents
                        // skipped for missing files or a rejected signature are reported as
                        // warnings and left out.
                        var actualDocList = new List<DOC_XML_ITEM>();
                        foreach (var document in documentList)
                        {
                            try
                            {
                                InnInvLogger.Instance.Write("----------------------------------------------------", nameof(worker_DoWork));
                                InnInvLogger.Instance.Write($"Обработка документа № {document.FREE_NUM} от {document.DOC_DATE.ToShortDateString()}" +
                                                           $"(isn:{document.Isn}, {GetDocKindAsString(document.DocKind)})", nameof(worker_DoWork));
                                var docRc = await DeloProviderHolder.CurrentProvider.GetFlatRcAsync(document.Isn);

                                var checkErors = new List<string>();
                                var hasRkk = false;
                                // CheckFiles unloads, filters and hashes the files. Warnings it
                                // does not treat as fatal, such as a dropped non-PDF/A file or an
                                // omitted signature, are appended to checkErors and shown below.
                                var docFiles = await CheckFiles(document.Isn, document.FREE_NUM, document.DOC_DATE, iiCreateParams, checkErors);
                                // Set when any prepared file name contains "РКК.pdf", ignoring
                                // case. It later drives RkkCount on the case row.
                                hasRkk = docFiles.Any(x => x.Name.ContainsIgnoreCase("РКК.pdf"));

                                if (checkErors.Count > 0)
                                    InnInvLogger.Instance.Write("Итог по проверке файлов:", nameof(worker_DoWork));
                                foreach (var item in checkErors)
                                {
                                    var errorMessage = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, item, ProgressMessageKind.Warning, OperationKind.PreparingDocuments);
                                    createProgressWindowVM.AddMessage(errorMessage);
                                    InnInvLogger.Instance.Write("        " + errorMessage.Message, nameof(worker_DoWork));
                                }

                                // Reached when the record had no files or every file was dropped
                                // by the PDF/A filter. The catch below skips only this document.
                                if (docFiles.Count <= 0)
                                {
                                    throw new NoFilesInDocumentException();
                                }


                                // The same rubric array feeds the language, type and class checks.
                                // A StopFormingException from any of them is not caught by the
                                // per-document handlers, so it ends the whole case rather than
                                // skipping one document.
                                var rubrs = await DeloProviderHolder.CurrentProvider.GetRubricsAsync(document.Isn);

                                //Проверка номер языков документа
                                var docLangs = CheckLangs(iiCreateParams, delo, document, rubrs);

                                //Проверка вид документа
                                var docTypes = CheckTypes(iiCreateParams, delo, document, context, rubrs);

                                // Like CheckTypes, this can return null only for cases whose
                                // Storage is EposedSection. The metadata XML then receives a null
                                // class code.
                                var docClass = CheckClass(iiCreateParams, delo, document, context, rubrs);

                                var documentXML = new DOC_XML_ITEM();

                                documentXML.DocFiles = docFiles;

                                documentXML.DocKind = (int)document.DocKind;
                                documentXML.HasRkk = hasRkk;
                                documentXML.IdentificationCode = document.FREE_NUM;

                                string secureNote = await DeloProviderHolder.CurrentProvider.GetSecurityNoteAsync(document.Isn);
                                // An empty annotation gets a fixed placeholder, and one over 1500
                                // characters is cut to its first 1500, so 1800 characters become
                                // 1500. Long values only get here when LongNamesFlag is 1, since
                                // CheckDocumentsTitle rejects them otherwise.
                                documentXML.Title = String.IsNullOrEmpty(document.ANNOTAT) ? "Заголовок документа не указан" : (document.ANNOTAT.Length > 1500 ? document.ANNOTAT.Substring(0, 1500) : document.ANNOTAT);
                                var kw = await DeloProviderHolder.CurrentProvider.GetRcArValueAsync(document.Isn, AddPropsUtils.AP_Keywords);
                                // An empty keyword value is stored as a single space rather than
                                // as an empty string.
                                documentXML.Keywords = String.IsNullOrEmpty(kw) ? " " : kw;
                                // NeedSanction is true only when the security note equals that
                                // fixed label, compared ignoring case. Any other note, including
                                // an empty one, gives false.
                                documentXML.NeedSanction = secureNote.EqualsIgnoreCase("СМДО_ограничение доступа");

                                // The record's note is passed on only when PassRkNoteToAis is set.
                                // Otherwise an empty string is stored.
                                documentXML.Note = iiCreateParams.PassRkNoteToAis ? document.Note : "";
                                documentXML.NoteED = await DeloProviderHolder.CurrentProvider.GetRcArValueAsync(document.Isn, AddPropsUtils.AP_NoteInInven);
                                documentXML.OwnerName = await SqlQueriesCustom.GetRcOwnerAsync(document.DocKind, document.Isn);
                                documentXML.SourceApproveTs = await SqlQueriesCustom.GetSourceApproveTsAsync(document.DocKind, document.Isn);
                                // DateTime.MinValue from the query means no approval timestamp was
                                // found, so the document date is used instead.
                                if (documentXML.SourceApproveTs == DateTime.MinValue)
                                {
                                    documentXML.SourceApproveTs = document.DOC_DATE;
                                }
                                documentXML.FileCount = docFiles.Count;
                                documentXML.VolumeFileDocument = CalculateFilesVolume(docFiles);

                                documentXML.DocLang = docLangs;
                                documentXML.ClassDoc = docClass;
                                documentXML.ObjectType = docTypes;

                                // CreateTs later supplies the begin and end dates of both the case
                                // and the inventory, through the minimum and maximum over all
                                // prepared documents.
                                documentXML.CreateTs = document.DOC_DATE;
                                documentXML.SedIsn = document.Isn;

                                actualDocList.Add(documentXML);
                            }
                            #region проверка документа
                            catch (NoFilesInDocumentException)
                            {
                                // A document with no usable files is dropped with a warning, and
                                // the loop goes on to the next document in the case.
                                var progMessage = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME,
                                    "В документе дела № " + document.FREE_NUM + " от " + document.DOC_DATE.ToShortDateString() +
                                    " нет файлов. Документ не будет включен в опись.", ProgressMessageKind.Warning, OperationKind.PreparingDocuments);
                                createProgressWindowVM.AddMessage(progMessage);
                                InnInvLogger.Instance.Write(progMessage.Message, nameof(worker_DoWork));
                            }
                            catch (CheckFilesSkipDocumentException ex)
                            {
                                // CheckFiles raises this for a flagged signature when the chosen
                                // option is to skip. The whole document is left out, not only the
                                // file.
                                var message = $"В документе № {document.FREE_NUM} от {document.DOC_DATE.ToShortDateString()} в файле {ex.FileName} (ID СЭД {ex.FileIsn}), ЭЦП (ID СЭД {ex.EdsIsn}) присутствует ЭЦП с неверным форматом (многострочный OID 1.7.1). Документ не будет включен в опись.";
                                var progMessage = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, message, ProgressMessageKind.Warning, OperationKind.PreparingDocuments);
                                createProgressWindowVM.AddMessage(progMessage);
                                InnInvLogger.Instance.Write(progMessage.Message, nameof(worker_DoWork));
                            }
                            #endregion
                        }

                        #region проверка списка документов
                        // If every document was skipped, the case cannot be formed and goes to the
                        // no-documents handler.
                        if (actualDocList.Count == 0)
                        {
                            InnInvLogger.Instance.Write("Ни осталось подходящих документов для формирования внутренней описи.", nameof(worker_DoWork));
                            throw new NoDocumentsInDeloException();
                        }
                        #endregion

                        #region проверка нумерации (нумин кип)
                        // Fills NumberInKeeping on each prepared document from the user's order,
                        // from the source numbers, or by renumbering. It throws instead when the
                        // numbering is wrong and the settings say to stop. The full fetched list
                        // is passed along with the filtered one so source numbers can be matched
                        // by Isn.
                        await CheckNumerationAsync(delo.ISN_LCLASSIF, documentList, actualDocList, iiCreateParams);
                        // The list must be in NumberInKeeping order before hashing, because
                        // GetElectrDocumentCollection chains each document to the one before it in
                        // list order.
                        actualDocList = actualDocList.OrderBy(x => x.NumberInKeeping).ToList();
                        // Restarts file numbering at 1 within each document, covering signature
                        // files that CheckFiles added. This fixes the file order used when the
                        // hashes are computed.
                        AssignHashNumbers(actualDocList);
                        #endregion

                        foreach (var document in actualDocList)
                        {
                            string electronicDocXmlFilePath = CalculateHash(delo.ISN_LCLASSIF.ToString(), document);
                            document.GeneratedMelviliaFile = CreateMelviliaFile(document.HashEDMetadata, electronicDocXmlFilePath);

                        }
                        // Built only after every document has its HashED and HashEDMetadata, since
                        // each element also carries the previous document's hashes.
                        var electronicDocuments = GetElectrDocumentCollection(actualDocList);
                        #endregion
                        createProgressWindowVM.DeleteMessage(progressMessage);
                        progressMessage = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Подготовка документов успешно завершена", ProgressMessageKind.Succes, OperationKind.PreparingDocuments);
                        InnInvLogger.Instance.Write("Подготовка документов успешно завершена", nameof(worker_DoWork));
                        createProgressWindowVM.AddMessage(progressMessage);

                        #region создание описи
                        // The transaction covers the writes made through this context.
                        // ChangeDeloStatus opens its own context and saves outside it, so a
                        // rollback does not undo that status write, and the catch restores it
                        // explicitly.
                        using (var transaction = context.Database.BeginTransaction())//транзакция - начало  
                        {
                            try
                            {
                                // The begin and end dates of the case row and the inventory are
                                // the min and max of the documents' CreateTs. The list is
                                // non-empty here, so Min and Max have values.
                                var sourceDates = actualDocList.Select(x => x.CreateTs).ToList();
                                var deloItem = context.DELO_LIST_ITEMS.FirstOrDefault(x => x.ISN == delo.ISN_LCLASSIF);
                                if (deloItem == null)
                                {
                                    // ClosedTs starts from DateTime's default, 1 January of year
                                    // 1. Adding END_YEAR - 1 years gives 1 January of END_YEAR, 11
                                    // months more gives 1 December, and 30 days more gives 31
                                    // December. OpenTs is 1 January of YEAR_NUMBER. END_YEAR has a
                                    // value because CheckDeloEndYear rejected cases without one.
                                    deloItem = new DELO_LIST_ITEM
                                    {
                                        DUE = delo.DUE,
                                        ClosedTs = ((DateTime)default).AddYears(delo.END_YEAR.GetValueOrDefault() - 1).AddMonths(11).AddDays(30),
                                        NumberIndex = delo.Index,
                                        OpenTs = ((DateTime)default).AddYears(delo.YEAR_NUMBER - 1),
                                        ISN = delo.ISN_LCLASSIF,
                                        Security = delo.SECURITY,
                                        Status = DeloItemStatusKind.EosFormedInnerInv,
                                        StatusDate = DateTime.Now,
                                        InInvCount = 1,
                                        StorageArticle = delo.ARTICLE
                                    };

                                    context.DELO_LIST_ITEMS.Add(deloItem);
                                }
                                else
                                {
                                    // For an existing row the status goes through
                                    // ChangeDeloStatus's separate context, and it is set again on
                                    // the tracked entity further down. InInvCount counts how many
                                    // inventories were formed for this case.
                                    ChangeDeloStatus(deloItem.ISN, DeloItemStatusKind.EosFormedInnerInv);
                                    deloItem.InInvCount += 1;
                                }
                                // RkkCount counts the documents whose files include a name
                                // containing "РКК.pdf".
                                deloItem.RkkCount = actualDocList.Where(x => x.HasRkk).Count();
                                deloItem.CreatorFio = iiCreateParams.InnInvCreatorFio;
                                deloItem.CreatorPos = iiCreateParams.InnInvCreatorPos;
                                deloItem.SubdivisionCode = delo.DepIndex;
                                // Case titles over 500 characters only reach this point when
                                // LongNamesFlag is 1, since CheckDeloTitle rejects them otherwise.
                                // Here they are cut to their first 500 characters.
                                deloItem.Title = delo.CLASSIF_NAME.Length > 500 ? delo.CLASSIF_NAME.Substring(0, 500) : delo.CLASSIF_NAME;
                                deloItem.BeginAkDocsTs = sourceDates.Min();
                                deloItem.EndAkDocsTs = sourceDates.Max();
                                deloItem.StorageTime = delo.StorageTime;
                                // Storage has a value here because CheckStorageTime rejected cases
                                // without one.
                                deloItem.StoreAttribute = delo.Storage.Value;
                                deloItem.Note = delo.NOTE;

                                //проверим, можно ли добавить ещё одну опись в это дело.
                                var innInvXml = context.INNINV_XML_ITEMS.Where(x => x.IsnDeloSed == delo.ISN_LCLASSIF);
                                // The new inventory's index is one past the highest IndexInDelo
                                // already stored for this case, counting every stored row. With
                                // existing indexes 1 and 2 the new one is 3; with none it is 1.
                                var newIndex = innInvXml.Count() == 0 ? 1 : innInvXml.Max(x => x.IndexInDelo) + 1;

                                var newInnInvXml = new INNINV_XML_ITEM
                                {
                                    IndexInDelo = newIndex,
                                    IsnDeloSed = delo.ISN_LCLASSIF,
                                    DocXmls = actualDocList
                                };
                                // Linked through the case's collection and also added to
                                // INNINV_XML_ITEMS before saving. DocXmls points at the prepared
                                // document records.
                                deloItem.LinkedInnInvXml.Add(newInnInvXml);
                                newInnInvXml.CountDoc = actualDocList.Count;
                                newInnInvXml.CountFile = actualDocList.Sum(x => x.FileCount);
                                newInnInvXml.CountVolumeDoc = actualDocList.Sum(x => x.VolumeFileDocument);
                                newInnInvXml.BeginAkDocsTs = sourceDates.Min();
                                newInnInvXml.EndAkDocsTs = sourceDates.Max();
                                newInnInvXml.CreatorFio = iiCreateParams.InnInvCreatorFio;
                                newInnInvXml.CreatorPos = iiCreateParams.InnInvCreatorPos;

                                #region создание xml-файла
                                // The inventory XML takes the totals and the chained elements and
                                // is written to a fixed iiXDoc.xml in the temp folder, as UTF-8
                                // without a byte order mark. Its bytes are read back below as the
                                // stored file content and are also what gets signed.
                                var iiXDoc = new XDocForInnerInventory().Create(newInnInvXml.CountDoc, newInnInvXml.CountFile, newInnInvXml.CountVolumeDoc, electronicDocuments);
                                var iiXDocFilePath = Path.Combine(AppFolders.Folder_TEMP, "iiXDoc.xml");
                                using (var writer = new XmlTextWriter(iiXDocFilePath, new UTF8Encoding(false)))
                                {
                                    iiXDoc.Save(writer);
                                }
                                #endregion

                                #region подписываем
                                // Signing runs only when the option is on and a certificate was
                                // picked. It counts as done only when a signature path came back
                                // and the result code is OK. Otherwise the reason is logged and
                                // the inventory is saved unsigned, with EdsCount 0 and no
                                // signature record.
                                var edsCount = 0;
                                var edsCreated = false;
                                string edsPath = "";
                                var signTs = new DateTime();
                                if (iiCreateParams.UseSelectedCertForEds)
                                {
                                    if (iiCreateParams.CertForSign != null)
                                    {
                                        var sfr = await SignUtils.SignFileAsync(iiCreateParams.CertForSign, iiCreateParams.AcsForSign, iiXDocFilePath);
                                        if (!String.IsNullOrEmpty(sfr.Item1) && sfr.Item3.Code == AvCmResult.AV_CM_RESULT_OK)
                                        {
                                            signTs = sfr.Item2;
                                            edsCount += 1;
                                            edsCreated = true;
                                            edsPath = sfr.Item1;
                                            newInnInvXml.SignDate = signTs;
                                            deloItem.SignDate = signTs;
                                        }
                                        else
                                        {
                                            InnInvLogger.Instance.Write("Операция подписания описи была отменена: " + sfr.Item3.Code?.GetDescriptionV2() + ".", nameof(worker_DoWork));
                                        }
                                    }
                                }
                                #endregion

                                #region завиксировали
                                // Hash stays empty for the inventory file. The name combines the
                                // case index, its year range from YEAR_NUMBER to END_YEAR, and the
                                // new inventory index.
                                var iiMelviliaFile = new MELVILIA_FILE
                                {
                                    FileType = MelviliaFileTypeKind.InnInvXml,
                                    Hash = "",
                                    EdsCount = edsCount,
                                    IsDeleted = false,
                                    FullFileName = $"Вн_опись [{delo.Index}] за [{delo.YEAR_NUMBER}-{delo.END_YEAR}] [{newIndex}].xml"
                                };

                                newInnInvXml.GeneratedMelviliaFile = iiMelviliaFile;

                                //контентик
                                var iiContent = new MELVILIA_FILE_CONTENT();

                                // Content comes from the saved XML on disk, so FileSize is the
                                // byte length of exactly what was written and signed.
                                iiContent.Content = File.ReadAllBytes(iiXDocFilePath);
                                iiMelviliaFile.FileContent = iiContent;
                                iiMelviliaFile.FileSize = iiContent.Content.Length;

                                // The signature bytes are read from the path returned by the
                                // signing call. The file then carries exactly one signature
                                // record.
                                if (edsCreated)
                                {
                                    var melviliaEds = new MELVILIA_FILE_EDS
                                    {
                                        EdsContent = File.ReadAllBytes(edsPath),
                                        EdsDate = signTs,
                                        EdsOwner = iiCreateParams.CertForSign?.HolderName,
                                        EdsType = EdsTypeKind.AdvancedElectronicSignature,
                                        SignerFIO = iiCreateParams.InnInvCreatorFio,
                                        SignerPosition = iiCreateParams.InnInvCreatorPos
                                    };

                                    iiMelviliaFile.EdsCount = 1;
                                    iiMelviliaFile.Edses = new List<MELVILIA_FILE_EDS> { melviliaEds };

                                }
                                #endregion

                                // Status is set on the tracked entity so it commits with the
                                // transaction. The totals repeat the inventory's document, volume
                                // and file sums.
                                deloItem.Status = DeloItemStatusKind.EosFormedInnerInv;
                                deloItem.AmountED = actualDocList.Count;
                                deloItem.VolumeED = actualDocList.Sum(x => x.VolumeFileDocument);
                                deloItem.AmountFile = actualDocList.Sum(x => x.FileCount);
                                deloItem.IsDeleted = false;
                                deloItem.IsProtected = false;
                                #region docx ending
                                // A failed docx report is shown and logged but does not abort the
                                // transaction. The inventory is still saved without it.
                                if (iiCreateParams.GenerateInnInvDocx)
                                {
                                    try
                                    {
                                        var docxReport = ObjectsCreator.CreateDocxForDelo(deloItem, newInnInvXml);
                                        newInnInvXml.DocxReport = docxReport;
                                    }
                                    catch(Exception exp)
                                    {
                                        var message = exp.GetRootMessage();
                                        InnInvLogger.Instance.Write(message ?? "", nameof(worker_DoWork));
                                        createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, message, ProgressMessageKind.Error,OperationKind.FormInnerInventory));
                                    }
                                }
                                #endregion

                                // The first SaveChanges assigns newInnInvXml.Id, which the
                                // language rows and IDXmlInInv need. The second saves those links,
                                // and only then is the transaction committed.
                                context.INNINV_XML_ITEMS.Add(newInnInvXml);
                                context.SaveChanges();
                                foreach (DOC_XML_ITEM item in actualDocList)
                                {
                                    foreach (DOC_LANGUAGE lang in item.DocLang)
                                    {
                                        lang.IDInnInv = newInnInvXml.Id;
                                    }
                                }

                                // A set IDXmlInInv is what CheckIfDeloHaveNonDeletedInventories
                                // checks to refuse another inventory for this case on a later run.
                                deloItem.IDXmlInInv = newInnInvXml.Id;
                                context.SaveChanges();
                                transaction.Commit();//транзакция - завершение 
                                createProgressWindowVM.SuccesFormed += 1;
                                createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись сформирована", ProgressMessageKind.Succes, OperationKind.FormInnerInventory));
                                InnInvLogger.Instance.Write($"Опись успешно сформирована: включено документов в электронном виде - {deloItem.AmountED}, объектов хранения (файлов) - {deloItem.AmountFile}.", nameof(worker_DoWork));


                                try
                                {
                                    // Runs after the commit, so a failure here is only reported,
                                    // and the saved inventory stays.
                                    await NomenclChanger.ChangeDeloStateAsync(deloItem.ISN, EosDelo.DeloState.FORMED);
                                }
                                catch (Exception exp)
                                {
                                    var error = exp.GetRootMessage();
                                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Не удалось закрыть дело: " + error, ProgressMessageKind.Error, OperationKind.FormInnerInventory));
                                }

                                // Clears the top-level files from the temp folder after a
                                // successful save, including the generated XML files and any
                                // separate signature files. Files that can't be deleted are left
                                // in place, and subfolders are not touched.
                                var dirInfo = new DirectoryInfo(AppFolders.Folder_TEMP);
                                foreach (var file in dirInfo.GetFiles())
                                {
                                    try
                                    {
                                        file.Delete();
                                    }
                                    catch { }
                                }
                            }
                            catch (Exception exep)
                            {
                                // Rolls back the transaction, then puts the old status back
                                // through a separate context, since the InProcess write was saved
                                // outside the transaction. Each nested InnerException message is
                                // then logged on its own line.
                                var ex = exep;
                                transaction.Rollback();
                                ChangeDeloStatus(delo.ISN_LCLASSIF, deloOldStatus);
                                InnInvLogger.Instance.Write("Возникла ошибка при сохранении в бд: " + ex.GetRootMessage(), nameof(worker_DoWork));
                                var innerEx = ex.InnerException;
                                while (innerEx != null)
                                {
                                    InnInvLogger.Instance.Write($" {innerEx.Message}", nameof(worker_DoWork));
                                    innerEx = innerEx.InnerException;
                                }
                                createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Возникла ошибка при сохранении в бд: " + ex.GetRootMessage(), ProgressMessageKind.Error, OperationKind.FormInnerInventory));
                                createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.FormInnerInventory));
                                InnInvLogger.Instance.Write("Опись не сформирована", nameof(worker_DoWork));
                                createProgressWindowVM.NotFormed += 1;
                            }
                        }
                        #endregion
                    }
                }
                #region Ошибки
                catch (CheckFilesStopFormingException ex)
                {
                    // The handlers below share one pattern: restore the previous status, replace
                    // the progress message, report the reason, log it and count the case as not
                    // formed. This one handles file-level problems from CheckFiles that stop the
                    // whole case, such as an empty file or invalid XML.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, deloOldStatus);
                    createProgressWindowVM.DeleteMessage(progressMessage);
                    InnInvLogger.Instance.Write(ex.GetErrorText(), nameof(worker_DoWork));
                    progressMessage = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, ex.GetErrorText(), ProgressMessageKind.Error, OperationKind.PreparingDocuments);
                    createProgressWindowVM.AddMessage(progressMessage);
                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.FormInnerInventory));
                    InnInvLogger.Instance.Write("Опись не сформирована", nameof(worker_DoWork));
                    createProgressWindowVM.NotFormed += 1;
                }
                catch (NoDocumentsInDeloException)
                {
                    // Covers both a case with no documents and one where every document was
                    // skipped.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, deloOldStatus);
                    createProgressWindowVM.DeleteMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Идёт подготовка документов дела", ProgressMessageKind.Process, OperationKind.PreparingDocuments));
                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "В деле нет документов, дальнейшее формирование описи невозможно", ProgressMessageKind.Error, OperationKind.PreparingDocuments));
                    InnInvLogger.Instance.Write("В деле" + delo.Index + " - " + delo.CLASSIF_NAME + " нет документов, дальнейшее формирование описи невозможно", nameof(worker_DoWork));
                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.FormInnerInventory));
                    InnInvLogger.Instance.Write("Опись не сформирована", nameof(worker_DoWork));
                    createProgressWindowVM.NotFormed += 1;
                }
                catch (StopFormingException ex)
                {
                    // Raised by the language, type and class checks, by the numbering check, and
                    // by unavailable file content.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, deloOldStatus);
                    createProgressWindowVM.DeleteMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Идёт подготовка документов дела", ProgressMessageKind.Process, OperationKind.PreparingDocuments));
                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Возникла ошибка: " + ex.GetErrorText(), ProgressMessageKind.Error, OperationKind.PreparingDocuments));
                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.FormInnerInventory));
                    InnInvLogger.Instance.Write("Возникла ошибка: " + ex.GetErrorText(), nameof(worker_DoWork));
                    InnInvLogger.Instance.Write("Опись не сформирована", nameof(worker_DoWork));
                    createProgressWindowVM.NotFormed += 1;
                }
                catch (DocumentTitleLengthException ex)
                {
                    // DocsList holds the offending documents from CheckDocumentsTitle, one per
                    // line, and goes only to the log, not to the window.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, deloOldStatus);
                    createProgressWindowVM.DeleteMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Идёт подготовка документов дела", ProgressMessageKind.Process, OperationKind.PreparingDocuments));
                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, ex.GetErrorText(), ProgressMessageKind.Error, OperationKind.PreparingDocuments));
                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.FormInnerInventory));
                    InnInvLogger.Instance.Write("Возникла ошибка: " + ex.GetErrorText() + ":\r\n" + ex.DocsList, nameof(worker_DoWork));
                    InnInvLogger.Instance.Write("Опись не сформирована", nameof(worker_DoWork));
                    createProgressWindowVM.NotFormed += 1;

                }
                catch (FilesDuplicateException ex)
                {
                    // Raised by CheckFiles when one document holds two files with the same name
                    // and the same hash.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, deloOldStatus);
                    createProgressWindowVM.DeleteMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Идёт подготовка документов дела", ProgressMessageKind.Process, OperationKind.PreparingDocuments));
                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, ex.GetErrorText(), ProgressMessageKind.Error, OperationKind.PreparingDocuments));
                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.FormInnerInventory));
                    InnInvLogger.Instance.Write("Возникла ошибка: " + ex.GetErrorText(), nameof(worker_DoWork));
                    InnInvLogger.Instance.Write("Опись не сформирована", nameof(worker_DoWork));
                    createProgressWindowVM.NotFormed += 1;
                }
                catch (Exception ex)
                {
                    // Catches everything else, including the plain Exceptions thrown above, such
                    // as duplicate document IDs or a selected type or class missing from the
                    // database. The full exception text, not only the root message, goes to the
                    // log.
                    ChangeDeloStatus(delo.ISN_LCLASSIF, deloOldStatus);
                    InnInvLogger.Instance.Write($"Возникла критическая ошибка: {ex}", nameof(worker_DoWork));
                    createProgressWindowVM.DeleteMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Идёт подготовка документов дела", ProgressMessageKind.Process, OperationKind.PreparingDocuments));
                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Возникла критическая ошибка: " + ex.GetRootMessage(), ProgressMessageKind.Error, OperationKind.FormInnerInventory));
                    createProgressWindowVM.AddMessage(new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Опись не сформирована", ProgressMessageKind.Error, OperationKind.FormInnerInventory));
                    InnInvLogger.Instance.Write("Опись не сформирована", nameof(worker_DoWork));
                    createProgressWindowVM.NotFormed += 1;
                }
                finally
                {
                    // Runs for every case that was processed, even one whose readiness check
                    // failed. CheckCheckIn creates the lock only when the case was free, and only
                    // a lock created here is removed.
                    if (deloCheckInCreated)
                        CheckIn.DeleteCheckIn(delo.ISN_LCLASSIF, CheckInTargetType.Delo);
                }
                #endregion
            }
            // The summary after the loop comes from counters that each case's outcome updated.
            createProgressWindowVM.AddMessage(new ProgressMessage("", $"выделено дел - {createProgressWindowVM.DelosCount}", ProgressMessageKind.Info, OperationKind.Other));
            createProgressWindowVM.AddMessage(new ProgressMessage("", $"сформировано внутренних описей - {createProgressWindowVM.SuccesFormed}", ProgressMessageKind.Info, OperationKind.Other));
            createProgressWindowVM.AddMessage(new ProgressMessage("", $"не сформировано внутренних описей - {createProgressWindowVM.NotFormed}", ProgressMessageKind.Info, OperationKind.Other));

            // The window becomes closable again only after the summary. The dialog adds the number
            // of unformed inventories when there are any.
            createProgressWindow.CanCloseWindow = true;
            string mess = createProgressWindowVM.NotFormed > 0 ? $"Готово. Не сформировано внутренних описей - {createProgressWindowVM.NotFormed}." : "Готово.";
            DialogFactory.ShowInfo(mess,"Информация");
        }

        /// <summary>
        /// Takes language codes from rubric indexes and keeps those found in the language
        /// classifier, returning one DOC_LANGUAGE per kept code. With no known code it either stops
        /// the case or uses the selected language, depending on EmptyDocLangInRkFlag.
        /// </summary>
        private static List<DOC_LANGUAGE> CheckLangs(InnInvCreationParamsVM createParams, NomenclDeloModel delo, DocRcModel document, Rubric_CL[] rubrs)
        {
            InnInvLogger.Instance.Write("Проверка языка документа: ", nameof(CheckLangs));
            var pkLangRubrs = SelectPKLangRubrics(rubrs);
            var langCodes = GetActualLanguages(pkLangRubrs);
            var docLangs = new List<DOC_LANGUAGE>();
            if (langCodes.Count == 0)//Не найден подходящий язык
            {
                if (createParams.EmptyDocLangInRkFlag == 1)
                {
                    // Throwing here leaves the document loop and ends the whole case, not just
                    // this document.
                    throw new StopFormingException(StopFormingErrorKind.EmptyDocLang,
                                                 document.DOC_DATE, delo.Index, delo.CLASSIF_NAME,
                                                 document.FREE_NUM, "", "");
                }
                else // берём выбранный вариант
                {
                    var language = new DOC_LANGUAGE { Code = createParams.SelectedLanguage.Code };
                    docLangs.Add(language);
                    InnInvLogger.Instance.Write("В документе № " + document.FREE_NUM + " от " + document.DOC_DATE.ToShortDateString() + " не указан язык, будет присвоен выбранный язык - " + language.Code, nameof(CheckLangs));
                }
            }
            else
            {
                InnInvLogger.Instance.Write("Проверка языка прошла успешно, добавленные в файл языки:", nameof(CheckLangs));
                foreach (var langCode in langCodes)
                {
                    var language = new DOC_LANGUAGE { Code = langCode.Code };
                    docLangs.Add(language);
                    InnInvLogger.Instance.Write(language.Code, nameof(CheckLangs));
                }
            }
            return docLangs;
        }

        /// <summary>
        /// Picks the document type from the rubrics. Cases whose Storage is EposedSection accept no
        /// type and get null. For other cases a missing type either stops the case or falls back to
        /// the selected type, which must exist in the database.
        /// </summary>
        private static DOC_TYPE_CL_ITEM CheckTypes(InnInvCreationParamsVM createParams, NomenclDeloModel delo, DocRcModel document, MELVILIAContext context, Rubric_CL[] rubrics)
        {
            InnInvLogger.Instance.Write("Проверка вида документа: ", nameof(CheckTypes));
            var pkTypeRubrs = SelectPKTypeRubrics(rubrics);
            DOC_TYPE_CL_ITEM dtclItem = GetActualType(pkTypeRubrs);
            if (delo.Storage == StoreAttributeKind.EposedSection)
            {
                InnInvLogger.Instance.Write(dtclItem == null ? "Документу не присвоен вид документа" : $"Документу присвоен вид документа - {dtclItem.Name}", nameof(CheckTypes));
                return dtclItem;
            }
            else
            {
                if (dtclItem != null)
                {
                    InnInvLogger.Instance.Write($"Документу присвоен вид документа - {dtclItem.Name}", nameof(CheckTypes));
                    return dtclItem;
                }
                else
                {
                    if (createParams.EmptyDocTypeInRkFlag == 1)
                    {
                        throw new StopFormingException(StopFormingErrorKind.EmptyDocType,
                            document.DOC_DATE, delo.Index, delo.CLASSIF_NAME,
                            document.FREE_NUM);
                    }
                    else // берём выбранный вариант
                    {
                        dtclItem = createParams.SelectedType.GetDocType(context);
                        if (dtclItem != null)
                        {
                            InnInvLogger.Instance.Write("В документе № " + document.FREE_NUM + " от " + document.DOC_DATE.ToShortDateString() + " не указан вид документа, будет присвоен выбранный вид документа - " + dtclItem.Name, nameof(CheckTypes));
                            return dtclItem;
                        }
                        else
                        {

                            // A selected type missing from the database raises a plain Exception,
                            // which the worker's general handler reports as critical.
                            throw new Exception($"Ошибка: указаный в параметрах вид не указан в БД.");
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Applies the same rules as CheckTypes to the document class: null is allowed for
        /// EposedSection, otherwise the case stops or falls back to the selected class.
        /// </summary>
        private static DOC_CLASS_CL_ITEM CheckClass(InnInvCreationParamsVM createParams, NomenclDeloModel delo, DocRcModel document, MELVILIAContext context, Rubric_CL[] rubrics)
        {
            InnInvLogger.Instance.Write("Проверка класса документа: ", nameof(CheckClass));
            var pkClassRubrs = SelectPKClassRubrics(rubrics);
            DOC_CLASS_CL_ITEM dclclItem = GetActualClass(pkClassRubrs);
            if (delo.Storage == StoreAttributeKind.EposedSection)
            {
                InnInvLogger.Instance.Write(dclclItem == null ? "Документу не присвоен класс документа" : $"Документу присвоен класс документа - {dclclItem.Name}", nameof(CheckClass));
                return dclclItem;
            }
            else
            {
                if (dclclItem != null)
                {
                    InnInvLogger.Instance.Write($"Документу присвоен класс документа - {dclclItem.Name}", nameof(CheckClass));
                    return dclclItem;
                }
                else
                {
                    if (createParams.EmptyDocClassInRkFlag == 1)
                    {
                        throw new StopFormingException(StopFormingErrorKind.EmptyDocClass,
                                                       document.DOC_DATE, delo.Index, delo.CLASSIF_NAME,
                                                       document.FREE_NUM);
                    }
                    else // берём выбранный вариант
                    {
                        dclclItem = createParams.SelectedClass.GetDocClass(context);
                        if (dclclItem != null)
                        {
                            InnInvLogger.Instance.Write("В документе № " + document.FREE_NUM + " от " + document.DOC_DATE.ToShortDateString() + " не указан класс документа, будет присвоен выбранный класс документа - " + dclclItem.Name, nameof(CheckClass));
                            return dclclItem;
                        }
                        else
                        {

                            throw new Exception($"Ошибка: указаный в параметрах класс не указан в БД.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decides each document's NumberInKeeping. A zero, a repeated number or a gap among the
        /// numbers gathered by GetNumInKeepDict either stops the case, when
        /// EmptyDocNumberInDeloFlag is 1, or triggers a plain renumbering. Clean numbers are copied
        /// onto the documents.
        /// </summary>
        private async static Task CheckNumerationAsync(int deloIsn, List<DocRcModel> nomenclList, List<DOC_XML_ITEM> documentList, InnInvCreationParamsVM createParams)
        {
            Dictionary<int, int> numInKeepDict = GetNumInKeepDict(deloIsn, nomenclList, documentList, createParams);

            //Проверка нумин кип
            //есть или нет нули в numinkeep
            var haveZeroNum = numInKeepDict.Any(x => x.Value == 0);//есть нули
                                                                   //есть или нет дубликаты
            var haveDublicates = numInKeepDict.GroupBy(x => x.Value).Where(g => g.Count() > 1).Any();
            //получим первый разрыв
            var haveBreaksInNumeration = CheckNumInKeepBreaks(numInKeepDict, out var breakNumber);
            // All three flags are computed first, and the stop branch reports a zero before a
            // duplicate and a duplicate before a gap.
            if (haveZeroNum | haveDublicates | haveBreaksInNumeration)
            {
                if (createParams.EmptyDocNumberInDeloFlag == 1)
                {
                    if (haveZeroNum)
                    {
                        var item = documentList.Where(x => x.NumberInKeeping == 0).FirstOrDefault();
                        if (item != null)
                            throw new StopFormingException(StopFormingErrorKind.WrongDocNums, item.CreateTs, "", "", item.IdentificationCode);
                        else
                            throw new StopFormingException(StopFormingErrorKind.WrongDocNums, DateTime.Now, "", "", "ошибка");
                    }
                    else if (haveDublicates)
                    {
                        var duble = numInKeepDict.GroupBy(x => x.Value).Where(g => g.Count() > 1).FirstOrDefault();
                        if (duble != null)
                            throw new StopFormingException(StopFormingErrorKind.NumbersDuplicates, DateTime.Now, "", "", "", duble.Key.ToString());
                        else
                            throw new StopFormingException(StopFormingErrorKind.WrongDocNums, DateTime.Now, "", "", "", "ошибка");

                    }
                    else if (haveBreaksInNumeration)
                    {
                        // breakNumber is the first rank whose value differs from it, and the
                        // message names the numbers around it. For example, numbers 1, 2, 4 give
                        // rank 3 and the pair 2 and 4.
                        throw new StopFormingException(StopFormingErrorKind.DocNumsHasGap, DateTime.Now, "", "", "", (breakNumber - 1).ToString(), (breakNumber + 1).ToString());
                    }
                }
                else
                {
                    // Renumbering ignores the gathered numbers and counts 1, 2, 3 in the list's
                    // current order, which is the order the documents were fetched in, minus the
                    // skipped ones.
                    await AssignNumerationAsync(documentList);
                }
            }
            else
            {
                // Every prepared document needs an entry. One missing from the dictionary, such as
                // a document absent from the user's order, raises a plain Exception.
                foreach (var doc in documentList)
                {
                    if (numInKeepDict.ContainsKey(doc.SedIsn))
                    {
                        doc.NumberInKeeping = numInKeepDict[doc.SedIsn];
                    }
                    else
                    {
                        throw new Exception("Произошла ошибка при нумерации, нумерация бралась из СЭД");
                    }
                }
            }
        }

        /// <summary>
        /// Maps document Isn to number. When the user set an order for this case, the number is the
        /// document's 1-based position in that list, and NumberInKeeping is set directly too.
        /// Otherwise the source NumInKeep values are used. Only documents still in the prepared
        /// list get an entry, so order 10, 20, 30 with 20 skipped gives 10→1 and 30→3, which
        /// CheckNumInKeepBreaks then reports as a gap at 2.
        /// </summary>
        private static Dictionary<int, int> GetNumInKeepDict(int deloIsn, List<DocRcModel> nomenclList, List<DOC_XML_ITEM> documentList, InnInvCreationParamsVM createParams)
        {
            var numInKeepDict = new Dictionary<int, int>();
            if (createParams.numeration.ContainsKey(deloIsn))
            {
                DOC_XML_ITEM doc;
                foreach (var item in createParams.numeration[deloIsn])
                {
                    doc = documentList.Where(x => x.SedIsn == item).FirstOrDefault();
                    if (doc != null)
                    {
                        // IndexOf finds the first position of the Isn in the user's order, so the
                        // number is that position plus one.
                        numInKeepDict.Add(doc.SedIsn, createParams.numeration[deloIsn].IndexOf(item) + 1);
                        doc.NumberInKeeping = createParams.numeration[deloIsn].IndexOf(item) + 1;
                    }
                }
            }
            else
            {
                foreach (var item in nomenclList)
                {
                    var tmpDoc = documentList.Where(x => x.SedIsn == item.Isn).FirstOrDefault();
                    if (tmpDoc != null)
                    {
                        // NumberInKeeping is not set in this branch. It is copied from the
                        // dictionary only when the numbering proves clean.
                        numInKeepDict.Add(tmpDoc.SedIsn, item.NumInKeep);
                    }
                }
            }
            return numInKeepDict;
        }

        /// <summary>
        /// Проверяет массив нумерации, возвращает true если в массиве был найден скачёк в 2 и больше
        /// </summary>
        /// <param name="numInKeepDict"></param>
        /// <param name="number"></param>
        /// <returns></returns>
        private static bool CheckNumInKeepBreaks(Dictionary<int, int> numInKeepDict, out int number)
        {
            var isGapExistence = false;
            number = 0;

            // Sorting the numbers and comparing each with its rank 1..n also catches numbers that
            // don't start at 1 and repeated numbers. For example, 1, 1, 2 fails at rank 2 and 2, 3
            // fails at rank 1. number is the failing rank, or 0 when all match.
            var deloProccesedISNs = numInKeepDict.OrderBy(x => x.Value).ToList();

            int i = 0;
            foreach (var item in deloProccesedISNs)
            {
                i++;
                if (item.Value != i)
                {
                    number = i;
                    isGapExistence = true;
                    break;
                }
            }
            return isGapExistence;
        }

        /// <summary>
        /// Numbers the documents 1..n in list order. For each one it also writes the number to the
        /// NumInKeep additional property in the source when that property exists there. A failed
        /// write is only logged, so the local numbering stands even if the source keeps its old
        /// value.
        /// </summary>
        private async static Task AssignNumerationAsync(List<DOC_XML_ITEM> documentList)
        {
            var number = 1;
            foreach (var doc in documentList)
            {
                doc.NumberInKeeping = number;
                try
                {
                    var is_NumInKeep_Exists = await AddPropsUtils.IsDpExistsInDbAsync(AddPropsUtils.AP_NumInKeep);
                    if (is_NumInKeep_Exists)
                        await AddPropsUtils.SetApValueAsync(doc.SedIsn, AddPropsUtils.AP_NumInKeep, number.ToString(), EdDelo.DataTypeKind.AP_STRING);
                }
                catch (Exception exp)
                {
                    InnInvLogger.Instance.Write("Возникла ошибка при занесении numinkeep в дело.", nameof(AssignNumerationAsync));
                    TraceLogger.Instance.Write("Возникла ошибка при занесении numinkeep в дело.\r\n" + exp.GetRootMessage(), nameof(AssignNumerationAsync));
                }
                number++;
            }
        }


        /// <summary>
        /// Numbers the files inside each document 1..n in their current list order. Files are
        /// created with number 0, so this pass gives every file its final position.
        /// </summary>
        private static void AssignHashNumbers(List<DOC_XML_ITEM> documentList)
        {
            foreach (var doc in documentList)
            {
                var docFileNum = 1;
                foreach (var docFile in doc.DocFiles)
                {
                    docFile.DocumentHashNumber = docFileNum;
                    docFileNum++;
                }
            }
        }

        /// <summary>
        /// Sums the byte lengths recorded for the files, as a long so large totals don't overflow
        /// an int.
        /// </summary>
        private static long CalculateFilesVolume(List<DOC_FILE> filesList)
        {
            var volume = (long)0;
            foreach (var docFile in filesList)
            {
                volume += docFile.Volume;
            }
            return volume;
        }

        /// <summary>
        /// HashED is computed over the file hashes taken in DocumentHashNumber order, so
        /// AssignHashNumbers must run first. The metadata XML is written to a fixed temp path,
        /// eoDoc.xml, which every document overwrites in turn. Its bytes must therefore be read by
        /// CreateMelviliaFile right after this call, before the next document is processed.
        /// </summary>
        private static String CalculateHash(String deloIsn, DOC_XML_ITEM document)
        {
            //подсчитаем хэш
            IEnumerable<string> hashList = from file in document.DocFiles
                                           orderby file.DocumentHashNumber
                                           select file.HashCode;
            // HashED combines the file hash codes in hash-number order, so reordering the files
            // changes it.
            document.HashED = BeltCalculator.CalcBeltOfContent(hashList);

            //выполним запись метаданных в xml-файл и получим его хэш
            var electronicFiles = new List<ElectronicObjectFile>();
            var docNum = 1;
            foreach (var docFile in document.DocFiles.OrderBy(x => x.DocumentHashNumber))
            {
                ElectronicObjectFile electronicFile = GetElectronicObjectFile(docFile);
                electronicFiles.Add(electronicFile);
                docNum++;
            }
            // ClassDoc and ObjectType can be null for EposedSection cases, and their codes are
            // then passed as null. NumberInKeeping is cast to uint for the XML.
            var eoDoc = new ElectronicObject_XmlDoc().Create(deloIsn, (uint)document.NumberInKeeping, document.IdentificationCode, document.Title,
                                                             "Наименование документа", document.OwnerName, document.ClassDoc?.Code,
                                                             document.DocLang.Select(x => x.Code).ToList(), document.HasRkk, document.NeedSanction,
                                                             document.Keywords, document.ObjectType?.Code, document.Note, document.CreateTs, document.SourceApproveTs, electronicFiles);
            var electronicDocXmlFilePath = Path.Combine(AppFolders.Folder_TEMP, "eoDoc.xml");
            using (var writer = new XmlTextWriter(electronicDocXmlFilePath, new UTF8Encoding(false)))
            {
                eoDoc.Save(writer);
            }

            // HashEDMetadata is taken over the written file's bytes, so it depends on exactly how
            // the XML was serialized.
            document.HashEDMetadata = BeltCalculator.CalcBeltOfFile(electronicDocXmlFilePath);

            return electronicDocXmlFilePath;
        }

        /// <summary>
        /// Wraps the just-written metadata XML as a stored file record. The content is read from
        /// the path at once, and FileSize is its byte count.
        /// </summary>
        private static MELVILIA_FILE CreateMelviliaFile(String hash, String pathToContent)
        {
            var eoDocObjFile = new MELVILIA_FILE
            {
                FileType = MelviliaFileTypeKind.EoDocMetaDataXml,
                Hash = hash,
                EdsCount = 0,
                IsDeleted = false,
                FullFileName = "eoDoc.xml"
            };
            //контентик
            var eoDocObjFileContent = new MELVILIA_FILE_CONTENT
            {
                Content = File.ReadAllBytes(pathToContent)
            };
            eoDocObjFile.FileContent = eoDocObjFileContent;
            eoDocObjFile.FileSize = eoDocObjFileContent.Content.Length;
            return eoDocObjFile;
        }

        /// <summary>
        /// Chains the documents in list order: each element carries its own hashes plus those of
        /// the document before it, and the first gets null for both. For documents A, B, C, B holds
        /// A's hashes and C holds B's. The list must therefore already be sorted by
        /// NumberInKeeping.
        /// </summary>
        private static List<ElectronicDocument_Element> GetElectrDocumentCollection(List<DOC_XML_ITEM> documentList)
        {
            String LPrevHashED = null;
            String LPrevHashEDMeta = null;

            var ListElectronicDocument_Element = new List<ElectronicDocument_Element>();
            foreach (var document in documentList)
            {
                ElectronicDocument_Element elDocElement;
                elDocElement = new ElectronicDocument_Element(document.NumberInKeeping, document.CreateTs, document.Title, document.FileCount, document.VolumeFileDocument, LPrevHashED, LPrevHashEDMeta, document.HashED, document.HashEDMetadata, document.NoteED);
                ListElectronicDocument_Element.Add(elDocElement);
                LPrevHashED = document.HashED;
                LPrevHashEDMeta = document.HashEDMetadata;
            }

            return ListElectronicDocument_Element;
        }

        /// <summary>
        /// Copies the name, volume, hash code and creation time of a prepared file into the element
        /// used by the metadata XML.
        /// </summary>
        private static ElectronicObjectFile GetElectronicObjectFile(DOC_FILE df)
        {
            var EOF = new ElectronicObjectFile
            {
                FileName = df.Name,
                Volume = df.Volume,
                HashCode = df.HashCode,
                CreateTs = df.CreateTs
            };

            return EOF;
        }

        /// <summary>
        /// Проверка дела на наличие не удалённых описей.
        /// </summary>
        /// <param name="nomenclDelo"></param>
        /// <returns></returns>
        private static bool CheckIfDeloHaveNonDeletedInventories(NomenclDeloModel nomenclDelo, out ProgressMessage error)
        {
            error = null;
            //проверяем, есть уже опись в Melvilia
            using (var context = new MELVILIAContextA())
            {
                //смотрим что в вообще есть
                var deloListItem = context.DELO_LIST_ITEMS.AsNoTracking().Where(x => x.ISN == nomenclDelo.ISN_LCLASSIF).FirstOrDefault();
                //если в БД есть, то возвращаем, что опись есть
                if (deloListItem != null && deloListItem.IDXmlInInv != null)
                {
                    // A case row with IDXmlInInv set counts as already having an inventory. A row
                    // without it, or no row at all, lets forming go ahead. The row is read
                    // AsNoTracking since nothing here is changed.
                    error = new ProgressMessage(nomenclDelo.Index + " " + nomenclDelo.CLASSIF_NAME, "В деле уже есть актуальная внутренняя опись", ProgressMessageKind.Error, OperationKind.Checking);
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Проверка дела на длину заголовка.
        /// </summary>
        /// <param name="nomenclDelo"></param>
        /// <returns></returns>
        private static bool CheckDeloTitle(NomenclDeloModel nomenclDelo, bool cutTitle, out ProgressMessage error)
        {
            error = null;
            using (new MELVILIAContextA())
            {
                if (nomenclDelo != null)
                {
                    // When cutTitle is true (LongNamesFlag 1) any length passes, and the title is
                    // cut to 500 characters when saved. Otherwise a title over 500 characters is
                    // an error. A null case passes.
                    if (!cutTitle)
                    {
                        if (nomenclDelo.CLASSIF_NAME.Length > 500)
                        {
                            error = new ProgressMessage(nomenclDelo.Index + " " + nomenclDelo.CLASSIF_NAME, "Заголовок дела содержит более 500 символов", ProgressMessageKind.Error, OperationKind.Checking);
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Проверка документов на длину заголовка
        /// </summary>
        /// <param name="documents"></param>
        /// <returns></returns>
        private static bool CheckDocumentsTitle(List<DocRcModel> documents, bool cutTitle, out string logMessage)
        {
            // Returns true when forming may go on. With cutTitle every length passes, and long
            // annotations are cut to 1500 characters later.
            if (cutTitle)
            {
                logMessage = "";
                return true;
            }
            else
            {
                // An empty ANNOTAT passes here, as the title assignment later allows for an empty
                // value.
                var longTitle = documents.Where(x => x.ANNOTAT != null && x.ANNOTAT.Length > 1500).ToList();
                // Each offending document is listed as "№ number от date", one per line, for the
                // exception's DocsList.
                if (longTitle.Count > 0)
                {
                    var sb = new StringBuilder();
                    foreach (var item in longTitle)
                    {
                        if (sb.Length == 0)
                            sb.Append("№ " + item.FREE_NUM + " от " + item.DOC_DATE.ToShortDateString());
                        else
                            sb.Append("\r\n№ " + item.FREE_NUM + " от " + item.DOC_DATE.ToShortDateString());
                    }
                    logMessage = sb.ToString();
                    return false;
                }
                else
                {
                    logMessage = "";
                    return true;
                }
            }
        }

        /// <summary>
        /// Выборка актуальных языков из списка рубрик.
        /// </summary>
        /// <param name="langCodes"></param>
        /// <returns></returns>
        private static List<DOC_LANGUAGE_CL_ITEM> GetActualLanguages(List<String> langCodes)
        {
            // Loads the whole language classifier once and matches each rubric code, lower-cased,
            // against Code. Unknown codes are dropped, and two rubrics with the same code give two
            // entries.
            using (var context = new MELVILIAContextA())
            {
                var languages = context.DOC_LANGUAGE_CL_ITEMS.ToList();
                var actualLanguages = new List<DOC_LANGUAGE_CL_ITEM>();
                foreach (var item in langCodes)
                {
                    var actualLanguager = languages.Where(x => x.Code == item.ToLower()).FirstOrDefault();
                    if (actualLanguager != null)
                        actualLanguages.Add(actualLanguager);
                }
                return actualLanguages;
            }
        }
        /// <summary>
        /// Выборка актуального вида из списка рубрик.
        /// </summary>
        /// <param name="typeCodes"></param>
        /// <returns></returns>
        private static DOC_TYPE_CL_ITEM GetActualType(List<string> typeCodes)
        {
            // The first rubric code, in rubric order, that exists in the type classifier wins.
            // Unlike languages, the code is compared as it stands, without lower-casing.
            using (var context = new MELVILIAContextA())
            {
                var types = context.DOC_TYPE_CL_ITEMS.ToList();
                DOC_TYPE_CL_ITEM actualType = null;
                foreach (var item in typeCodes)
                {
                    var actData = types.Where(x => x.Code == item).FirstOrDefault();
                    if (actData != null)
                    {
                        actualType = actData;
                        break;
                    }
                }
                return actualType;
            }
        }
        /// <summary>
        /// Выборка актуального класса из списка рубрик.
        /// </summary>
        /// <param name="classCodes"></param>
        /// <returns></returns>
        internal static DOC_CLASS_CL_ITEM GetActualClass(List<string> classCodes)
        {
            // Uses the same first-match rule as GetActualType, over the class classifier.
            using (var context = new MELVILIAContextA())
            {
                var classes = context.DOC_CLASS_CL_ITEMS.ToList();
                DOC_CLASS_CL_ITEM actualClass = null;


                foreach (var item in classCodes)
                {
                    var actData = classes.Where(x => x.Code == item).FirstOrDefault();
                    if (actData != null)
                    {
                        actualClass = actData;
                        break;
                    }
                }
                return actualClass;
            }
        }
        /// <summary>
        /// Builds a file record from a file on disk. For signature files
        /// SignUtils.CheckSigContentAndConvertToBase64 runs on the file first, so the hash and the
        /// length are taken of the file as it stands after that call. Callers here pass 0 as the
        /// hash number, and AssignHashNumbers sets the final value.
        /// </summary>
        private static DOC_FILE CreateNewDocFile(string datFilePath, DateTime Date_CR, int docHashNum, int EDScnt, int Isn, DocFileKind docFileKind, string Descript)
        {
            var result = new DOC_FILE();
            result.LocalPath = datFilePath;
            result.CreateTs = Date_CR;
            result.DocumentHashNumber = docHashNum;
            result.EDSCount = EDScnt;
            result.Encoding = null;
            result.SedIsn = Isn;
            result.FileKind = docFileKind;
            if (docFileKind == DocFileKind.EcpSignature)
                SignUtils.CheckSigContentAndConvertToBase64(datFilePath, true);
            result.HashCode = BeltCalculator.CalcBeltOfFile(datFilePath);
            result.Name = Descript;

            InnInvLogger.Instance.Write($"Файл '{result.Name}' (isn: {result.SedIsn})\r\nхеш: '{result.HashCode }'", nameof(CreateNewDocFile));

            result.Volume = new FileInfo(datFilePath).Length;
            result.Edses = new List<DOC_FILE_EDS>();
            return result;
        }

        /// <summary>
        /// Проверка дела на предмет перехода на новый кодблок и наличие не удалённой опис.
        /// </summary>
        /// <param name="delo"></param>
        /// <returns></returns>
        private static bool IsDeloHaveErrors(NomenclDeloModel delo, DepartmentModel depModel, List<ProgressMessage> errors, InnInvCreationParamsVM formingParams, out bool checkInCreated)
        {
            // All five checks run even after a failure, so every problem is reported at once.
            // CheckCheckIn goes first, so when it succeeds the lock is taken before the other
            // checks run. That is why the worker's finally block removes the lock even for cases
            // rejected here.
            var result = false;
            if (CheckCheckIn(delo, out var pm))
            {
                errors.Add(pm);
                result = true;
            }
            // pm is null only when CheckCheckIn placed a new lock, so the flag is true exactly
            // then.
            checkInCreated = pm == null;
            if (CheckDeloEndYear(delo, out pm))
            {
                errors.Add(pm);
                result = true;
            }
            if (CheckStorageTime(delo, out pm))
            {
                errors.Add(pm);
                result = true;
            }
            if (CheckIfDeloHaveNonDeletedInventories(delo, out pm))
            {
                errors.Add(pm);
                result = true;
            }
            if (CheckDeloTitle(delo, (formingParams.LongNamesFlag == 1), out pm))
            {
                errors.Add(pm);
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Returns true, with the lock's error text, when the case is already locked. Otherwise it
        /// places a lock for inventory forming and returns false with a null message.
        /// </summary>
        private static bool CheckCheckIn(NomenclDeloModel delo, out ProgressMessage message)
        {
            var result = CheckIn.CheckCheckIn(CheckInTargetType.Delo, delo.ISN_LCLASSIF);
            if (!result)
            {
                var desc = CheckIn.GetError(CheckInTargetType.Delo, delo.ISN_LCLASSIF);
                message = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, desc, ProgressMessageKind.Error, OperationKind.Checking);
                return true;
            }
            // если создание описи не отменяем блокировку и помещяем в базу новую.
            CheckIn.CreateCheckIn(OperationType.DelosInnInventoryForming, delo.ISN_LCLASSIF, CheckInTargetType.Delo);
            message = null;
            return false;
        }
        /// <summary>
        /// Fails when the case has no closing year, which is needed later to build ClosedTs.
        /// </summary>
        private static bool CheckDeloEndYear(NomenclDeloModel delo, out ProgressMessage error)
        {
            if (!delo.END_YEAR.HasValue)
            {
                error = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "В деле не проставлена дата закрытия", ProgressMessageKind.Error, OperationKind.Checking);
                return true;
            }
            else
            {
                error = null;
                return false;
            }
        }
        /// <summary>
        /// Fails when the storage attribute could not be read, since Storage.Value is read when
        /// saving.
        /// </summary>
        private static bool CheckStorageTime(NomenclDeloModel delo, out ProgressMessage error)
        {
            if (!delo.Storage.HasValue)
            {
                error = new ProgressMessage(delo.Index + " " + delo.CLASSIF_NAME, "Не удалось распознать признак хранения дела", ProgressMessageKind.Error, OperationKind.Checking);
                return true;
            }
            else
            {
                error = null;
                return false;
            }
        }



        /// <summary>
        /// Меняет статус дела в бд.
        /// </summary>
        /// <param name="deloIsn"></param>
        /// <param name="status"></param>
        private static void ChangeDeloStatus(Int32 deloIsn, DeloItemStatusKind status)
        {
            // Opens and saves its own context, so the change is committed at once, independent of
            // any transaction in the caller. Nothing happens when the case has no row.
            using (var context = new MELVILIAContextA())
            {
                var deloItem = context.DELO_LIST_ITEMS.Where(x => x.ISN == deloIsn).FirstOrDefault();
                if (deloItem != null)
                {
                    deloItem.Status = status;
                    deloItem.StatusDate = DateTime.Now;
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Выборка файлов к рубрике и формирование списка
        /// </summary>
        /// <param name="rcIsn"></param>
        /// <param name="docNum"></param>
        /// <param name="docDate"></param>
        /// <param name="errorsList"></param>
        /// <returns></returns>
        private static async Task<List<DOC_FILE>> CheckFiles(int rcIsn, string docNum, DateTime docDate, InnInvCreationParamsVM createParams, List<string> errorsList)
        {
            // Unloads each file of the record into its own GUID-named temp folder, filters and
            // hashes it, and turns its signatures into records or separate files; the folder is
            // deleted after each file. Depending on the exception raised, a problem drops the file
            // with a warning, skips the document, or stops the whole case.
            var result = new List<DOC_FILE>();
            var rcFiles = await DeloProviderHolder.CurrentProvider.GetFileListAsync(rcIsn, true);
            InnInvLogger.Instance.Write($"Кол-во файлов в РК - {rcFiles.Length}", nameof(CheckFiles));
            foreach (var file in rcFiles)
            {
                var dir = String.Empty;
                try
                {
                    InnInvLogger.Instance.Write($"Обработка файла {file.DescriptFull}(isn: {file.Isn})", nameof(CheckFiles));
                    dir = Path.Combine(AppFolders.Folder_TEMP, Guid.NewGuid().ToString());
                    if (!Directory.Exists(dir))
                        Directory.CreateDirectory(dir);
                    // Unavailable content stops the whole case rather than skipping the file.
                    if (file.IsContentUnavailable)
                        throw new StopFormingException(StopFormingErrorKind.FileIsInnerInv, DateTime.Now, "", "", "", "", "");

                    // Makes up to 60 unload attempts. The loop's step part, a one-second sleep and
                    // a connection check, runs only after an attempt left the folder empty, since
                    // a successful attempt breaks out first. The wait is therefore at most about a
                    // minute.
                    for (int i = 0; i < 60;i+= 1, System.Threading.Thread.Sleep(1000), await SedConnector.CheckConnection() )
                    {
                        await DeloProviderHolder.CurrentProvider.UnloadFileAsync(rcIsn, file.Isn, dir,false);
                        var files = Directory.GetFiles(dir);
                        if (files.Length > 0)
                        {
                            break;
                        }
                    }
                    if (Directory.GetFiles(dir).Length == 0)
                        throw new Exception("Не удалось выгрузить файл " + file.DescriptFull);
                    // Only the first file found in the folder is used.
                    var datFilePath = Directory.GetFiles(dir)[0];
                    var fi = new FileInfo(datFilePath);
                    // With SendOnlyPdfA1A2 on, a file must have an extension containing "pdf" and
                    // pass PdfAHelper.IsPdfA1A2. Otherwise it is dropped with a warning, and the
                    // remaining files are still processed.
                    if (createParams.SendOnlyPdfA1A2 == true)
                    {
                        if(!fi.Extension.ToLower().Contains("pdf"))
                        {
                            InnInvLogger.Instance.Write("Не является файлом .pdf", nameof(CheckFiles));
                            throw new CheckFilesSkipFileException(CheckFilesExceptionType.FileIsNotPdfA1A2) { EdsIsn = file.Isn, FileName = file.DescriptFull, FileDate = file.InsDate };
                        }
                        if (!PdfAHelper.IsPdfA1A2(datFilePath))
                        {
                            InnInvLogger.Instance.Write("Не является файлом формата pdf/A1, А2", nameof(CheckFiles));
                            throw new CheckFilesSkipFileException(CheckFilesExceptionType.FileIsNotPdfA1A2) { EdsIsn = file.Isn, FileName = file.DescriptFull, FileDate = file.InsDate };
                        }
                    }

                    //проверим файл на длину
                    if (fi.Length <= 0)
                    {
                        // An empty file stops the whole case.
                        throw new CheckFilesStopFormingException(CheckFilesExceptionType.InnerFileSize) { DocNum = docNum, DocDate = docDate, FileName = file.DescriptFull, FileDate = file.InsDate };
                    }

                    #region Эцп
                    if (file.Sigs.Length > 0)
                    {
                        var fileDate = file.InsDate;
                        // CheckEdsesInFile may append separate signature files to result before
                        // this file's own record is added, so those come first in the list.
                        // AssignHashNumbers later numbers them in that order.
                        var edsList = CheckEdsesInFile(result, file, createParams, errorsList, file.DescriptFull, docNum, docDate);
                        var docFile = CreateNewDocFile(datFilePath, fileDate, 0, edsList.Count, file.Isn, DocFileKind.ObjectFile, file.DescriptFull);
                        docFile.Edses.AddRange(edsList);
                        result.Add(docFile);
                    }
                    else
                    {
                        var fileDate = new DateTime();
                        fileDate = file.InsDate;
                        var docFile = CreateNewDocFile(datFilePath, fileDate, 0, 0, file.Isn, DocFileKind.ObjectFile, file.DescriptFull);
                        result.Add(docFile);
                    }

                    #endregion

                }
                catch (CheckFilesSkipFileException ex)
                {
                    // A flagged signature with the skip option becomes a skip of the whole
                    // document. The other kind raised in this try block is the PDF/A rejection,
                    // which drops just this file with the warning below.
                    if (ex.ExceptionType == CheckFilesExceptionType.FileIsDoubleEDSInvalid)
                    {
                        throw new CheckFilesSkipDocumentException(ex.FileName, ex.FileDate, ex.EdsIsn, file.Isn);
                    }
                    var error = $"В документе №{docNum} от {docDate.ToShortDateString()} файл {ex.FileName} от {ex.FileDate} (ID СЭД {ex.EdsIsn}) не является файлом формата pdf/A1, А2. Файл не будет включен в опись.";
                    errorsList.Add(error);
                }
                #region проверка сделанных файлов
                catch (System.Xml.XmlException)
                {
                    // An XmlException, or an ArgumentException caused by an invalid file name,
                    // stops the whole case with a specific error. An ArgumentException on a valid
                    // name is rethrown to the caller.
                    throw new CheckFilesStopFormingException(CheckFilesExceptionType.InnerFileIsInvalidXML) { DocNum = docNum, DocDate = docDate, FileName = file.DescriptFull, FileDate = file.InsDate };
                }
                catch (System.ArgumentException ex)
                {
                    //handle non-validated filenames
                    if (!IsValidFilename(file.DescriptFull))
                        throw new CheckFilesStopFormingException(CheckFilesExceptionType.FilenameContainsUnacceptableChars)
                        { DocNum = docNum, DocDate = docDate, FileName = file.DescriptFull, FileDate = file.InsDate };
                    throw ex;
                }
                #endregion
                #region очистка за собой
                finally
                {
                    try
                    {
                        // Cleanup runs whether the file succeeded or not, and errors while
                        // deleting the folder are ignored.
                        if (!String.IsNullOrEmpty(dir))
                            if (Directory.Exists(dir))
                                Directory.Delete(dir, true);
                    }
                    catch { }
                }
                #endregion
            }


            // Files count as duplicates only when both name and hash match, so the same name with
            // different content passes. Each duplicated name is kept once with its hash, so two
            // copies of "a.pdf" with hash H give a.pdf→H, and any entry stops the case.
            var duplicates = new Dictionary<string, string>();
            foreach (var grp in result.GroupBy(f => new { Hash = f.HashCode, f.Name }))
            {
                var groupHash = grp.Key.Hash;
                var groupName = grp.Key.Name;
                var count = grp.Count();
                if (count > 1)
                {
                    var name = grp.Key.Name;
                    var hash = grp.Key.Hash;
                    if (!duplicates.ContainsKey(name))
                        duplicates.Add(name, hash);
                }
            }
            if (duplicates.Count > 0)
                throw new FilesDuplicateException(docNum, docDate.ToShortDateString(), duplicates);


            return result;
        }

        /// <summary>
        /// Проверка на предмет ошибок ЭЦП файлов (не вся ЭЦП, а её отдельные составляющие методом GetSigs() (экземпляры RkFileSign)
        /// </summary>
        /// <param name="docFiles"></param>
        /// <param name="file"></param>
        /// <param name="createParams"></param>
        /// <param name="errorsList"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static List<DOC_FILE_EDS> CheckEdsesInFile(List<DOC_FILE> docFiles, RcFileInfo file, InnInvCreationParamsVM createParams, List<string> errorsList, string fileName,
                                                                string docNum, DateTime docDate)
        {
            // Handles each signature on the file. A signature for which
            // SignUtils.IsSigContainsPkcs7Data returns true is reported as wrongly formatted and
            // handled as SelectedOperationMultiAttr says. Any other signature becomes a
            // DOC_FILE_EDS record with its signing time and kind. The returned count becomes the
            // file's EDSCount.
            var docFileEdses = new List<DOC_FILE_EDS>();
            var ind = 1;
            foreach (var sig in file.Sigs)
            {
                var conStr = sig.Content;
                PkcsUtils.ExtractSignerInfoAndSigningTime(conStr, out _, out DateTime? signingTime, out String signerName);
                var containsDoubleOid = false;

                try
                {
                    // Content that is not valid Base64, or that the check can't read, raises a
                    // plain Exception, and the case ends as a critical error.
                    containsDoubleOid = SignUtils.IsSigContainsPkcs7Data(Convert.FromBase64String(sig.Content));
                }
                catch
                {
                    throw new Exception($"Ошибка при проверке ЭЦП на многострочный OID 1.7.1 (неверное содержимое ЭЦП). Документ №{docNum} номер от {docDate.ToShortDateString()}, файл {file.DescriptFull} (ISN {file.Isn}).");
                }

                if (containsDoubleOid)
                {
                    InnInvLogger.Instance.Write($"В файле {file.DescriptFull} (ID СЭД {file.Isn}), ЭЦП (ID СЭД {sig.Isn}) {signerName} присутствует ЭЦП с неверным форматом (многострочный OID 1.7.1).", nameof(CheckEdsesInFile));
                    // The options are to stop the case, to skip the document (through CheckFiles),
                    // to leave the signature out with a warning, or to store it as a separate .sig
                    // file.
                    if (createParams.SelectedOperationMultiAttr == IsHaveAtributeOperationKind.HaveErrorStopForming)
                    {
                        throw new CheckFilesStopFormingException(CheckFilesExceptionType.InnerFileIsDoubleEDSInvalid)
                        { DocNum = docNum, DocDate = docDate, EdsIsn = sig.Isn, FileName = file.DescriptFull, FileDate = file.InsDate };
                    }
                    if (createParams.SelectedOperationMultiAttr == IsHaveAtributeOperationKind.HaveErrorSkip)
                    {
                        throw new CheckFilesSkipFileException(CheckFilesExceptionType.FileIsDoubleEDSInvalid)
                        { EdsIsn = sig.Isn, FileName = file.DescriptFull, FileDate = file.InsDate };
                    }
                    else if (createParams.SelectedOperationMultiAttr == IsHaveAtributeOperationKind.PassWithErrorEDS)
                    {
                        errorsList.Add($"В документе №{docNum} от {docDate.ToShortDateString()} в файле {file.DescriptFull} (ID СЭД {file.Isn}), ЭЦП (ID СЭД {sig.Isn}) {signerName} " +
                                        "присутствует ЭЦП с неверным форматом (многострочный OID 1.7.1). Файл будет передан без этой ЭЦП.");
                    }
                    else if (createParams.SelectedOperationMultiAttr == IsHaveAtributeOperationKind.RemoveErrorEDS)
                    {
                        var NxtSigDate = DateTime.Now;
                        if(signingTime.HasValue)
                            NxtSigDate = (DateTime)signingTime;
                        // Separate signature files are named after the file plus a counter that
                        // rises only for signatures stored this way, such as "a.pdf.1.sig" and
                        // "a.pdf.2.sig". They are written to the temp folder root, so the per-file
                        // folder cleanup leaves them. Their date is the signing time, or the
                        // current time when none was found.
                        var nextName = $"{fileName}.{ind}.sig";
                        ind++;
                        var nextPath = Path.Combine(AppFolders.Folder_TEMP, nextName);
                        File.WriteAllBytes(nextPath, Convert.FromBase64String(sig.Content));
                        var nextDocFile = CreateNewDocFile(nextPath, NxtSigDate, 0, 0, sig.Isn, DocFileKind.EcpSignature, nextName);
                        docFiles.Add(nextDocFile);
                    }
                }
                else
                {
                    var signName = sig.SignKindName;
                    var docFileEds = new DOC_FILE_EDS();
                    docFileEds.FileEdsIsn = sig.Isn;
                    docFileEds.FileIsn = file.Isn;
                    // The signing time is read again here. When none is found, CreateTs keeps its
                    // default value.
                    PkcsUtils.ExtractSignerInfoAndSigningTime(sig.Content, out _, out signingTime, out var signerName1);
                    if (signingTime.HasValue)
                        docFileEds.CreateTs = signingTime.Value;
                    docFileEds.SignKind = signName;
                    docFileEdses.Add(docFileEds);
                }
            }
            return docFileEdses;
        }

        /// <summary>
        /// Writes the run header (current user, version and case count), then one line per forming
        /// option as described by the parameters object.
        /// </summary>
        private static void WriteHeaderToLog(InnInvCreationParamsVM iiCreateParams, int deloListCount)
        {
            InnInvLogger.Instance.WriteHeaderForInnInvCreate(DatabaseLogic.CurrentUser.Login, DatabaseLogic.CurrentUser.FIO,
                                                             AppVariables.SysVersion, deloListCount);

            InnInvLogger.Instance.Write(iiCreateParams.GetEmptyDocNumberInDeloString, nameof(WriteHeaderToLog));
            InnInvLogger.Instance.Write(iiCreateParams.GetEmptyDocLangInRkString, nameof(WriteHeaderToLog));
            InnInvLogger.Instance.Write(iiCreateParams.GetEmptyDocTypeInRkString, nameof(WriteHeaderToLog));
            InnInvLogger.Instance.Write(iiCreateParams.GetEmptyDocClassInRkString, nameof(WriteHeaderToLog));
            InnInvLogger.Instance.Write(iiCreateParams.GetNoFilesInDocumentString, nameof(WriteHeaderToLog)); ;
            InnInvLogger.Instance.Write("Составитель вн.описи: " + iiCreateParams.InnInvCreatorFio + ", "
                                                                 + iiCreateParams.InnInvCreatorPos, nameof(WriteHeaderToLog));
            InnInvLogger.Instance.Write(iiCreateParams.GetUseSelectedCertForEdsString, nameof(WriteHeaderToLog));
            InnInvLogger.Instance.Write(iiCreateParams.GetPassRkNoteToAisString, nameof(WriteHeaderToLog));
            InnInvLogger.Instance.Write(iiCreateParams.GetGenerateInnInvDocxString, nameof(WriteHeaderToLog));
            InnInvLogger.Instance.Write(iiCreateParams.GetOperationMultiAttr, nameof(WriteHeaderToLog));
            InnInvLogger.Instance.Write(iiCreateParams.GetLongRecordsString, nameof(WriteHeaderToLog));
            InnInvLogger.Instance.Write(iiCreateParams.GetSendonlyPdfA, nameof(WriteHeaderToLog));
        }

        /// <summary>
        /// Takes language codes from rubric indexes that contain "яз." (ignoring case), using the
        /// last three characters, so an index ending in "яз.eng" gives "eng". Any index containing
        /// "яз." has at least three characters, so Substring can't go negative.
        /// </summary>
        private static List<String> SelectPKLangRubrics(Rubric_CL[] rubrics)
        {

            var result = new List<String>();
            foreach (var rubric in rubrics)
            {

                var rindex = rubric.Index;
                if (rindex.ContainsIgnoreCase("яз."))
                    result.Add(rindex.Substring(rindex.Length - 3));
            }
            return result;
        }

        /// <summary>
        /// Выбирает рубрики актуального класса
        /// </summary>
        /// <param name="rubrics"></param>
        /// <returns></returns>
        internal static List<String> SelectPKClassRubrics(Rubric_CL[] rubrics)
        {
            // Takes class codes from rubric indexes containing "кд.", using the second
            // dot-separated part, so "кд.05.1" gives "05". Any index containing a dot splits into
            // at least two parts.
            var result = new List<String>();
            foreach (var rubric in rubrics)
            {

                var rindex = rubric.Index;
                if (rindex.ContainsIgnoreCase("кд."))
                {
                    var splitRubr = rindex.Split('.');
                    if (!(splitRubr.Length < 2))
                        result.Add(splitRubr[1]);
                }
            }
            return result;
        }
        /// <summary>
        /// Выбирает рубрики актуального вида
        /// </summary>
        /// <param name="rubrics"></param>
        /// <returns></returns>
        private static List<String> SelectPKTypeRubrics(Rubric_CL[] rubrics)
        {

            // Takes type codes from rubric indexes containing "вд." (ignoring case), using the
            // last three characters, just as language codes are taken.
            var result = new List<String>();
            foreach (var rubric in rubrics)
            {

                var rindex = rubric.Index;
                if (rindex.ContainsIgnoreCase("вд."))
                    result.Add(rindex.Substring(rindex.Length - 3));
            }
            return result;
        }

        /// <summary>
        /// Gives the short labels used only in the per-document log line. Unlisted kinds give an
        /// empty string.
        /// </summary>
        private static String GetDocKindAsString(RcType rcType)
        {
            switch (rcType)
            {
                case RcType.Incoming:
                    return "вх.";
                case RcType.Outgoing:
                    return "исх.";
                case RcType.Letter:
                    return "обр.";
                case RcType.Undefined:
                    return "неопр.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns true when the name contains none of Path.GetInvalidPathChars, which are
        /// regex-escaped inside a character class. It is used only to decide whether an
        /// ArgumentException for a file came from its name.
        /// </summary>
        private static bool IsValidFilename(string testName)
        {
            System.Text.RegularExpressions.Regex containsABadCharacter = new System.Text.RegularExpressions.Regex("[" + System.Text.RegularExpressions.Regex.Escape(new string(System.IO.Path.GetInvalidPathChars())) + "]");
            if (containsABadCharacter.IsMatch(testName)) { return false; };

            return true;
        }


    }
}
