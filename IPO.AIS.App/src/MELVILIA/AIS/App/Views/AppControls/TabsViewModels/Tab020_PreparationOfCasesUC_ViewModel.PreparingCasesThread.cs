/*
 * Runs the case-preparation job for a list of nomenclature cases in up to three stages, in a fixed
 * order: generating a РКК.pdf card for each registration card, converting attached files to PDF/A,
 * and signing PDF/A files. Each enabled stage reloads every case's documents and then each
 * document's registration card from the document system, so a stage sees the files that earlier
 * stages saved. Each unit of work follows one pattern. A Loading message is added to the progress
 * view model, the work is attempted inside its own try block, and EditLastMessage then rewrites
 * that message with the outcome while the same text goes to the archive log. The strings mes1 and
 * mes2 are shared across stages and name the current case and document. The progress window is
 * locked against closing for the whole run and unlocked in the outer finally.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using MELVILIA.AIS.App.Models;
using MELVILIA.AIS.App.Views.AppWindows;
using MELVILIA.AIS.App.Views.AppWindows.PreparingCasesProgressWindow;
using EdDelo;
using SolteTia.Loggers;
using SolteTia.CommonUI;
using SolteTia.Extensions;
using SolteTia.Reports;
using System.ComponentModel;
using EdCryptoW.CryptAPI.Avest;
using SolteTia.Constants;
using System.Windows;
using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
using MELVILIA.AIS.App.Logic;
using MELVILIA.AIS.App.ViewModels;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    public sealed partial class Tab020_PreparationOfCasesUC_ViewModel : DepartmentContainerVM, IUpdate, IStopTabOperations
    {
        /// <summary>
        /// Has the DoWork handler signature, so it runs on a worker thread and gets its inputs from
        /// e.Argument. Nothing is written to e.Result; outcomes are reported only through the view
        /// model, the log and dialogs.
        /// </summary>
        private void PreparingCasesThread(object sender, DoWorkEventArgs e)
        {
            // Constant true, combined with the save result further down, so in the РКК stage the
            // success branch depends only on the value returned by SAVE_FILE_WF.
            const bool errorEnablesNext = true;

            // The argument is a positional object array. The caller must pass exactly these nine
            // items in this order and with these types: cases, progress view model, window, three
            // stage flags, certificate, password and allowed formats.
            object[] objects = (object[])e.Argument;
            List<NomenclDeloModel> nomenclDelos = (List<NomenclDeloModel>)objects[0];
            PreparingCasesProgressVM viewmodel = (PreparingCasesProgressVM)objects[1];
            PreparingCasesProgress window = (PreparingCasesProgress)objects[2];
            // Closing the window is blocked from here until the outer finally. The casts below run
            // before the try block, so a wrong argument type leaves the method before that finally
            // can unblock it.
            window.CanCloseWindow = false;
            bool generateRkkFiles = (bool)objects[3];
            bool convertFilesIntoPdfA = (bool)objects[4];
            bool signPdfA = (bool)objects[5];
            string signCert = (string)objects[6];
            string signPassword = (string)objects[7];
            // Selects which file extensions the conversion stage accepts, through
            // PdfAHelper.IsExtensionSuitale.
            ConvertibleFormates convertibleFormates = (ConvertibleFormates)objects[8];

            try
            {
                // Declared outside the stage loops so every stage reuses them, and every catch
                // block can name the case and document that were being processed when it failed.
                string mes1 = "", mes2 = "";

                ///////////////////////////////////////////////////////////////////////////
                /// формирование РКК
                ///////////////////////////////////////////////////////////////////////////
                if (generateRkkFiles)
                {
                    // Log lines are indented by nesting level: one space for a case, three for a
                    // document, five or seven for a file step.
                    ArchiveKeepengLogger.Instance.Write("Начало формирования файлов РКК.pdf.");
                    foreach (var c in nomenclDelos)
                    {
                        mes1 = $"Дело {c.Index} - {c.CLASSIF_NAME}";
                        ArchiveKeepengLogger.Instance.Write(" " + mes1 + ".");

                        // Task.Run with GetAwaiter().GetResult() blocks this worker thread until
                        // the async query finishes and rethrows its original exception rather than
                        // an AggregateException. The query sits outside the per-document try, so a
                        // failure here reaches the outer catch and stops every remaining stage.
                        var Docrcs = Task.Run(() => SqlQueriesCustom.GetDocRCsByNomenclIsnAsync(c.ISN_LCLASSIF)).GetAwaiter().GetResult();
                        foreach (var d in Docrcs)
                        {
                            mes2 = $"Документ №{d.FREE_NUM} от {d.DOC_DATE.ToShortDateString()} (isn {d.Isn})";
                            ArchiveKeepengLogger.Instance.Write("   " + mes2 + ".");

                            // Each document gets two unique temporary paths for the report
                            // generator. Only te1 is deleted in the finally block, and that
                            // happens whether the document succeeds, is skipped or throws.
                            var te1 = Path.Combine(AppFolders.Folder_TEMP, Guid.NewGuid().ToString());
                            var te2 = Path.Combine(AppFolders.Folder_TEMP, Guid.NewGuid().ToString());
                            try
                            {
                                // Adds the Loading entry that later EditLastMessage calls
                                // overwrite. The later call is only correct if no other message is
                                // added in between.
                                viewmodel.AddMessage(new PCProgressMessage(mes1, "Формирование файла РКК.pdf", mes2, ProgressMessageKind.Loading, PCOperationKind.ПечатьРКК));

                                // Only incoming and outgoing registration cards get a card report.
                                // Every other kind is reported as Inform and skipped, and the
                                // continue still passes through the finally cleanup.
                                if (d.DocKind != RcType.Входящий && d.DocKind != RcType.Исходящий)
                                {
                                    viewmodel.EditLastMessage(mes1, mes2, "Файл РКК.pdf не сформирован: файл формируется только для РК с видом «Входящие» или «Исходящие».", ProgressMessageKind.Inform);
                                    ArchiveKeepengLogger.Instance.Write("     Файл РКК.pdf не сформирован: файл формируется только для РК с видом «Входящие» или «Исходящие».");
                                    continue;
                                }
                                // A null card is reported as a new Error message, with the
                                // operation kind Преобразование, and the document is skipped.
                                var rc = EosLogic.GetRc(d.Isn);
                                if (rc == null)
                                {
                                    viewmodel.AddMessage(new PCProgressMessage(mes1, $"Не удалось получить РК из СЭД {mes2}", mes2, ProgressMessageKind.Error, PCOperationKind.Преобразование));
                                    ArchiveKeepengLogger.Instance.Write($"     Не удалось получить РК из СЭД {mes2}.");
                                    continue;
                                }

                                // If the card already holds a file named РКК.pdf the document is
                                // skipped, so running the stage again adds no duplicate report.
                                if (IsFileExistsInRc(rc, "РКК.pdf"))
                                {
                                    viewmodel.EditLastMessage(mes1, mes2, "Файл РКК.pdf уже был сформирован.", ProgressMessageKind.Inform);
                                    ArchiveKeepengLogger.Instance.Write("     Файл РКК.pdf уже был сформирован.");
                                    continue;
                                }

                                ArchiveKeepengLogger.Instance.Write("     Создание генератора");
                                // The generator receives both temporary paths. CreateForRC returns
                                // the path of the produced PDF, and that file's name becomes the
                                // name stored in the card.
                                var rkkrep = new RkkReportGenerator(te1, te2);
                                ArchiveKeepengLogger.Instance.Write("     Создание отчета");
                                string path = rkkrep.CreateForRC(d);

                                var n = Path.GetFileName(path);
                                // When the report is not already PDF/A-1 or PDF/A-2, the converted
                                // copy is moved onto the original path. This keeps path and n
                                // valid for the save. The delete has to come first because the
                                // two-argument File.Move does not overwrite an existing file.
                                if (!PdfAHelper.IsPdfA1A2(path))
                                {
                                    // Called with false and an empty signature list. The
                                    // conversion stage calls the same method with true and a list
                                    // that has at least one row.
                                    string converted = PdfAHelper.Convert(path, "temprkk", false, new List<TableEdsModel>());
                                    File.Delete(path);
                                    File.Move(converted, path);
                                }


                                // Initialised because a ref argument must be definitely assigned
                                // before the call.
                                int? isnFile = 0;
                                // Saves the report into the document's card, using the document
                                // isn, its kind as an int, the file name and the local path.
                                var ok = StoredProcs.SAVE_FILE_WF(ref isnFile, d.Isn, (int)d.DocKind,
                                n, null, 1, 0, null,
                                0, path,
                                1);

                                // Uses the non-short-circuit &. Since errorEnablesNext is always
                                // true, ok = false leads to the else branch and ok = true to
                                // success.
                                if (errorEnablesNext & ok)
                                {
                                    viewmodel.EditLastMessage(mes1, mes2, "Файл РКК.pdf сформирован успешно.", ProgressMessageKind.Complete);
                                    ArchiveKeepengLogger.Instance.Write("     Файл РКК.pdf сформирован успешно.");
                                }
                                else
                                {
                                    // The text from GetLastError is appended to both the progress
                                    // message and the log.
                                    string err = StoredProcs.GetLastError();
                                    viewmodel.EditLastMessage(mes1, mes2, "Файл РКК.pdf не сформирован. " + err, ProgressMessageKind.Error);
                                    ArchiveKeepengLogger.Instance.Write($"     Файл РКК.pdf не сформирован. " + err);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception thrown while processing this document only marks
                                // the document as failed; the loop moves on to the next document.
                                viewmodel.EditLastMessage(mes1, mes2, "Файл РКК.pdf не сформирован: возникло исключение при создании РКК. Ошибка: " + ex.Message, ProgressMessageKind.Error);
                                ArchiveKeepengLogger.Instance.Write("     Файл РКК.pdf не сформирован: возникло исключение при создании РКК. Ошибка: " + ex.Message + ".");
                            }
                            finally
                            {
                                try
                                {
                                    // Errors during cleanup are swallowed so that a file lock on
                                    // the temporary folder cannot change the reported outcome or
                                    // stop the loop.
                                    if (Directory.Exists(te1)) Directory.Delete(te1, true);
                                }
                                catch { }
                            }


                        }
                    }
                }
                ///////////////////////////////////////////////////////////////////////////


                #region Конвертация в формат PDF-A
                ///////////////////////////////////////////////////////////////////////////
                if (convertFilesIntoPdfA)
                {
                    // The conversion stage reloads the documents and cards for each case, so files
                    // saved by the РКК stage are part of what this stage sees.
                    ArchiveKeepengLogger.Instance.Write("Начало конвертации документов в формат PDF/A1.");
                    foreach (var nomencl in nomenclDelos)
                    {
                        mes1 = $"Дело {nomencl.Index} - {nomencl.CLASSIF_NAME}";
                        ArchiveKeepengLogger.Instance.Write(" " + mes1 + ".");

                        // As in the first stage, a failed query here is not caught per document
                        // and ends the whole run in the outer catch.
                        var Docrcs = Task.Run(() => SqlQueriesCustom.GetDocRCsByNomenclIsnAsync(nomencl.ISN_LCLASSIF)).GetAwaiter().GetResult();
                        foreach (var doc in Docrcs)
                        {
                            mes2 = $"Документ №{doc.FREE_NUM} от {doc.DOC_DATE.ToShortDateString()} (isn {doc.Isn})";
                            ArchiveKeepengLogger.Instance.Write("   " + mes2 + ".");

                            var rc = EosLogic.GetRc(doc.Isn);
                            if (rc == null)
                            {
                                viewmodel.AddMessage(new PCProgressMessage(mes1, $"Не удалось получить РК из СЭД {mes2}", mes2, ProgressMessageKind.Error, PCOperationKind.Преобразование));
                                ArchiveKeepengLogger.Instance.Write($"       Не удалось получить РК из СЭД {mes2}.");
                                continue;
                            }

                            // Each file of the card gets its own temporary folder, try block and
                            // cleanup, so one failing file does not affect the others.
                            foreach (EApi.Files file in rc.Files)
                            {
                                var tempDir = Path.Combine(AppFolders.Folder_TEMP, Guid.NewGuid().ToString());

                                try
                                {
                                    // The target name wraps the original description; for example
                                    // "Письмо.docx" becomes "PDF-A_Письмо.docx.pdf".
                                    string newPdfAFilename = "PDF-A_" + file.Descript + ".pdf";
                                    // Files whose description already contains the prefix are
                                    // skipped silently, with no progress message. This keeps
                                    // converted outputs from being converted again. The temporary
                                    // folder does not exist yet, so the cleanup finds nothing to
                                    // delete.
                                    if (Convert.ToString(file.Descript).Contains("PDF-A_")) continue;

                                    viewmodel.AddMessage(new PCProgressMessage(mes1, $"Конвертация в формат PDF/A1 файла {file.Descript} (isn {file.Isn})", mes2, ProgressMessageKind.Loading, PCOperationKind.Преобразование));
                                    ArchiveKeepengLogger.Instance.Write($"     Конвертация в формат PDF/A1 файла {file.Descript} (isn {file.Isn}).");

                                    // If the card already holds the PDF/A name built from this
                                    // file, the conversion was done on an earlier run and is
                                    // reported as Inform.
                                    if (IsFileExistsInRc(rc, newPdfAFilename))
                                    {
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Конвертация уже выполнена ранее.", ProgressMessageKind.Inform);
                                        ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Конвертация уже выполнена ранее.");
                                        continue;
                                    }
                                    // The folder is created only after the checks that need no
                                    // disk access have passed.
                                    if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

                                    // Contents arriving as DBNull is reported as missing rights to
                                    // unload the file. The file is skipped without being written
                                    // to disk.
                                    if (file.Contents is DBNull)
                                    {
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: недостаточно прав для выгрузки файла из РК.", ProgressMessageKind.Error);
                                        ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: недостаточно прав для выгрузки файла из РК.");
                                        continue;
                                    }

                                    string extractResultMessage;
                                    // Despite its name, the out string holds the path of the
                                    // unloaded file when the call succeeds; it is read as a path
                                    // below.
                                    bool unloaded = FileUnloader.UnloadSedFileOnDisk(file, tempDir, out extractResultMessage);

                                    if (!unloaded)
                                    {
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: не удалось выгрузить файл из РК.", ProgressMessageKind.Error);
                                        ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: не удалось выгрузить файл из РК.");
                                        continue;
                                    }
                                    ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}) выгружен успешно.");

                                    string filePath = extractResultMessage;
                                    var fi = new FileInfo(filePath);


                                    // The extension is compared in lower case, so ".PDF" also
                                    // matches. A PDF that is already PDF/A-1 or PDF/A-2 is left
                                    // alone as Inform.
                                    if (fi.Extension.ToLower() == ".pdf" && PdfAHelper.IsPdfA1A2(filePath))
                                    {
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: файл уже имеет формат PDF/A1.", ProgressMessageKind.Inform);
                                        ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: файл уже имеет формат PDF/A1.");
                                        continue;
                                    }
                                    // Files whose extension is not among the formats chosen for
                                    // this run are skipped as Inform, not as errors.
                                    if (!PdfAHelper.IsExtensionSuitale(fi.Extension, convertibleFormates))
                                    {
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: файл имеет расширение, не подлежащее конвертации.", ProgressMessageKind.Inform);
                                        ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: файл имеет расширение, не подлежащее конвертации.");
                                        continue;
                                    }


                                    // Rows for the signature table passed to the converter, one
                                    // per signature kept below.
                                    List<TableEdsModel> signs = new List<TableEdsModel>();

                                    if (file.EDScnt > 0)
                                    {
                                        // Declared outside the loop and overwritten by each kept
                                        // signature, so each row is built only from its own
                                        // signature's data.
                                        string EDSCERTSERIAL = "", EDSCOMPANY = "", EDSOWNER = "";
                                        foreach (EApi.FileEDS edsFile in file.EDS)
                                        {
                                            string s = Convert.ToString(edsFile.SignKind.Name);
                                            // The kind name is lower-cased, so only the
                                            // "утверждающая" and "не определен" kinds become table
                                            // rows, in any letter case. Signatures of every other
                                            // kind are ignored.
                                            switch (s.ToLower())
                                            {
                                                case "утверждающая":
                                                case "не определен":

                                                    // Every kept signature reuses the same file name in
                                                    // the file's temporary folder. The file is deleted
                                                    // once read, so the next signature starts from an
                                                    // empty slot.
                                                    string tempEdsFilename = Path.Combine(tempDir, "tempeds.sig");
                                                    edsFile.SaveToFile(tempEdsFilename);
                                                    // The saved signature is passed through
                                                    // ConvertSigContentFromBase64String before
                                                    // GetSignInfoBySigFile reads its certificate
                                                    // details.
                                                    SignUtils.ConvertSigContentFromBase64String(tempEdsFilename);

                                                    var info = SignUtils.GetSignInfoBySigFile(tempEdsFilename);
                                                    EDSCERTSERIAL = info.CertSerial;
                                                    EDSCOMPANY = info.CertIssuer;
                                                    EDSOWNER = info.CertOwnerAndCompany;

                                                    // A blank time string is replaced by a placeholder,
                                                    // so the table never shows an empty time cell.
                                                    var s1 = info.SignTime.ToString();
                                                    if (string.IsNullOrWhiteSpace(s1)) s1 = "Отсутствует в ЭЦП";
                                                    var s2 = "";
                                                    // If the serial, issuer and owner are all blank the
                                                    // cell reads "Недоступна в ЭЦП". Otherwise it holds
                                                    // four lines: serial, issuer, owner and the validity
                                                    // range.
                                                    if (string.IsNullOrWhiteSpace(EDSCERTSERIAL) && string.IsNullOrWhiteSpace(EDSCOMPANY) && string.IsNullOrWhiteSpace(EDSOWNER)) s2 = "Недоступна в ЭЦП"; else s2 = $"Сертификат: {EDSCERTSERIAL}\r\nКем выдан: {EDSCOMPANY}\r\nКому выдан: {EDSOWNER}\r\nДействителен: с {info.CertValidFrom} по {info.CertValidTo}";

                                                    signs.Add(new TableEdsModel(s1, s2));

                                                    File.Delete(tempEdsFilename);

                                                    break;
                                            }
                                        }
                                    }

                                    ArchiveKeepengLogger.Instance.Write("       Начало преобразования файла.");

                                    // With no kept signatures, one row of two empty strings is
                                    // added, so the converter always receives at least one row.
                                    if (signs.Count == 0) signs.Add(new TableEdsModel("", ""));

                                    // The source file stays in the card unchanged. The converted
                                    // file is saved as an additional file, under the name of the
                                    // path the converter returns.
                                    var converted = PdfAHelper.Convert(filePath, file.Descript, true, signs);
                                    var newFilename = Path.GetFileName(converted);
                                    // Initialised because a ref argument must be definitely
                                    // assigned.
                                    int? isnFile = 0;
                                    ArchiveKeepengLogger.Instance.Write($"       Добавление файла {newFilename} в РК.");
                                    var ok = StoredProcs.SAVE_FILE_WF(ref isnFile, doc.Isn, (int)doc.DocKind,
                                        newFilename, null, 1, 0, null,
                                        0, converted,
                                        1);

                                    // Unlike the РКК stage, no constant is combined here; the save
                                    // result alone decides the outcome.
                                    if (ok)
                                    {
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Конвертация выполнена успешно.", ProgressMessageKind.Complete);
                                        ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Конвертация выполнена успешно.");
                                    }
                                    else
                                    {
                                        // GetLastError is read right after the failed save, so the
                                        // message carries the error from this call.
                                        var lasterr = EdDelo.StoredProcs.GetLastError();
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: возникло исключение при сохранении в СЭД. Ошибка: {lasterr}.", ProgressMessageKind.Error);
                                        ArchiveKeepengLogger.Instance.Write($"     Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: возникло исключение при сохранении в СЭД. Ошибка: {lasterr}.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Conversion, signature-reading and save exceptions all end up
                                    // here and mark only this file as failed.
                                    viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: возникло исключение при конвертации в формат PDF/A1. Ошибка: {ex.Message}.", ProgressMessageKind.Error);
                                    ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Конвертация не выполнена: возникло исключение при конвертации в формат PDF/A1. Ошибка: {ex.Message}.");
                                }
                                finally
                                {
                                    try
                                    {
                                        // The whole per-file folder, including the unloaded
                                        // source, is removed whatever the outcome. Cleanup errors
                                        // are swallowed.
                                        if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                                    }
                                    catch { }
                                }



                            }
                        }
                    }
                }
                ///////////////////////////////////////////////////////////////////////////

                #endregion


                #region Подписание файлов в формате PDF-A1,A2

                if (signPdfA)
                {
                    // Signing runs last, so the early returns below skip only the rest of signing.
                    // The outer finally still runs after them.
                    ArchiveKeepengLogger.Instance.Write("Начало подписания файлов формата PDF/A1,А2.");

                    // With no certificate serial, nothing can be signed. The error is reported
                    // once, without any case or document text, and the method returns.
                    if (signCert == null || string.IsNullOrWhiteSpace(signCert))
                    {
                        viewmodel.AddMessage(new PCProgressMessage("", "Подписание невозможно: не удалось получить серийный номер сертификата подписи.", "", ProgressMessageKind.Error, PCOperationKind.Подписание));
                        ArchiveKeepengLogger.Instance.Write("   Подписание невозможно: не удалось получить серийный номер сертификата подписи.");
                        return;
                    }

                    List<string> allowedEdsKindsInAis;
                    // The allowed signature kinds come from the first AIS_ITEMS row and are copied
                    // into a list before the context is disposed. An empty table makes
                    // FirstOrDefault return null, and the member access then throws into the outer
                    // catch.
                    using (IPOContext db = new IPOContext(0)) allowedEdsKindsInAis = new List<string>(db.AIS_ITEMS.FirstOrDefault().SignsKindsToSendInEoPackageArray);

                    // Logs the allowed kinds joined by commas, for example
                    // "Утверждающая,Согласующая".
                    ArchiveKeepengLogger.Instance.Write("В системных параметрах для отправки в АИС выбран вид ЭЦП: " + string.Join(",", allowedEdsKindsInAis) + ".");

                    foreach (var nomencl in nomenclDelos)
                    {
                        mes1 = $"Дело {nomencl.Index} - {nomencl.CLASSIF_NAME}";
                        ArchiveKeepengLogger.Instance.Write(" " + mes1 + ".");

                        var Docrcs = Task.Run(() => SqlQueriesCustom.GetDocRCsByNomenclIsnAsync(nomencl.ISN_LCLASSIF)).GetAwaiter().GetResult();
                        foreach (var doc in Docrcs)
                        {
                            mes2 = $"Документ №{doc.FREE_NUM} от {doc.DOC_DATE.ToShortDateString()} (isn {doc.Isn})";
                            ArchiveKeepengLogger.Instance.Write("   " + mes2 + ".");

                            // Unlike the other stages, this error message leaves the document out
                            // of the headline text and carries it only in the detail field.
                            var rc = EosLogic.GetRc(doc.Isn);
                            if (rc == null)
                            {
                                viewmodel.AddMessage(new PCProgressMessage(mes1, $"Не удалось получить РК из СЭД", mes2, ProgressMessageKind.Error, PCOperationKind.Преобразование));
                                ArchiveKeepengLogger.Instance.Write($"     Не удалось получить РК из СЭД {mes2}.");
                                continue;
                            }

                            foreach (EApi.Files file in rc.Files)
                            {
                                // Each file gets its own temporary folder, which the finally block
                                // removes, even for files skipped by the extension check.
                                var tempDir = Path.Combine(AppFolders.Folder_TEMP, Guid.NewGuid().ToString());

                                try
                                {
                                    // Unlike the conversion stage, the folder is created before
                                    // any filtering takes place.
                                    if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

                                    // Only files whose description ends in ".pdf", in any letter
                                    // case, are considered. Files with other extensions are
                                    // skipped without a progress message.
                                    var ext = Path.GetExtension(file.Descript);
                                    if (ext.ToLower() != ".pdf") continue;

                                    viewmodel.AddMessage(new PCProgressMessage(mes1, $"Подписание файла {file.Descript} (isn {file.Isn})", mes2, ProgressMessageKind.Loading, PCOperationKind.Подписание));
                                    ArchiveKeepengLogger.Instance.Write($"     Подписание файла {file.Descript} (isn {file.Isn}).");


                                    // проверка, есть ли уже подпись с видом, выбранным для отправки в АИС
                                    bool alreadysigned = false;
                                    // A file counts as already signed if any of its signatures has
                                    // a kind name in the allowed list. List<string>.Contains uses
                                    // exact, case-sensitive string equality.
                                    foreach (EApi.FileEDS f in file.EDS)
                                        if (allowedEdsKindsInAis.Contains(Convert.ToString(f.SignKind.Name)))
                                        {
                                            alreadysigned = true;
                                            break;
                                        }

                                    if (alreadysigned)
                                    {
                                        ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: файл уже подписан ЭЦП, вид которой выбран для передачи в АИС.");
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: файл уже подписан ЭЦП, вид которой выбран для передачи в АИС.", ProgressMessageKind.Inform);
                                        continue;
                                    }

                                    // Checked only after the signature test, so a file that is
                                    // already signed is reported as such even when its contents
                                    // cannot be read.
                                    if (file.Contents is DBNull)
                                    {
                                        ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: недостаточно прав для выгрузки файла из РК.");
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: недостаточно прав для выгрузки файла из РК.", ProgressMessageKind.Error);
                                        continue;
                                    }
                                    string extractResultMessage;
                                    bool unloaded = FileUnloader.UnloadSedFileOnDisk(file, tempDir, out extractResultMessage);
                                    if (!unloaded)
                                    {
                                        ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: не удалось выгрузить файл из РК.");
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: не удалось выгрузить файл из РК.", ProgressMessageKind.Error);
                                        continue;
                                    }
                                    ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}) выгружен успешно.");

                                    string filePath = extractResultMessage;
                                    // The check runs on the unloaded content, so a ".pdf" file
                                    // that is not PDF/A-1 or PDF/A-2 is skipped as Inform.
                                    bool isPdftA = PdfAHelper.IsPdfA1A2(filePath);
                                    if (!isPdftA)
                                    {
                                        ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: файл не является файлом формата PDF/A1,А2.");
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: файл не является файлом формата PDF/A1,А2.", ProgressMessageKind.Inform);
                                        continue;
                                    }

                                    // подпись
                                    DateTime signTime;
                                    AvCmResultModel errorData;
                                    // A blank returned path signals failure, with errorData
                                    // describing why. On success, signTime is passed to the import
                                    // call further down.
                                    string signedFilePath = SignUtils.SignFile(signCert, filePath, out signTime, out errorData);
                                    if (string.IsNullOrWhiteSpace(signedFilePath))
                                    {
                                        // User cancellation is recognised only by an exact match
                                        // on this message text. Any other error marks the file as
                                        // failed and continues.
                                        if (errorData.Text == "Действие отменено пользователем.")
                                        {
                                            ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: пользователь отменил опрацию. Ошибка: {errorData}");
                                            // The question is asked from the worker thread in the
                                            // middle of the loop. Yes marks this file as failed
                                            // and continues with the next file; No ends the whole
                                            // signing stage.
                                            var res = DialogFactory.AskYesNo("Продолжить операцию подписания для остальных файлов?", "");
                                            if (res)
                                            {
                                                viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: пользователь отменил опрацию.", ProgressMessageKind.Error);
                                                continue;
                                            }
                                            else
                                            {
                                                ArchiveKeepengLogger.Instance.Write("       Операция подписания файлов формата PDF/A1,A2 отменена пользователем.");
                                                viewmodel.EditLastMessage("", "", "Операция подписания файлов формата PDF/A1,A2 отменена пользователем", ProgressMessageKind.Error);
                                                // The last progress message is rewritten as a
                                                // cancellation of the stage, and the method returns
                                                // to the outer finally.
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: возникла ошибка при подписании файла. Ошибка: {errorData}");
                                            viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: возникла ошибка при подписании файла. Ошибка: {errorData}", ProgressMessageKind.Error);
                                            continue;
                                        }
                                    }

                                    // конвертация подписи в base64
                                    ArchiveKeepengLogger.Instance.Write("       Конвертация подписи в base64.");
                                    // The signature file is passed through
                                    // CheckSigContentAndConvertToBase64 before its text is read,
                                    // because the text is imported as the signature content.
                                    SignUtils.CheckSigContentAndConvertToBase64(signedFilePath, true);

                                    string signContent = File.ReadAllText(signedFilePath);
                                    // The signature kind isn is looked up by the name held in
                                    // AppVariables.SK_Утверждающая, with one query per signed
                                    // file. The result may be null and is passed on as is.
                                    int? edsKindIsn = Task.Run(() => SqlQueriesCustom.GetEdsTypeIsnByNameAsync(AppVariables.SK_Утверждающая)).GetAwaiter().GetResult();

                                    var n = Convert.ToInt32(file.Isn);
                                    // Attaches the new signature to the existing card file,
                                    // identified by its isn. A null password is sent as an empty
                                    // string.
                                    object result = StoredProcs.IMPORT_FILE_EDS(n, signContent, edsKindIsn, signPassword ?? "", signTime, null);

                                    // The result is unboxed to bool; a null or non-bool result
                                    // throws, and the per-file catch reports the file as failed.
                                    if (!(bool)result)
                                    {
                                        viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: возникла ошибка при добавлении подписи к файлу в РК. Ошибка: {StoredProcs.LastError}.", ProgressMessageKind.Error);
                                        ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: возникла ошибка при добавлении подписи к файлу в РК. Ошибка: {StoredProcs.LastError}.");
                                        continue;
                                    }

                                    // Reached only when signing, the base64 step and the import
                                    // have all succeeded.
                                    viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Подписание выполнено успешно.", ProgressMessageKind.Complete);
                                    ArchiveKeepengLogger.Instance.Write($"       Файл {file.Descript} (isn {file.Isn}). Подписание выполнено успешно.");
                                }
                                catch (Exception ex)
                                {
                                    // Any exception marks only this file as failed, so signing
                                    // continues with the next file.
                                    viewmodel.EditLastMessage(mes1, mes2, $"Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: возникло исключение при подписании файла. Ошибка: {ex.Message}.", ProgressMessageKind.Error);
                                    ArchiveKeepengLogger.Instance.Write($"Файл {file.Descript} (isn {file.Isn}). Подписание не выполнено: возникло исключение при подписании файла. Ошибка: {ex.Message}.");
                                }
                                finally
                                {
                                    try
                                    {
                                        // Removes the unloaded PDF and the signature output folder
                                        // for this file. Cleanup errors are swallowed.
                                        if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }


                }

                #endregion
            }
            catch (Exception ex)
            {
                // Reached only by failures outside the per-item try blocks, such as the document
                // queries or the settings read. The full exception text, not just its message, is
                // logged and shown, and all remaining work stops.
                ArchiveKeepengLogger.Instance.Write($"Возникло исключение: {ex}.");
                DialogFactory.ShowError($"Возникло исключение: {ex}", "Ошибка");
            }
            finally
            {
                // Runs after normal completion, an error in the outer catch, or an early return
                // from the signing stage. The window becomes closable again and "Готово" is shown
                // in every one of these cases.
                window.CanCloseWindow = true;
                ArchiveKeepengLogger.Instance.Write("Подготовка дел завершена.");
                DialogFactory.ShowInfo("Готово", "Информация");
            }
        }
    }
}
