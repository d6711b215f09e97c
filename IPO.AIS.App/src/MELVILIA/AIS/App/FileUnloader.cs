/*
 * Writes stored bytes to disk: IPO_FILE contents with their signatures, SED files produced by
 * file.Contents.PREPARE, and temp copies for opening or for signature checks. UnloadData picks the
 * XML and DOCX files from an INNINV or PSO item and hands each to UnloadIpoFileOnDisk. The check
 * helpers write fixed names into AppFolders.Folder_TEMP, which ClearTempFolder empties. Every
 * write goes through UnloadDataOnDisk.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SolteTia.Database;
using SolteTia.Constants;
using SolteTia.CommonUI;

namespace MELVILIA.AIS.App;

public static class FileUnloader
{
    /// <summary>
    /// Выгружает файл из внутреннего хранилища (из БД) на диск
    /// </summary>
    /// <param name="file"></param>
    /// <param name="folder"></param>
    /// <param name="isUnloadEds"></param>
    /// <returns></returns>
    public static bool UnloadIpoFileOnDisk(IPO_FILE file, string folder, bool isUnloadEds)
    {
        // Any failure, including a null FileContent, returns false; files written before the
        // failure stay on disk.
        try
        {
            var path = Path.Combine(folder, file.FullFileName);
            UnloadDataOnDisk(file.FileContent.Content, path);
            //Выгрузка ЭП
            if (isUnloadEds)
            {
                var i = 1;
                foreach (var ed in file.Edses)
                {
                    // Signatures are numbered from 1 in Edses order, e.g. report.xml gives
                    // report.xml.[1].sig, then report.xml.[2].sig.
                    path = Path.Combine(folder, $@"{file.FullFileName}.[{i}].sig");
                    UnloadDataOnDisk(ed.EdsContent, path);
                    i++;
                }
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool UnloadSedFileOnDisk(EApi.Files file, string folder, out string filePath)
    {
        filePath = "";
        try
        {
            // Polls up to 60 times. Thread.Sleep sits in the loop's iterator, so it runs only
            // after an attempt that found an empty folder, giving about a minute of waiting; break
            // skips it.
            for (var i = 0; i < 60; i++, Thread.Sleep(1000))
            {
                file.Contents.PREPARE(folder);
                // Any file in the folder counts, including one that was there before the call, so
                // filePath is the first path Directory.GetFiles returns.
                var files = Directory.GetFiles(folder);

                if (files.Length == 0)
                    continue;

                filePath = files.FirstOrDefault();
                break;
            }

            // Success is judged by the folder holding any file after polling, not by filePath.
            var resultFile = Directory.GetFiles(folder);

            if (resultFile.Length == 0)
                return false;

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Выгружает файл из базы и открывает его
    /// </summary>
    /// <param name="fileId"></param>
    public static void OpenIpoFile(int fileId)
    {
        try
        {
            using (var db = new IPOContext())
            {
                //Вытащим нужный файл
                var ipoFile = db.IPO_FILES.AsNoTracking().Include("FileContent")
                    .Where(x => x.Id == fileId)
                    .FirstOrDefault();

                // A missing row or missing content does nothing; exceptions go to the
                // unhandled-exception dialog.
                if (ipoFile?.FileContent != null)
                {
                    // The Guid prefix gives each open its own path, so a copy still held open by
                    // another program is not overwritten.
                    var path = Path.Combine(AppFolders.Folder_TEMP, $"{Guid.NewGuid()}_{ipoFile.FullFileName}");
                    UnloadDataOnDisk(ipoFile.FileContent.Content, path);
                    Process.Start(path);
                }
            }
        }
        catch (Exception ex)
        {
            DialogFactory.ShowUnhandledException(ex, "Необработанное исключение");
        }
    }

    /// <summary>
    /// Выгружает файлы на диск
    /// </summary>
    /// <param name="actualElement"></param>
    /// <param name="folderPath"></param>
    /// <param name="unloadXML"></param>
    /// <param name="unloadDocx"></param>
    /// <param name="unloadEds"></param>
    /// <returns>Кол-во выгруженных файлов</returns>
    public static int UnloadData(object actualElement, string folderPath,
        bool unloadXML, bool unloadDocx, bool unloadEds)
    {
        var answer = 0;

        // Anything that is not an INNINV_XML_ITEM is cast to PSO_XML_ITEM, so another type throws
        // InvalidCastException and null throws NullReferenceException.
        var isXmlItem = actualElement is INNINV_XML_ITEM;
        var xmlFile = isXmlItem ? ((INNINV_XML_ITEM)actualElement).GeneratedIpoFile : ((PSO_XML_ITEM)actualElement).IpoFile;
        var docxFile = isXmlItem ? ((INNINV_XML_ITEM)actualElement).DocxReport : ((PSO_XML_ITEM)actualElement).DocxFile;

        if (!Directory.Exists(folderPath))
            Directory.CreateDirectory(folderPath);

        if (unloadXML && xmlFile != null)
        {
            // The count grows before each call, so it counts the files handed over (0 to 2),
            // whatever UnloadIpoFileOnDisk returns.
            answer++;
            UnloadIpoFileOnDisk(xmlFile, folderPath, unloadEds);
        }

        if (unloadDocx && docxFile != null)
        {
            answer++;
            UnloadIpoFileOnDisk(docxFile, folderPath, unloadEds);
        }

        return answer;
    }

    public static void UnloadDataOnDisk(byte[] data, string pathToFile)
    {
        // WriteAllBytes creates the file or overwrites an existing one.
        File.WriteAllBytes(pathToFile, data);
    }

    /// <summary>
    /// Выгружает на диск файлы для проверки, это XML и все ЭП по нему (возвращает путь к XML и его ЭП)
    /// </summary>
    /// <param name="file"></param>
    /// <returns></returns>
    public static Dictionary<string, string> UnloadFileWithEDSOnDiskForCheck(IPO_FILE file)
    {
        // Clearing first removes signature files from an earlier check that had more signatures
        // than this one, e.g. a leftover CheckedSig3.sig.
        ClearTempFolder();

        var answer = new Dictionary<string, string>();

        var pathToXML = Path.Combine(AppFolders.Folder_TEMP, "CheckedXML.xml");
        UnloadDataOnDisk(file.FileContent.Content, pathToXML);

        var i = 1;
        foreach (var ed in file.Edses)
        {
            var pathToXmlED = Path.Combine(AppFolders.Folder_TEMP, $@"CheckedSig{i}.sig");
            var te = System.Text.Encoding.Default.GetString(ed.EdsContent);
            UnloadDataOnDisk(ed.EdsContent, pathToXmlED);
            // Keys are signature paths and every value is the same XML path, e.g. two signatures
            // map CheckedSig1.sig and CheckedSig2.sig to CheckedXML.xml.
            answer.Add(pathToXmlED, pathToXML);
            i++;
        }

        return answer;
    }

    /// <summary>
    /// Unlike UnloadFileWithEDSOnDiskForCheck, this neither clears the temp folder nor writes the
    /// XML; it overwrites CheckedSig{i}.sig and maps each signature entity to its path.
    /// </summary>
    public static Dictionary<IPO_FILE_EDS, string> UnloadEDSOnDiskForCheck(IPO_FILE file)
    {
        var answer = new Dictionary<IPO_FILE_EDS, string>();

        var i = 1;
        foreach (var ed in file.Edses)
        {
            var edPath = Path.Combine(AppFolders.Folder_TEMP, $@"CheckedSig{i}.sig");
            var te = System.Text.Encoding.Default.GetString(ed.EdsContent);
            UnloadDataOnDisk(ed.EdsContent, edPath);
            answer.Add(ed, edPath);
            i++;
        }

        return answer;
    }

    /// <summary>
    /// Очищает папку temp
    /// </summary>
    public static void ClearTempFolder()
    {
        // Errors are swallowed; the first delete that throws ends the loop, so the files after it
        // stay.
        try
        {
            var directory = new DirectoryInfo(AppFolders.Folder_TEMP);
            foreach (var file in directory.GetFiles()) file.Delete();
        }
        catch
        {
            // ignored
        }
    }
}
