/*
 * Runs, as a background worker, the removal of attached files from the records listed under each
 * selected case, and reports every step both to the progress view model and to a text log. For
 * each case whose HasXml is false, it loads the case's records. Each matching file is saved to a
 * per-record folder unless saving is switched off, then its read-only flag is cleared and it is
 * deleted through stored procedures. A first pass covers the fixed "РКК.pdf" search. An optional
 * second pass covers files matched by the patterns from GetRegexList whose source file still
 * exists.
 */
using EdDelo;
using System.Threading.Tasks;
using EApi;
using EdExtensions;
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Models;
using MELVILIA.AIS.App.Views.AppWindows;
using MELVILIA.AIS.App.Views.AppWindows.DeleteFilesFromRcWindow;
using SolteTia.TelleNor;
using SolteTia.Loggers;
using SolteTia.CommonUI;
using SolteTia.Enums;
using LinqKit;
using SharpConfig;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace MELVILIA.AIS.App.Views.AppControls.TabsViewModels
{
    public sealed partial class Tab020_PreparationOfCasesUC_ViewModel : DepartmentContainerVM, IUpdate, IStopTabOperations
    {
        #region Удаление файлов из РК по условию
        /// <summary>
        /// DoWork handler: e.Argument must be an object array packed in exactly this order
        /// (selected cases, progress view model, window, noDelete flag, noSave flag, temp path), or
        /// the casts below throw.
        /// </summary>
        private void DeleteFilesFromRcThread(object sender, DoWorkEventArgs e)
        {
            var tmp = (object[])e.Argument;
            List<NomenclDeloModel> selected = (List<NomenclDeloModel>)tmp[0];
            DeleteFilesFromRcVM vm = (DeleteFilesFromRcVM)tmp[1];
            DeleteFilesFromRc window = (DeleteFilesFromRc)tmp[2];
            // Set before the loop so the window stays open while work runs; the finally block sets
            // it back even when an exception ends the loop.
            window.CanCloseWindow = false;
            // When true, the second, pattern-based deletion pass below is skipped; the "РКК.pdf"
            // pass still runs.
            bool noDelete = (bool)tmp[3];
            // When true, files are deleted without first being written to disk.
            bool noSave = (bool)tmp[4];
            string tempPath = (string)tmp[5];

            try
            {
                // Declared once and overwritten for every case and every record in the loops
                // below.
                string nomenclName;
                List<DocRcModel> docs;
                string docName;
                string path;
                dynamic doc;
                foreach (NomenclDeloModel nomencl in selected)
                {
                    // A label such as "Дело 12 - Name" groups every message for this case in the
                    // progress view.
                    nomenclName = "Дело " + nomencl.Index + " - " + nomencl.CLASSIF_NAME;
                    ArchiveKeepengLogger.Instance.Write(nomenclName);
                    
                    // A case with HasXml set is reported as an error and skipped entirely, so none
                    // of its records or files are touched.
                    if (nomencl.HasXml)
                    {
                        ArchiveKeepengLogger.Instance.Write("В деле " + nomencl.Index + " есть актуальная внутренняя опись. Удаление доп.файлов в РК невозможно.");
                        vm.AddMessage(new DeleteFileMessage(nomenclName, "В деле " + nomencl.Index + " есть актуальная внутренняя опись. Удаление доп.файлов в РК невозможно."
                                , "", ProgressMessageKind.Error, "Удаление файлов из РК"));
                        continue;
                    }
                    // Task.Run moves the async query onto the thread pool, and GetResult blocks
                    // this worker thread until the records arrive; a failed query throws here and,
                    // through the catch, ends the whole run.
                    docs = Task.Run(() => SqlQueriesCustom.GetDocRCsByNomenclIsnAsync(nomencl.ISN_LCLASSIF)).GetAwaiter().GetResult();
                    foreach (DocRcModel d in docs)
                    {
                        docName = $"Документ №{d.FREE_NUM} от {d.DOC_DATE.ToShortDateString()} (isn {d.Isn})";
                        ArchiveKeepengLogger.Instance.Write($"   {d.DocKind.GetDescription()} №{d.FREE_NUM} от {d.DOC_DATE.ToShortDateString()} (isn {d.Isn}):");
                        path = string.Empty;
                        // Picks a folder-name prefix by record kind, and the default arm gives any
                        // unlisted kind the same prefix as Неопределен; for example, a Входящий
                        // record with Isn 512 gets "вх_isn512".
                        switch (d.DocKind)
                        {
                            case RcType.Неопределен: { path = $"неопр_isn{d.Isn}"; break; }
                            case RcType.Входящий: { path = $"вх_isn{d.Isn}"; break; }
                            case RcType.Исходящий: { path = $"исх_isn{d.Isn}"; break; }
                            case RcType.Письмо: { path = $"обр_isn{d.Isn}"; break; }
                            default: { path = $"неопр_isn{d.Isn}"; break; }
                        }

                        // path is passed by ref, so GetSaveFolder may replace the bare name with a
                        // location based on tempPath; both passes below save into that same
                        // resulting path for this record.
                        GetSaveFolder(ref path, tempPath);

                        doc = EosLogic.GetRc(d.Isn);
                        // First pass: files found by the fixed "РКК.pdf" search are processed
                        // whatever noDelete is.
                        List<Files> files = SearchFilesInRc(doc,  "РКК.pdf");
                        foreach (var file in files)
                        {
                            // Adds an Inform entry that the EditLastMessage calls below overwrite
                            // with this file's outcome.
                            vm.AddMessage(new DeleteFileMessage(nomenclName, $"Удаление файла {file.Descript} (isn {file.Isn})", docName, ProgressMessageKind.Inform, "Удаление файлов из РК"));
                            ArchiveKeepengLogger.Instance.Write($"       Файл {Convert.ToString(file.Descript)} (isn {Convert.ToInt32(file.Isn)})");
                            
                            // Starts true so that, with noSave set, deletion proceeds without a
                            // save; otherwise it becomes true only if the save succeeds, and a
                            // failed save leaves the file in place.
                            var succesSave = true;   
                            if (!noSave)
                            {
                                succesSave = false;
                                var saveResult = SaveFileBeforeDelete(file, path, Convert.ToString(file.Descript), out string saveError, out string fileNameWithPath);
                                if (!saveResult)
                                {
                                    vm.EditLastMessage(nomenclName, docName, $"Сохранение не выполнено: {saveError}. Удаление файла {Convert.ToString(file.Descript)} в РК не выполнялось", ProgressMessageKind.Error); //не удалось сохранить - файл не удаляется
                                    ArchiveKeepengLogger.Instance.Write($"       Сохранение не выполнено: {saveError}");
                                    ArchiveKeepengLogger.Instance.Write($"       Удаление файла {Convert.ToString(file.Descript)} в РК не выполнялось"); //не удалось сохранить - файл не удаляется
                                }
                                else
                                {
                                    ArchiveKeepengLogger.Instance.Write($"       Сохранен на диске успешно: {fileNameWithPath}");
                                    succesSave = true;
                                }
                            }

                            if (succesSave)
                            {
                                // Passed by ref, so the stored procedure may change it; the value
                                // is not read again afterwards.
                                int? want_restore = Convert.ToInt32(file.Isn);
                                var want_kind = (int)d.DocKind;
                                var id = "";
                                string currentlyFileName = Convert.ToString(file.Descript);
                                var succesUnsetrf = StoredProcs.UnsetFileReadOnly(ref want_restore, Convert.ToInt32(d.Isn), want_kind, id, currentlyFileName);
                                if (!succesUnsetrf)
                                {
                                    vm.EditLastMessage(nomenclName, docName, $"Файл {Convert.ToString(file.Descript)} isn {Convert.ToString(file.Isn)} ошибка при снятии запрета на редактирование РК: {StoredProcs.GetLastError()}", ProgressMessageKind.Error);
                                    ArchiveKeepengLogger.Instance.Write($"        Файл {Convert.ToString(file.Descript)} isn {Convert.ToString(file.Isn)} ошибка при снятии запрета на редактирование РК: {StoredProcs.GetLastError()}");
                                    vm.AddMessage(new DeleteFileMessage(nomenclName, $"Удаление файла {file.Descript} (isn {file.Isn})", docName, ProgressMessageKind.Inform, "Удаление файлов из РК"));
                                }
                                // The boolean result picks the reported outcome; on false, the
                                // text from StoredProcs.GetLastError is shown and logged.
                                bool successDelete = StoredProcs.DeleteFileFromRc(Convert.ToInt32(file.Isn), Convert.ToInt32(d.Isn), want_kind, id, null, 1, 0, null, 0, "", 1);
                                if (successDelete)
                                {
                                    vm.EditLastMessage(nomenclName, docName, $"Файл {Convert.ToString(file.Descript)} isn {Convert.ToString(file.Isn)} успешно удален в РК", ProgressMessageKind.Complete);
                                    ArchiveKeepengLogger.Instance.Write($"        Файл {Convert.ToString(file.Descript)} isn {Convert.ToString(file.Isn)} успешно удален в РК");
                                }
                                else
                                {
                                    vm.EditLastMessage(nomenclName, docName, $"Файл {Convert.ToString(file.Descript)} isn {Convert.ToString(file.Isn)} не удален в РК: {StoredProcs.GetLastError()}", ProgressMessageKind.Error);
                                    ArchiveKeepengLogger.Instance.Write($"        Файл {Convert.ToString(file.Descript)} isn {Convert.ToString(file.Isn)} не удален в РК: {StoredProcs.GetLastError()}");
                                }
                            }
                        }
                        
                        if (!noDelete)
                        {
                            // Second pass, run only when noDelete is false: the patterns are
                            // fetched again for every record and applied to the same doc.
                            var regexList = GetRegexList();
                            List<Files> filesByConditions = SearchFilesInRcByConditions(doc, regexList);
                            foreach (var file in filesByConditions)
                            {
                                vm.AddMessage(new DeleteFileMessage(nomenclName, $"Удаление файла {file.Descript} (isn {file.Isn})", docName, ProgressMessageKind.Inform, "Удаление файлов из РК"));
                                string fileName = file.Descript;
                                // Drops the last four characters and removes "PDF-A_" to get the
                                // source file's name; for example, "PDF-A_scan.docx.pdf" becomes
                                // "scan.docx". A name shorter than four characters makes Substring
                                // throw, which the outer catch reports and which ends the run.
                                fileName = fileName.Substring(0, fileName.Length - 4).Replace("PDF-A_", "");
                                //Список файлов, к которым относится ПДФА файл
                                List<Files> relatedFiles = SearchFilesInRc(doc, fileName);
                                // A pattern-matched file is deleted only if a file with its source
                                // name is found in the same record; otherwise it is reported as an
                                // error and skipped.
                                if (relatedFiles.Count == 0)
                                {
                                    vm.EditLastMessage(nomenclName, docName, $"Файл {Convert.ToString(file.Descript)} не удалялся, так как не был найден исходный файл", ProgressMessageKind.Error);
                                    ArchiveKeepengLogger.Instance.Write($"       Файл {Convert.ToString(file.Descript)} не удалялся, так как не был найден исходный файл");
                                    continue;
                                }
                                ArchiveKeepengLogger.Instance.Write($"       Файл {Convert.ToString(file.Descript)} (isn {Convert.ToInt32(file.Isn)})");

                                var succesSave = true;
                                if (!noSave)
                                {
                                    succesSave = false;
                                    // Saves into the same per-record path that the first pass used
                                    // for this record.
                                    var saveResult = SaveFileBeforeDelete(file, path, Convert.ToString(file.Descript), out string saveError, out string fileNameWithPath);
                                    if (!saveResult)
                                    {
                                        vm.EditLastMessage(nomenclName, docName, $"Сохранение не выполнено: {saveError}. Удаление файла {Convert.ToString(file.Descript)} в РК не выполнялось", ProgressMessageKind.Error); //не удалось сохранить - файл не удаляется
                                        ArchiveKeepengLogger.Instance.Write($"       Сохранение не выполнено: {saveError}");
                                        ArchiveKeepengLogger.Instance.Write($"       Удаление файла {Convert.ToString(file.Descript)} в РК не выполнялось"); //не удалось сохранить - файл не удаляется
                                    }
                                    else
                                    {
                                        ArchiveKeepengLogger.Instance.Write($"       Сохранен на диске успешно: {fileNameWithPath}");
                                        succesSave = true;
                                    }
                                }
                                // Same unlock-then-delete sequence and message handling as in the
                                // first pass, including the extra Inform entry added when
                                // unlocking fails.
                                if (succesSave)
                                {
                                    int? want_restore = Convert.ToInt32(file.Isn);
                                    var want_kind = (int)d.DocKind;
                                    var id = "";
                                    string currentlyFileName = Convert.ToString(file.Descript);
                                    var succesUnsetrf = StoredProcs.UnsetFileReadOnly(ref want_restore, Convert.ToInt32(d.Isn), want_kind, id, currentlyFileName);
                                    if (!succesUnsetrf)
                                    {
                                        vm.EditLastMessage(nomenclName, docName, $"Файл {Convert.ToString(file.Descript)} isn {Convert.ToString(file.Isn)} ошибка при снятии запрета на редактирование РК: {StoredProcs.GetLastError()}", ProgressMessageKind.Error);
                                        ArchiveKeepengLogger.Instance.Write($"        Файл {Convert.ToString(file.Descript)} isn {Convert.ToString(file.Isn)} ошибка при снятии запрета на редактирование РК: {StoredProcs.GetLastError()}");
                                        vm.AddMessage(new DeleteFileMessage(nomenclName, $"Удаление файла {file.Descript} (isn {file.Isn})", docName, ProgressMessageKind.Inform, "Удаление файлов из РК"));
                                    }
                                    bool successDelete = StoredProcs.DeleteFileFromRc(Convert.ToInt32(file.Isn), Convert.ToInt32(d.Isn), want_kind, id, null, 1, 0, null, 0, "", 1);
                                    if (successDelete)
                                    {
                                        vm.EditLastMessage(nomenclName, docName, $"Файл {Convert.ToString(file.Descript)} (isn {Convert.ToString(file.Isn)}) успешно удален в РК ", ProgressMessageKind.Complete);
                                        ArchiveKeepengLogger.Instance.Write($"        Файл {Convert.ToString(file.Descript)} isn {Convert.ToString(file.Isn)} успешно удален в РК");
                                    }
                                    else
                                    {
                                        vm.EditLastMessage(nomenclName, docName, $"Файл {Convert.ToString(file.Descript)} isn {Convert.ToString(file.Isn)} не удален в РК: {StoredProcs.GetLastError()}", ProgressMessageKind.Error);
                                        ArchiveKeepengLogger.Instance.Write($"        Файл {Convert.ToString(file.Descript)} isn {Convert.ToString(file.Isn)} не удален в РК: {StoredProcs.GetLastError()}");
                                    }
                                }
                            }
                        }
                    }
                }
                // Shown only after every selected case has been processed without an exception.
                DialogFactory.ShowInfo("Готово", "Информация");
            }
            catch (Exception ex)
            {
                // Any exception stops processing of all remaining cases and records; files already
                // deleted stay deleted, and only the message is shown and logged.
                DialogFactory.ShowInfo("Возникла ошибка: " + ex.Message, "Информация");
                ArchiveKeepengLogger.Instance.Write("Возникла ошибка: " + ex.Message);
            }
            finally
            {
                // Re-allows closing once the run ends, whether it finished or failed.
                window.CanCloseWindow = true;
            }
        }
        #endregion
	}
}
