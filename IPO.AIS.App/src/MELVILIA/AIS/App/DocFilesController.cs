/*
 * Writes each file from the input's Files list to disk and builds one DOC_FILE record for it, with
 * one DOC_FILE_EDS record per signature. Each file is saved into its own new folder under
 * AppFolders.Folder_RCFILES, and the first file found there is hashed with BeltCalculator and
 * measured. Each signature is written as a .sig file into AppFolders.Folder_TEMP. GetFiles simply
 * delegates to UnloadFilesWithEdsFromSed.
 */
using EdCryptoW;
using EdDelo;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.Loggers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MELVILIA.AIS.App
{
    public static class DocFilesController
    {
        #region Public and private methods

        /// <summary>
        /// Returns exactly what UnloadFilesWithEdsFromSed builds, so both entry points give the
        /// same list.
        /// </summary>
        public static List<DOC_FILE> GetFiles(EdRcOut rc)
        {
            return UnloadFilesWithEdsFromSed(rc);
        }

        public static List<DOC_FILE> UnloadFilesWithEdsFromSed(EdRcOut rc)
        {
            var docfiles = new List<DOC_FILE>();
            //--------------Восстановить счетчики-------------
            int countSedFiles = 0;
            long volumeSedFiles = 0;
            int DHN_Counter = 0;
            bool uploaded = false;
            //--------------Обработка each--------------------
            foreach (EdFile doc in rc.Files)
            {
                // The counter is incremented before use, so DocumentHashNumber runs 1, 2, 3… in
                // the order of rc.Files.
                DHN_Counter++;
                // A fresh GUID-named folder per file keeps files with equal names apart, so the
                // folder holds only what this doc.SaveToFile wrote.
                var dir = Path.Combine(AppFolders.Folder_RCFILES, Guid.NewGuid().ToString());
                Directory.CreateDirectory(dir);
                doc.SaveToFile(dir);

                //-------------Проверка хэш суммы------------
                string[] docsFromLocalPath = Directory.GetFiles(dir);
                string filePath = null;
                // Only the first path returned by Directory.GetFiles is used, and that method
                // gives no fixed order when a folder holds several files.
                if (docsFromLocalPath.Length > 0) filePath = docsFromLocalPath[0];
                //Создаётся экземпляр ЭД
                var doc_file = new DOC_FILE
                {
                    CreateTs = doc.Date_CR,
                    DocumentHashNumber = DHN_Counter,
                    EDSCount = doc.EDSes.Count,
                    Encoding = null,
                    SedIsn = doc.Isn,
                    FileKind = DocFileKind.Файл_Документа,
                    HashCode = BeltCalculator.CalcBeltOfFile(filePath),
                    Name = doc.Descript
                };
                TraceLogger.Instance.Write($"Файл '{doc_file.Name}' (isn: {doc_file.SedIsn}) из РК № {rc.RegNum} от {rc.DocDate}\r\nхеш: '{doc_file.HashCode}'");
                // Volume is the byte length of the saved file. It is also added to the running
                // total volumeSedFiles.
                doc_file.Volume = new FileInfo(filePath).Length;
                doc_file.Edses = new List<DOC_FILE_EDS>();
                //-------------Контроль сед файла------------
                countSedFiles++;
                volumeSedFiles = volumeSedFiles + doc_file.Volume;
                //------------Обработка ЭЦП------------------
                if (doc.EDSes.Any())
                {
                    foreach (var ed in doc.EDSes)
                    {
                        var doc_file_ed = new DOC_FILE_EDS
                        {
                            FileEdsIsn = ed.Isn,
                            FileIsn = doc.Isn,
                            CreateTs = ed.SignDate,
                            SignKind = ed.SignKind.Name
                        };
                        //-------------ЭЦП-в-файл--------------
                        string Sp7File = $"{doc_file_ed.FileEdsIsn}.sig";
                        // Each signature goes to "<FileEdsIsn>.sig" in the temp folder. The same
                        // uploaded flag is passed by reference for every signature of every file
                        // in this call.
                        ed.SaveToFile(Path.Combine(AppFolders.Folder_TEMP, Sp7File), ref uploaded);
                        doc_file.Edses.Add(doc_file_ed);
                    }
                }
                docfiles.Add(doc_file);
            }
            return docfiles;
        }
        #endregion Public and private methods
    }
}
