/*
 * Turns PDF, Word-readable and Excel files into PDF/A files named "PDF-A_" plus the given name
 * plus ".pdf" in the source file's folder, and checks whether a PDF declares PDF/A part 1 or 2 in
 * its XMP metadata. Convert picks a route by extension. PDFs are copied page by page through
 * iTextSharp's PdfAWriter. Word and Excel files are exported through Office interop on a worker
 * task, and the shared timer's interval bounds the wait. When isHaveEds is set, a table PDF from
 * EdsTableReport is placed before the document's pages.
 */
using EdExtensions;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SolteTia.Enums;
using SolteTia.Reports;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using ExcelInterop = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;

namespace MELVILIA.AIS.App.Logic
{
    /// <summary>
    /// Класс для работы с PDF/A форматом [Временное решение]
    /// </summary>
    public static class PdfAHelper
    {
        /// <summary>
        /// This timer is shared by every conversion. Its Interval sets how long each conversion
        /// waits for its own export task.
        /// </summary>
        static System.Timers.Timer timer;

        /// <summary>
        /// Runs once, before the first use of any PdfAHelper member, so the timer and its handler
        /// exist before any conversion starts it.
        /// </summary>
        static PdfAHelper()
        {
            timer = new System.Timers.Timer();
            // The timer firing aborts nothing by itself; each conversion enforces its limit
            // through Task.Wait using Interval.
            timer.Elapsed += Time_Elapsed;
            timer.Interval = 600000;
        }

        private static void Time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer fires once and then disables itself. This sets Enabled to false.
            timer.Stop();
        }

        /// <summary>
        /// Проверка является ли формат документа PDF/A 1-го или 2-го уровня
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static bool IsPdfA1A2(string filePath)
        {
            // These checks run before the try block, so their exceptions reach the caller. Any
            // failure while reading or parsing makes the method return false instead.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException("Передано неверный путь к файлу(filePath: " + filePath + ")");
            }

            if (!File.Exists(filePath))
            {
                throw new ArgumentNullException("Указаного файла не существует(filePath: " + filePath + ")");
            }

            // The lowercased extension only has to contain "pdf", so ".PDF" passes, and so does
            // any extension with that text inside.
            if (!Path.GetExtension(filePath).ToLower().Contains("pdf"))
            {
                throw new ArgumentNullException("Неверный файл для проверки. Файл не является pdf(filePath: " + filePath + ")");
            }

            try
            {
                // A file that iTextSharp cannot parse throws here and ends in the catch, which
                // gives false.
                PdfReader p = new PdfReader(filePath);
                // Metadata holds the raw XMP stream bytes. A PDF without an XMP stream yields
                // false.
                if (p.Metadata != null)
                {
                    // Decoded with the default code page; any bytes before the first tag stay in
                    // the string for RepairMetadata to strip.
                    string result = Encoding.Default.GetString(p.Metadata);
                    result = RepairMetadata(result);

                    XmlDocument doc = new XmlDocument();
                    // With no resolver, LoadXml does not fetch external DTDs or entities named in
                    // the metadata.
                    doc.XmlResolver = null;
                    doc.LoadXml(result);
                    XmlElement xRoot = doc.DocumentElement;
                    // IsPDFA searches only the descendants of the root, never the root element
                    // itself.
                    bool isPDFA = IsPDFA(xRoot);
                    p.Dispose();
                    return isPDFA;
                }
                p.Dispose();

                return false;
            }
            catch (Exception)
            {
                // Any exception from reading, decoding, trimming or parsing becomes false, so an
                // unreadable file and a non-PDF/A file look the same to the caller.
                return false;
            }
        }

        /// <summary>
        /// Удаление символов, предшествующих корневому элементу в документе
        /// </summary>
        /// <param name="metadata"></param>
        /// <returns></returns>
        private static string RepairMetadata(string metadata)
        {
            // Removes one leading character per pass until the text starts with '<'; three stray
            // characters before "<x:xmpmeta" take three passes. With no '<' at all, the string
            // shrinks to empty, and Substring(1) throws ArgumentOutOfRangeException, which
            // IsPdfA1A2 turns into false.
            while (!metadata.StartsWith("<"))
            {
                metadata = metadata.Substring(1);
            }
            return metadata;
        }

        /// <summary>
        /// Поиск в xml является ли документ PDF/A 1го или 2го уровня
        /// </summary>
        /// <param name="xnode"></param>
        /// <returns></returns>
        private static bool IsPDFA(XmlElement xnode)
        {
            bool result = false;
            List<XmlElement> descriptions = new List<XmlElement>(5);

            // Collects every descendant element whose local name is "description" in any letter
            // case and with any prefix, such as rdf:Description, in document order. The initial
            // capacity of 5 is not a limit.
            SearchNodesInXml(xnode, "Description", ref descriptions);
            foreach (XmlElement element in descriptions)
            {

                // Matches on the attribute's local name. The namespace declaration
                // xmlns:pdfaid="..." therefore counts, but an attribute such as pdfaid:part alone
                // does not, since its local name is "part".
                bool hasPDFAidInAttributes = IsAttributeExistInXml(element, "pdfaid");

                if (hasPDFAidInAttributes)
                {
                    // Looks for the qualified name "pdfaid:part" as a direct child element, or as
                    // an attribute of this element or of its direct children. When nothing
                    // matches, the result is the empty string.
                    string pdfaLevel = SearchInXml(element, "pdfaid:part");
                    // Only parts 1 and 2 count; "3" or an empty value moves on to the next
                    // Description. The conformance letter is not read, so 1A and 1B both pass.
                    if (pdfaLevel == "1" || pdfaLevel == "2")
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Поиск текстового значения тега или значения атрибута в Xml документе
        /// </summary>
        /// <param name="xnode"></param>
        /// <param name="searchedText"></param>
        /// <returns></returns>
        private static string SearchInXml(XmlElement xnode, string searchedText)
        {
            string result = "";
            // Scans direct children only, not deeper descendants. Text nodes are skipped; comments
            // and other node kinds fail the element test and are ignored.
            foreach (XmlNode node in xnode)
            {
                var textNode = node as XmlText;
                if (textNode != null)
                {
                    continue;
                }

                XmlElement childnode = node as XmlElement;
                if (childnode != null)
                {
                    // Compares the qualified prefix:local name case-sensitively, so the same
                    // namespace under another prefix is not found.
                    if (childnode.Name == searchedText)
                    {
                        result = childnode.InnerText;
                        // A matching child element ends the child scan at once.
                        break;
                    }

                    foreach (var attribute in childnode.Attributes)
                    {
                        XmlAttribute childAttribute = attribute as XmlAttribute;
                        if (childAttribute != null)
                        {
                            if (childAttribute.Name == searchedText)
                            {
                                result = childAttribute.Value;
                                // This break leaves only this child's attribute loop. Later
                                // children are still scanned and can replace result.
                                break;
                            }
                        }
                    }
                }
            }

            // The element's own attributes are read last, so a match here overrides a child's. For
            // <rdf:Description pdfaid:part="2"> with a child <pdfaid:part>1</pdfaid:part>, result
            // is "1" after the child loop and "2" after this loop.
            foreach (var attribute in xnode.Attributes)
            {
                XmlAttribute childAttribute = attribute as XmlAttribute;
                if (childAttribute != null)
                {
                    if (childAttribute.Name == searchedText)
                    {
                        result = childAttribute.Value;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Проверяет наличие атрибута в xml документе
        /// </summary>
        /// <param name="xnode"></param>
        /// <param name="searchedText"></param>
        /// <returns></returns>
        private static bool IsAttributeExistInXml(XmlElement xnode, string searchedText)
        {
            bool result = false;
            // Unlike SearchInXml, this compares local names ignoring case, and only on this
            // element's own attributes.
            foreach (XmlAttribute childAttribute in xnode.Attributes)
            {
                if (childAttribute != null)
                {
                    if (childAttribute.LocalName.ToLower() == searchedText.ToLower())
                    {
                        result = true;
                        break;
                    }
                }
            }
            return result;
        }
 
        /// <summary>
        /// Поиск узлов в XML-документе
        /// </summary>
        /// <param name="xnode"></param>
        /// <param name="searchedText"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        private static List<XmlElement> SearchNodesInXml(XmlElement xnode, string searchedText, ref List<XmlElement> result)
        {
            if (result == null)
            {
                result = new List<XmlElement>();
            }

            // Visits descendants depth first in document order; the starting element itself is
            // never tested.
            foreach (XmlNode node in xnode)
            {
                XmlText textNode = node as XmlText;
                if (textNode != null)
                {
                    continue;
                }

                var childnode = node as XmlElement;
                if (childnode != null)
                {
                    // A match is still descended into, so a Description nested inside another
                    // Description is also collected, after its parent.
                    if (childnode.LocalName.ToLower() == searchedText.ToLower())
                        result.Add(childnode);
                    // The same list is handed down, so every level adds to one list, and the
                    // return value is that list.
                    SearchNodesInXml((XmlElement)node, searchedText, ref result);
                }
            }
            return result;
        }

        /// <summary>
        /// Проверка того какие расширения файлов можем конвертировать в PDF/A1
        /// </summary>
        /// <param name="extension"></param>
        /// <param name="formates"></param>
        /// <returns></returns>
        public static bool IsExtensionSuitale(string extension, ConvertibleFormates formates)
        {
            // Null gives false. The extension must include its leading dot, as Path.GetExtension
            // returns it; "pdf" without the dot matches no case.
            if (extension == null)
            {
                return false;
            }

            // Each extension maps to one flag: .doc and .docx share docx, and .xls and .xlsx share
            // xls. HasFlag is true when every bit of that flag is set in formates. With formates =
            // pdf | docx, ".DOCX" lowercases to ".docx" and returns true, while ".txt" returns
            // false.
            switch (extension.ToLower())
            {
                case ".pdf":
                    if (formates.HasFlag(ConvertibleFormates.pdf))
                    {
                        return true;
                    }
                    return false;
                case ".doc":
                case ".docx":
                    if (formates.HasFlag(ConvertibleFormates.docx))
                    {
                        return true;
                    }
                    return false;
                case ".txt":
                    if (formates.HasFlag(ConvertibleFormates.txt))
                    {
                        return true;
                    }
                    return false;
                case ".rtf":
                    if (formates.HasFlag(ConvertibleFormates.rtf))
                    {
                        return true;
                    }
                    return false;
                case ".odt":
                    if (formates.HasFlag(ConvertibleFormates.odt))
                    {
                        return true;
                    }
                    return false;
                case ".xls":
                case ".xlsx":
                    if (formates.HasFlag(ConvertibleFormates.xls))
                    {
                        return true;
                    }
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Входит ли файл в список не конвертируемых 
        /// </summary>
        /// <param name="fileName">имя файла</param>
        /// <returns>возможно ли конвертировать этот файл</returns>
        public static bool IsFileConvertible(string fileName)
        {
            // The lowercased name is searched for "ркк.pdf" anywhere in it, so any such name, in
            // any letter case, is reported as not convertible. A null name throws
            // NullReferenceException.
            if (fileName.ToLower().Contains("ркк.pdf"))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Конвертирует файл в PDF/A 1-ой версии
        /// </summary>
        /// <param name="filePath">Путь к переводимому файлу</param>
        /// <param name="fileName">Имя результирующего файла</param>
        /// <returns></returns>
        public static string Convert(string filePath, string fileName, bool isHaveEds, List<TableEdsModel> edsModels)
        {
            // The result always lands in the source file's folder. Every route ends in "PDF-A_" +
            // fileName + ".pdf"; source C:\in\a.xlsx with fileName "res" gives
            // C:\in\PDF-A_res.pdf.
            var extension = Path.GetExtension(filePath);
            var directoryToUnload = Path.GetDirectoryName(filePath);

            // PDF input gets the bare fileName because ConvertPDF appends ".pdf" itself; the other
            // routes receive fileName + ".pdf".
            if (extension.ToLower() == ".pdf")
            {
                return ConvertPDF(filePath, fileName, directoryToUnload, isHaveEds, edsModels);
            }
            else if (extension.ToLower() == ".xls" || extension.ToLower() == ".xlsx")
            {
                return ConvertExcelDocument(filePath, fileName + ".pdf", directoryToUnload, isHaveEds, edsModels);
            }
            else
            {
                // No extension check happens here. Anything other than .pdf, .xls or .xlsx,
                // including .txt, .rtf, .odt or an unknown extension, is opened with Word.
                return ConvertDocTxtRtfOdt(filePath, fileName + ".pdf", directoryToUnload, isHaveEds, edsModels);
            }
        }

        /// <summary>
        /// Конвертирует вывод в PDF/A 1-ой версии
        /// </summary>
        /// <param name="filePath">Путь к переводимому вывод</param>
        /// <param name="directoryToUnload">Директория для сохранения результата перевода</param>
        /// <returns></returns>
        private static string ConvertPDF(string filePath, string fileName, string directoryToUnload, bool isHaveEds, List<TableEdsModel> edsModels)
        {
            var pathToResultFile = Path.Combine(directoryToUnload, "PDF-A_" + fileName + ".pdf");
            // new Document() starts with iTextSharp's default A4 page size, which the EDS table
            // pages are drawn on.
            Document doc = new Document();
            // FileMode.Create truncates any existing file. The conformance level is PDF/A-1b.
            PdfAWriter writer = PdfAWriter.GetInstance(doc, new FileStream(pathToResultFile, FileMode.Create), PdfAConformanceLevel.PDF_A_1B);

            // These entries and writer settings are applied before doc.Open, so they are in place
            // when the first page is started.
            doc.AddAuthor("Author");
            doc.AddSubject("Subject");
            doc.AddLanguage("nl-nl");
            doc.AddCreationDate();
            writer.SetTagged();
            writer.CreateXmpMetadata();
            writer.CompressionLevel = PdfStream.BEST_COMPRESSION;

            doc.Open();

            PdfReader reader = null;
            PdfReader readerEdsTable = null;
            // Every imported page is drawn as a template on DirectContent, one template per output
            // page.
            PdfContentByte cb = writer.DirectContent;
            PdfImportedPage page;
            int pages;

            // Table pages come first. The first one uses the page started by doc.Open, and each
            // later one calls NewPage before drawing.
            if (isHaveEds)
            {
                // EdsTableReport writes the table PDF into the output folder. It is read back here
                // and left there.
                string edsIntro = CreatePdfTableWithEdsInfo(directoryToUnload, edsModels);

                readerEdsTable = new PdfReader(edsIntro);
                pages = readerEdsTable.NumberOfPages;
                for (int i = 0;  i < pages; i++)
                {
                    if (i != 0)
                        doc.NewPage();

                    // Imported page numbers are 1-based, hence i + 1.
                    page = writer.GetImportedPage(readerEdsTable, i + 1);
                    cb.AddTemplate(page, 0, 0);
                }
            }

            reader = new PdfReader(filePath);
            pages = reader.NumberOfPages;
            for (int i = 0; i < pages; i++)
            {
                page = writer.GetImportedPage(reader, i + 1);
                // Unrotated pages get portrait or landscape A4 by comparing height with width; a
                // page 595 pt high and 842 pt wide is not taller than wide, so it gets
                // A4.Rotate().
                if (reader.GetPageRotation(i + 1) == 0)
                {
                    if (page.Height > page.Width)
                    {
                        // SetPageSize affects only the page started by the following NewPage, so
                        // it must come first.
                        doc.SetPageSize(PageSize.A4);
                        doc.NewPage();
                        // The page is drawn at the origin at its own size, not scaled to fit A4.
                        cb.AddTemplate(page, 0, 0);
                    }
                    else
                    {
                        doc.SetPageSize(PageSize.A4.Rotate());
                        doc.NewPage();
                        cb.AddTemplate(page, 0, 0);
                    }
                }
                else
                {
                    // Any non-zero rotation takes this branch. The matrix maps a point (x, y) to
                    // (y, page.Width - x), a quarter turn clockwise, so the source width runs up
                    // the portrait A4 page and the source height runs across it.
                    doc.SetPageSize(PageSize.A4);
                    doc.NewPage();
                    cb.AddTemplate(page, 0, -1, 1, 0, 0, page.Width);
                }
            }

            // The readers are closed only after the document and writer, because the imported
            // pages are copied from them while the file is finished.
            doc.Close();
            writer.Close();

            if (reader != null)
                reader.Close();

            if (readerEdsTable != null)
            {
                readerEdsTable.Close();
            }

            return pathToResultFile;
        }

        /// <summary>
        /// Конвертирует документ .doc/.docx/.txt/.rtf в PDF/A 1-ой версии
        /// </summary>
        /// <param name="filePath">Путь к файлу для конвертации</param>
        /// <param name="directoryToUnload">директория для результирующего файла</param>
        /// <returns></returns>
        private static string ConvertDocTxtRtfOdt(string filePath, string resultFileName, string directoryToUnload,
            bool isHaveEds, List<TableEdsModel> edsModels)
        {
            // With an EDS table, Word writes a plain PDF named resultFileName, and
            // UnitePdfDocuments then combines it with the table into the "PDF-A_" file. Without a
            // table, Word writes the PDF/A file directly.
            if (isHaveEds)
            {
                var edsTablePath = CreatePdfTableWithEdsInfo(directoryToUnload, edsModels);

                var result = ConvertWordDocument(filePath, resultFileName, directoryToUnload, false);

                // The intermediate PDF and the table file stay in the folder; nothing here deletes
                // them.
                return UnitePdfDocuments(edsTablePath, result, directoryToUnload, resultFileName);
            }

            return ConvertWordDocument(filePath, resultFileName, directoryToUnload, true);
        }

        /// <summary>
        /// Конвертирует excel документ в PDF/A 1 уровня
        /// </summary>
        /// <param name="filePath">filePath</param>
        /// <param name="resultFileName">resultFileName</param>
        /// <param name="directoryToUnload">directoryToUnload</param>
        /// <param name="isHaveEds">наличие ЭП к файлу</param>
        /// <param name="edsModels">информация об ЭП</param>
        /// <returns>Путь к результирующему файлу</returns>
        private static string ConvertExcelDocument(string filePath, string resultFileName, string directoryToUnload,
            bool isHaveEds, List<TableEdsModel> edsModels)
        {
            // This follows the same two-step pattern as ConvertDocTxtRtfOdt, using the Excel
            // exporter. Excel writes only a plain PDF, so without a table ConvertPDF makes the
            // "PDF-A_" file from it.
            if (isHaveEds)
            {
                var edsTablePath = CreatePdfTableWithEdsInfo(directoryToUnload, edsModels);

                var result = ConvertExcel(filePath, resultFileName, directoryToUnload, false);

                return UnitePdfDocuments(edsTablePath, result, directoryToUnload, resultFileName);
            }

            // Excel's plain PDF is named resultFileName, such as "res.pdf". Its name without
            // extension, "res", is passed on, so ConvertPDF writes "PDF-A_res.pdf". isHaveEds is
            // false here, so edsModels is not read.
            return ConvertPDF(ConvertExcel(filePath, resultFileName, directoryToUnload, false), Path.GetFileNameWithoutExtension(resultFileName), directoryToUnload, false, edsModels);
        }

        /// <summary>
        /// Конвертирует документ .docx в PDF/A 1-ой верcии
        /// </summary>
        /// <param name="filePath">Путь к файлу для конвертации</param>
        /// <returns></returns>
        private static string ConvertWordDocument(string filePath, string resultFileName, string directoryToUnload, bool saveAsPdfA)
        {
            string serverNewFilPath = Path.GetDirectoryName(filePath);
            string resultFilePath = "";

            // The "PDF-A_" prefix marks a final file; without it, the output is an intermediate
            // PDF that a later merge reads.
            if (saveAsPdfA)
                resultFilePath = Path.Combine(directoryToUnload, "PDF-A_" + resultFileName);
            else
                resultFilePath = Path.Combine(directoryToUnload, resultFileName);

            // Missing.Value fills the optional ref parameters of Quit and Close.
            object Nothing = Missing.Value;
            Word.Application app = null;
            Word.Document document = null;
            // Each call starts its own hidden Word instance. On every path it is either quit or,
            // after a timeout, killed.
            app = new Word.Application();
            var timeOpeningFileAscii = DateTime.Now;
            app.Visible = false;

            Word.Documents documents = app.Documents;
            try
            {
                // If Open fails, for instance on an unreadable file, Word is quit before the error
                // is rethrown, so no hidden instance is left behind.
                document = documents.Open(filePath, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value
                    , Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);
            }
            catch
            {
                app.Quit(false, ref Nothing, ref Nothing);
                throw;
            }

            // A token cancelled before Start would keep the task from running, but Cancel cannot
            // stop SaveWordDocument once it runs. That is why a timeout kills the process instead.
            var cancelTokenSource = new CancellationTokenSource();
            var token = cancelTokenSource.Token;

            // The timer is started before the export task.
            timer.Start();
           
            try
            {
                // Set by the worker and read after Wait; it tells a finished export from a
                // timed-out one.
                bool taskCompleted = false;
                Task task = new Task(() =>
                {
                    // The export runs on a worker thread. If it completes, it stops the timer.
                    SaveWordDocument(document, saveAsPdfA, resultFilePath);
                    taskCompleted = true;
                    timer.Stop();
                }, token);

                task.Start();
                // The calling thread waits until this export finishes or ten minutes pass. An
                // error raised by the export is rethrown here.
                task.Wait(TimeSpan.FromMilliseconds(timer.Interval));
                // False here means the interval passed. If the export threw, Wait has already
                // raised an AggregateException, and control is in the catch below.
                if (!taskCompleted)
                {
                    cancelTokenSource.Cancel();
                    // Nulling app makes the catch below skip Quit: the timeout exception thrown
                    // next passes through that catch, and the process is killed instead.
                    document = null;
                    app = null;

                    // KILL works from the process name and start times, not from app, so it ends
                    // the newest winword process on the machine.
                    KILL(timeOpeningFileAscii, "winword");

                    throw new Exception("Произошла ошибка таймаута при преобразовании файла");
                }
             
            }
            catch (Exception ex)
            {
                // Reached on export failure or timeout; Word is quit only while app still refers
                // to it. The AggregateException from Wait is unwrapped to its inner exception.
                if (app != null)
                    app.Quit(false, ref Nothing, ref Nothing);
                throw ex is AggregateException ae ? ae.InnerException : ex;
            }

            // On success, the document closes without saving changes and Word quits without
            // saving, so the source file is not rewritten.
            if (document != null)
                document.Close(false, ref Nothing, ref Nothing);
            document = null;

            if (app != null)
                app.Quit(false, ref Nothing, ref Nothing);
            app = null;

            return resultFilePath;
        }

        /// <summary>
        /// Конвертирует Excel документ в PDF/A 1-ой верcии
        /// </summary>
        /// <param name="filePath">Путь к файлу для конвертации</param>
        /// <returns></returns>
        private static string ConvertExcel(string filePath, string resultFileName, string directoryToUnload, bool saveAsPdfA)
        {
            string serverNewFilPath = Path.GetDirectoryName(filePath);
            string resultFilePath = "";

            if (saveAsPdfA)
                resultFilePath = Path.Combine(directoryToUnload, "PDF-A_" + resultFileName);
            else
                resultFilePath = Path.Combine(directoryToUnload, resultFileName);

            object Nothing = Missing.Value;
            ExcelInterop.Application app = null;
            ExcelInterop.Workbook document = null;
            ExcelInterop.Worksheet worksheet = null;
            app = new ExcelInterop.Application();
            // This timestamp is captured for KILL, which here looks at Excel processes.
            var timeOpeningFileAscii = DateTime.Now;
            app.Visible = false;

            // Suppresses Excel's prompts, which could otherwise stall the hidden instance.
            app.DisplayAlerts = false;
            app.SheetsInNewWorkbook = 1;

            try
            {
                document = app.Workbooks.Open(filePath, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing,
                    Type.Missing);
            }
            catch
            {
                // As on the Word path, the instance is quit before the open error is rethrown.
                app.Quit();
                throw;
            }

            var cancelTokenSource = new CancellationTokenSource();
            var token = cancelTokenSource.Token;

            // Same wait pattern as ConvertWordDocument. The task exports, sets the flag and stops
            // the timer; a timeout cancels, drops the references and calls KILL for "excel".
            timer.Start();

            try
            {
                bool taskCompleted = false;
                Task task = new Task(() =>
                {
                    SaveExcelDocument(document, saveAsPdfA, resultFilePath);
                    taskCompleted = true;
                    timer.Stop();
                }, token);

                task.Start();

                task.Wait(TimeSpan.FromMilliseconds(timer.Interval));

                if (!taskCompleted)
                {
                    cancelTokenSource.Cancel();
                    document = null;
                    app = null;

                    KILL(timeOpeningFileAscii, "excel");

                    throw new Exception("Произошла ошибка таймаута при преобразовании файла");
                }

            }
            catch (Exception ex)
            {
                if (app != null)
                    app.Quit();
                throw ex is AggregateException ae ? ae.InnerException : ex;
            }

            // Close(false, ...) discards changes, so the workbook file is not rewritten.
            if (document != null)
                document.Close(false, Type.Missing, Type.Missing);
            document = null;

            if (app != null)
                app.Quit();

            app = null;

            return resultFilePath;
        }

        /// <summary>
        /// The two calls differ only in UseISO19005_1, which is true in the first and makes Word
        /// write PDF/A-1. Both export the whole document optimised for print, without document
        /// properties or bookmarks, with structure tags and bitmaps for missing fonts, and without
        /// opening the result.
        /// </summary>
        private static void SaveWordDocument(Word.Document document, bool saveAsPdfA, string resultFilePath)
        {

            if (saveAsPdfA)
                document.ExportAsFixedFormat(resultFilePath,
                Word.WdExportFormat.wdExportFormatPDF,
                false,
                Word.WdExportOptimizeFor.wdExportOptimizeForPrint,
                Word.WdExportRange.wdExportAllDocument,
                1, 1,
                Word.WdExportItem.wdExportDocumentContent,
                false, true,
                Word.WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                true, true, true, Type.Missing);
            else
                document.ExportAsFixedFormat(resultFilePath,
                Word.WdExportFormat.wdExportFormatPDF,
                false,
                Word.WdExportOptimizeFor.wdExportOptimizeForPrint,
                Word.WdExportRange.wdExportAllDocument,
                1, 1,
                Word.WdExportItem.wdExportDocumentContent,
                false, true,
                Word.WdExportCreateBookmarks.wdExportCreateNoBookmarks,
                true, true, false, Type.Missing);

        }

        /// <summary>
        /// Both branches pass the same arguments, the PDF type and defaults for the rest, so
        /// saveAsPdfA does not change what Excel writes.
        /// </summary>
        private static void SaveExcelDocument(ExcelInterop.Workbook document, bool saveAsPdfA, string resultFilePath)
        {
            if (saveAsPdfA)
                document.ExportAsFixedFormat(ExcelInterop.XlFixedFormatType.xlTypePDF, resultFilePath, Type.Missing, Type.Missing,
                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            else
                document.ExportAsFixedFormat(ExcelInterop.XlFixedFormatType.xlTypePDF, resultFilePath, Type.Missing, Type.Missing,
               Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
        }

        /// <summary>
        /// Создаёт PDF-таблицу, содержащую информацию об ЭП
        /// </summary>
        /// <param name="directoryToUnload">директория выгрузки результирующего файла</param>
        /// <param name="edsModels">модели информации об ЭП</param>
        /// <returns>Путь к файлу</returns>
        private static string CreatePdfTableWithEdsInfo(string directoryToUnload, List<TableEdsModel> edsModels)
        {
            // The file name comes from CreateReport. The returned path is what ConvertPDF and
            // UnitePdfDocuments read.
            EdsTableReport report = new EdsTableReport(directoryToUnload);

            string path = report.CreateReport(edsModels);

            return path;
        }

        /// <summary>
        /// Объединение PDF-таблицу, содержащую информацию об ЭП и файла
        /// </summary>
        /// <param name="pathToPdfTable">Путь к PDF-таблице</param>
        /// <param name="pathToConvertedWordDocument">путь к конвертированному документу</param>
        /// <param name="directoryToUnload">Директория для сохранения файла</param>
        /// <param name="resultFileName">Имя файла</param>
        /// <returns>Путь к объединённому файлу</returns>
        private static string UnitePdfDocuments(string pathToPdfTable, string pathToConvertedWordDocument,
            string directoryToUnload, string resultFileName)
        {
            // The output uses the same PDF/A-1b settings as ConvertPDF and the same Create
            // behaviour.
            var pathToResultFile = Path.Combine(directoryToUnload, "PDF-A_" + resultFileName);
            Document doc = new Document();
            PdfAWriter writer = PdfAWriter.GetInstance(doc, new FileStream(pathToResultFile, FileMode.Create), PdfAConformanceLevel.PDF_A_1B);

            doc.AddAuthor("Author");
            doc.AddSubject("Subject");
            doc.AddLanguage("nl-nl");
            doc.AddCreationDate();
            writer.SetTagged();
            writer.CreateXmpMetadata();
            writer.CompressionLevel = PdfStream.BEST_COMPRESSION;

            doc.Open();
            PdfContentByte cb = writer.DirectContent;


            // Table pages use the default A4 size, and the first is drawn on the page opened by
            // doc.Open.
            PdfReader readerEdsTable = new PdfReader(pathToPdfTable);

            PdfImportedPage page;
            int pages = readerEdsTable.NumberOfPages;

            for (int i = 0; i < pages; i++)
            {
                if (i != 0)
                    doc.NewPage();

                page = writer.GetImportedPage(readerEdsTable, i + 1);
                cb.AddTemplate(page, 0, 0);
            }

            PdfReader reader = new PdfReader(pathToConvertedWordDocument);
            pages = reader.NumberOfPages;
            for (int i = 0; i < pages; i++)
            {
                page = writer.GetImportedPage(reader, i + 1);

                // Unlike ConvertPDF, each converted page keeps its own size. GetPageSize gives the
                // unrotated size, and the page is drawn at the origin with no rotation transform.
                Rectangle currentDocPageSize = reader.GetPageSize(i + 1);

                doc.SetPageSize(currentDocPageSize);
                doc.NewPage();
                cb.AddTemplate(page, 0, 0);
            }

            // As in ConvertPDF, the readers are closed after the document, so the imported pages
            // are still readable while it is finished.
            doc.Close();
            writer.Close();

            if (readerEdsTable != null)
            {
                readerEdsTable.Close();
            }

            if (reader != null)
            {
                reader.Close();
            }

            return pathToResultFile;
        }

        /// <summary>
        /// Завершает процессы 
        /// </summary>
        /// <param name="timeStamp"></param>
        private static void KILL(DateTime timeStamp, string processName)
        {
            // Returns an empty array when no such process runs; LastOrDefault then gives null, and
            // nothing is killed.
            Process[] processes = Process.GetProcessesByName(processName);
            // Among all processes of that name, this picks the one with the largest StartTime minus
            // timeStamp, which is the most recently started. StartTime can throw for processes the
            // caller cannot access.
            Process p = processes.OrderBy(x => x.StartTime - timeStamp).LastOrDefault();
            if (p != null)
                p.Kill();
        }

    }
}
