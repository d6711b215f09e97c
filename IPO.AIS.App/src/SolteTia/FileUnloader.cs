/*
 * Writes files held in the IPO database to disk: into a chosen folder with optional numbered
 * signature files, into the temp folder under a unique name for opening with the associated
 * program, or under fixed temp names for signature checking. Each write goes through
 * UnloadDataOnDisk, which replaces any existing file at the path. Document-server files are
 * fetched by polling the provider held in DeloProviderHolder until a returned path exists on disk.
 * ClearTempFolder empties the temp folder that the opening and checking paths share, so temp
 * copies made by OpenIpoFile are deleted when a check starts.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using SolteTia.CommonUI;
using SolteTia.Database;
using SolteTia.TelleNor;
using SolteTia.Constants;
using System.IO;
using SolteTia.Extensions;

namespace SolteTia
{
    /// <summary>
    /// Класс выгрузки файлов с диска.
    /// </summary>
    static class FileUnloader
    {
        #region UnloadIpoFileOnDisk

        /// <summary>
        /// Выгружает файл из БД ИПО.
        /// </summary>
        public static Boolean UnloadIpoFileOnDisk(IPO_FILE file, String folder, Boolean isUnloadEds)
        {
            // Any exception, including a missing FileContent or a failed write, yields false;
            // files already written before the failure stay on disk.
            try
            {
                String path = Path.Combine(folder, file.FullFileName);

                UnloadDataOnDisk(file.FileContent.Content, path);

                if (isUnloadEds)
                {
                    // Signatures are numbered from 1 in collection order: for report.xml with two
                    // signatures the names are report.xml.[1].sig and report.xml.[2].sig.
                    Int32 index = 1;

                    foreach (IPO_FILE_EDS eds in file.Edses)
                    {
                        path = Path.Combine(folder, String.Format("{0}.[{1}].sig", file.FullFileName, index));
                        UnloadDataOnDisk(eds.EdsContent, path);
                        index++;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Выгружает файл из СЭД.
        /// </summary>
        public static async Task<String> UnloadSedFileOnDiskAsync(Int32 rcIsn, Int32 fileIsn, String folder)
        {
            // Stays empty if the first provider call throws; otherwise it holds the last name the
            // provider returned.
            String tmpFilename = String.Empty;

            try
            {
                // Up to 60 attempts 300 ms apart, so roughly 18 seconds of waiting plus the
                // provider's own time before giving up; a result counts only when the returned
                // path exists on disk.
                for (Int32 i = 0; i < 60; i++)
                {
                    tmpFilename = await DeloProviderHolder.CurrentProvider.UnloadFileAsync(rcIsn, fileIsn, folder, false);

                    if (!String.IsNullOrEmpty(tmpFilename))
                    {
                        if (File.Exists(tmpFilename))
                        {
                            return tmpFilename;
                        }
                    }
                    //NOTE: Подождём, вдруг файл снова заработает.
                    await Task.Delay(300);
                }
            }
            catch { }

            // After all attempts fail, the last returned name is passed back even though no such
            // file exists, so callers must check File.Exists themselves.
            return tmpFilename;
        }

        /// <summary>
        /// Выгрузка и открытие файла по их ID.
        /// </summary>
        /// <param name="fileId">ID файла в БД.</param>
        public static void OpenIpoFile(Int32 fileId)
        {
            try
            {
                using (IPOContextA db = new IPOContextA())
                {
                    //# тяжелый запрос!
                    var file = (db.IPO_FILES.AsNoTracking().Include("FileContent")
                    .Where(x => x.Id == fileId)).FirstOrDefault();

                    // Returns silently when no row has this Id or when its content was not loaded.
                    if (file?.FileContent == null) return;

                    // The Guid prefix gives every open its own temp file, so opening the same
                    // record twice does not overwrite a copy the viewer may still hold.
                    String tmpFilename = Path.Combine(AppFolders.Folder_TEMP,
                        String.Format("{0}_{1}", Guid.NewGuid(), file.FullFileName));

                    UnloadDataOnDisk(file.FileContent.Content, tmpFilename);
                    // Starts the file path itself, so it opens in the program associated with its
                    // extension; errors here or in the query are shown in a dialog rather than
                    // thrown.
                    Process.Start(tmpFilename);
                }
            }
            catch (Exception ex)
            {
                DialogFactory.ShowUnhandledException(ex, "Необработанное исключение");
            }
        }

        #endregion

        #region UnloadData (Выгрузить все данные - ИПО, СЭД)

        /// <summary>
        /// Выгружает основные документы (XML-отчёт и DOCX-отчёт).
        /// </summary>
        /// <param name="actualElement">ИПО/ПСО</param>
        /// <param name="folderPath">Папка выгрузки</param>
        /// <param name="unloadXML">Выгружать XML-отчёт</param>
        /// <param name="unloadDocx">Выгружать Docx-отчёт</param>
        /// <param name="unloadEds">Выгружать ЭП</param>
        /// <returns>Количество выгруженных документов</returns>
        public static Int32 UnloadData(Object actualElement, String folderPath, Boolean unloadXML, Boolean unloadDocx, Boolean unloadEds)
        {
            Int32 unloadCount = 0;

            // Anything that is not an INNINV_XML_ITEM is cast as PSO_XML_ITEM, so actualElement
            // must be one of these two types.
            IPO_FILE xmlFile = actualElement is INNINV_XML_ITEM ? (actualElement as INNINV_XML_ITEM).GeneratedIpoFile : (actualElement as PSO_XML_ITEM).IpoFile;
            IPO_FILE docxFile = actualElement is INNINV_XML_ITEM ? (actualElement as INNINV_XML_ITEM).DocxReport : (actualElement as PSO_XML_ITEM).DocxFile;

            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

            // The count grows for each requested file that exists, whatever UnloadIpoFileOnDisk
            // returns: with both flags set and both files present the result is 2, even if a write
            // returned false.
            if (unloadXML && xmlFile != null)
            {
                unloadCount++;
                UnloadIpoFileOnDisk(xmlFile, folderPath, unloadEds);
            }

            if (unloadDocx && docxFile != null)
            {
                unloadCount++;
                UnloadIpoFileOnDisk(docxFile, folderPath, unloadEds);
            }

            return unloadCount;
        }

        /// <summary>
        /// Выгружает массив на диск.
        /// </summary>
        /// <param name="data">Массив данных.</param>
        /// <param name="pathToFile">Путь к файлу.</param>
        public static void UnloadDataOnDisk(Byte[] data, String pathToFile)
        {
            // Creates the file or overwrites an existing one; a null array or a missing folder
            // throws to the caller.
            File.WriteAllBytes(pathToFile, data);
        }

        #endregion

        #region UnloadFileWithEDSOnDiskForCheck

        /// <summary>
        /// Выгружает файл и ЭП в Temp папку для проверки.
        /// </summary>
        /// <param name="file">Файл данных выбранного отчёта.</param>
        public static Dictionary<string, string> UnloadFileWithEDSOnDiskForCheck(IPO_FILE file)
        {
            // очищаем папку Temp
            ClearTempFolder();

            // выгружаем xml и сохраняем путь
            Dictionary<String, String> filePathDictionary = new Dictionary<string, string>();

            // Fixed names mean each call overwrites the previous check files; the XML is written
            // even when there are no signatures, and the dictionary is then empty.
            String xmlPath = Path.Combine(AppFolders.Folder_TEMP, "CheckedXML.xml");
            UnloadDataOnDisk(file.FileContent.Content, xmlPath);

            //выгружаем подписи и сохраняем путь
            int index = 1;
            foreach (IPO_FILE_EDS eds in file.Edses)
            {
                var xd = Encoding.Default.GetString(eds.EdsContent);

                String path = Path.Combine(AppFolders.Folder_TEMP, $"CheckedSig{index}.sig");
                UnloadDataOnDisk(eds.EdsContent, path);
                // Every signature path maps to the same XML path; keys stay unique because the
                // index grows on each pass.
                filePathDictionary.Add(path, xmlPath);
                index++;
            }

            return filePathDictionary;
        }
        /// <summary>
        /// Выгружает ЭП в Temp папку для проверки.
        /// </summary>
        /// <param name="file">Файл данных выбранного отчёта.</param>
        public static Dictionary<IPO_FILE_EDS, string> UnloadEDSOnDiskForCheck(IPO_FILE file)
        {
            // Unlike the method above, this does not clear the temp folder first and writes no
            // data file, only the CheckedSigN.sig files keyed by signature object; the same object
            // appearing twice in Edses would make Add throw.
            Dictionary<IPO_FILE_EDS, String> edsPathDictionary = new Dictionary<IPO_FILE_EDS, String>();

            //выгружаем подписи и сохраняем путь
            var index = 1;
            foreach (IPO_FILE_EDS eds in file.Edses)
            {
                var xd = Encoding.Default.GetString(eds.EdsContent);

                var path = Path.Combine(AppFolders.Folder_TEMP, $"CheckedSig{index}.sig");
                UnloadDataOnDisk(eds.EdsContent, path);
                edsPathDictionary.Add(eds, path);
                index++;
            }

            return edsPathDictionary;
        }

        #endregion

        /// <summary>
        /// Очистка папки TEMP
        /// </summary>
        public static void ClearTempFolder()
        {
            try
            {
                // Deletes only top-level files, not subfolders; the first file that cannot be
                // deleted stops the loop, and the error is swallowed, leaving the remaining files
                // in place.
                var tempFolderPath = new DirectoryInfo(AppFolders.Folder_TEMP);
                foreach (var file in tempFolderPath.GetFiles())
                {
                    file.Delete();
                }
            }
            catch
            {
                //ignored
            }
        }
    }
}
