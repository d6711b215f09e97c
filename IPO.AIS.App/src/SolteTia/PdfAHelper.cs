/*
 * Checks whether a PDF's XMP metadata claims PDF/A part 1 or 2, and turns PDF, Excel and other
 * files into PDF/A copies whose names start with "PDF-A_", placed beside the source. IsPdfA1A2
 * decodes the metadata to XML, collects every Description element and asks SearchInXml for a
 * pdfaid:part value. Convert picks a path by extension. PDFs are re-imported page by page through
 * iTextSharp, and other files are first exported to PDF by a hidden Word or Excel instance through
 * Office interop. When the document has signatures, a table report is built first and its pages
 * lead the output. Office exports run on a task whose wait limit is the static timer's Interval;
 * on timeout the most recently started Office process of that name is killed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SolteTia.Enums;
using SolteTia.Reports;

namespace SolteTia
{
    /// <summary>
    /// Converts input files into PDF/A and checks existing PDFs for a PDF/A-1 or PDF/A-2
    /// declaration. The single static timer's Interval sets how long each Word and Excel conversion
    /// waits for its own export task.
    /// </summary>
    public static class PdfAHelper
    {
        /// <summary>
        /// Shared by every Word and Excel conversion. Its Interval is read as the wait limit for
        /// each export, while Start and Stop only switch its ticking on and off.
        /// </summary>
        private static System.Timers.Timer timer = null;

        static PdfAHelper()
        {
            timer = new System.Timers.Timer();
            timer.Elapsed += Time_Elapsed;
            // 600000 ms is ten minutes; when it elapses the handler stops the timer.
            timer.Interval = 600000; //10 минут
        }

        /// <summary>
        /// Runs on a thread-pool thread when the interval passes. A Timer repeats by default, so
        /// stopping it here keeps it from firing again every ten minutes.
        /// </summary>
        private static void Time_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            timer.Stop();
        }

        /// <summary>
        /// Проверка PDF-документа
        /// </summary>
        /// <returns>
        /// True - документ, полученый по указанному пути, является документом типа PDF-A1 или PDF-A2
        /// False - отличный от PDF-A1 или PDF-A2 документ
        /// </returns>
        public static bool IsPdfA1A2(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentNullException("Передано неверный путь к файлу(filePath: " + filePath + ")");

            if (!File.Exists(filePath))
                throw new ArgumentNullException("Указаного файла не существует(filePath: " + filePath + ")");

            // Lower-casing lets ".PDF" pass; the test is a substring match on the extension, not
            // an equality check.
            if (!Path.GetExtension(filePath).ToLower().Contains("pdf"))
                throw new ArgumentNullException("Неверный файл для проверки. Файл не является pdf(filePath: " + filePath + ")");

            // Any failure from here on, such as an unreadable PDF or metadata that isn't
            // well-formed XML, is reported as false rather than thrown.
            try
            {
                PdfReader pdfReader = new PdfReader(filePath);

                if (pdfReader.Metadata != null)
                {
                    // Metadata holds the raw XMP packet bytes. Decoding can leave stray
                    // characters, such as a byte-order mark, ahead of the first tag, and
                    // RepairMetadata strips them before LoadXml sees the text.
                    string temp = Encoding.Default.GetString(pdfReader.Metadata);

                    temp = RepairMetadata(temp);

                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(temp);

                    XmlElement xRoot = xmlDoc.DocumentElement;

                    // IsPDFA searches the whole tree from the root. The reader is no longer needed
                    // once the metadata is a string, so it is disposed before returning.
                    bool isPdfA = IsPDFA(xRoot);
                    pdfReader.Dispose();

                    return isPdfA;
                }

                // A PDF without an XMP stream carries no pdfaid claim, so it counts as not PDF/A.
                pdfReader.Dispose();
                return false;
            }

            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Исправление метаданных для их корректной обработки
        /// </summary>
        /// <param name="metadata">Метаданные</param>
        /// <returns></returns>
        private static string RepairMetadata(string metadata)
        {
            while (!metadata.StartsWith("<"))
            {
                metadata = metadata.Substring(1);
            }

            return metadata;
        }

        /// <summary>
        /// Gathers every Description element at any depth and accepts the first one that declares
        /// the pdfaid prefix and has a part of "1" or "2". The prefix test matches any attribute
        /// whose local name is pdfaid, which is how xmlns:pdfaid="..." appears on rdf:Description.
        /// For example pdfaid:part="2" gives true, while "3" or a missing part (empty string)
        /// leaves result false.
        /// </summary>
        private static bool IsPDFA(XmlElement xnode)
        {
            bool result = false;

            List<XmlElement> descriptions = new List<XmlElement>(5);

            SearchNodesInXml(xnode, "Description", ref descriptions);

            foreach (XmlElement element in descriptions)
            {
                bool isPdfaIdExist = IsAttributeExistInXml(element, "pdfaid");

                if (isPdfaIdExist)
                {
                    string part = SearchInXml(element, "pdfaid:part");

                    if (part == "1" || part == "2")
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Looks only one level down. A direct child element whose qualified name equals
        /// searchedText (e.g. pdfaid:part) gives its InnerText and ends the child scan. A matching
        /// attribute on a child only ends that child's attribute loop, so a later child can replace
        /// its value. Returns "" when nothing matches, and names compare case-sensitively, unlike
        /// the other two helpers.
        /// </summary>
        private static string SearchInXml(XmlElement xnode, string searchedText)
        {
            string result = "";

            foreach (var node in xnode)
            {
                // Text nodes are skipped; other non-element nodes such as comments fail the cast
                // below and are passed over as well.
                if (node is XmlText)
                    continue;

                XmlElement element = node as XmlElement;

                if (element != null)
                {
                    if (element.Name == searchedText)
                    {
                        result = element.InnerText;
                        break;
                    }

                    foreach (var elementAttribute in element.Attributes)
                    {
                        XmlAttribute attribute = elementAttribute as XmlAttribute;

                        if (attribute != null)
                            if (attribute.Name == searchedText)
                            {
                                result = attribute.Value;
                                break;
                            }
                    }
                }
            }

            // Runs even after a child match, so pdfaid:part written as an attribute of the
            // Description itself overrides any value found among its children.
            foreach (var xNodeAttribute in xnode.Attributes)
            {
                XmlAttribute attribute = xNodeAttribute as XmlAttribute;

                if (attribute != null)
                    if (attribute.Name == searchedText)
                    {
                        result = attribute.Value;
                        break;
                    }
            }

            return result;
        }

        /// <summary>
        /// True when any attribute's local name equals searchedText, ignoring case. The prefix
        /// plays no part, so both pdfaid="..." and xmlns:pdfaid="..." match "pdfaid".
        /// </summary>
        private static bool IsAttributeExistInXml(XmlElement xnode, string searchedText)
        {
            bool result = false;

            foreach (var node in xnode.Attributes)
            {
                XmlAttribute attribute = node as XmlAttribute;

                if (attribute != null)
                {
                    if (attribute.LocalName.ToLower() == searchedText.ToLower())
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Depth-first in document order: an element is added before its descendants are searched,
        /// so nested matches are all collected. Names match by local name ignoring case, so
        /// rdf:Description is found for "Description". The list is filled through ref and also
        /// returned; IsPDFA uses only the filled list.
        /// </summary>
        private static List<XmlElement> SearchNodesInXml(XmlElement xnode, string searchedText, ref List<XmlElement> result)
        {
            // Lets a caller pass null and still get a list back through the ref parameter.
            if (result == null)
                result = new List<XmlElement>();

            foreach (var node in xnode)
            {
                if (node is XmlText)
                    continue;

                XmlElement element = node as XmlElement;

                if (element != null)
                {
                    if (element.LocalName.ToLower() == searchedText.ToLower())
                        result.Add(element);

                    // Recurses into every element, matched or not, so matches at any depth are
                    // found.
                    SearchNodesInXml(node as XmlElement, searchedText, ref result);
                }
            }

            return result;
        }

        /// <summary>
        /// Проверка расширения файла на возможность преобразования в PDF-A
        /// </summary>
        /// <param name="formates">Флаг, указывающий какие расширения файлов допускаются проверкой</param>
        /// <returns>True - расширение файла является подходящим, False - расширение файла не подходит</returns>
        public static bool IsExtensionSuitale(string extension, ConvertibleFormates formates)
        {
            // Expects the extension with its leading dot, as Path.GetExtension returns it, and
            // matching ignores case. The .doc and .docx extensions both need Docx, and .xls and
            // .xlsx both need Xlsx. For example, with formates = Pdf | Docx, ".DOCX" gives true
            // and ".txt" false. A null or unlisted extension gives false whatever the flags.
            if (extension == null)
                return false;

            switch (extension.ToLower())
            {
                case ".pdf":
                    if (formates.HasFlag(ConvertibleFormates.Pdf))
                        return true;
                    else
                        return false;
                case ".doc":
                case ".docx":
                    if (formates.HasFlag(ConvertibleFormates.Docx))
                        return true;
                    else
                        return false;
                case ".txt":
                    if (formates.HasFlag(ConvertibleFormates.Txt))
                        return true;
                    else
                        return false;
                case ".rtf":
                    if (formates.HasFlag(ConvertibleFormates.Rtf))
                        return true;
                    else
                        return false;
                case ".odt":
                    if (formates.HasFlag(ConvertibleFormates.Odt))
                        return true;
                    else
                        return false;
                case ".xls":
                case ".xlsx":
                    if (formates.HasFlag(ConvertibleFormates.Xlsx))
                        return true;
                    else
                        return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Преобразование файлов в формат PDF-A1 для дальнейшего просмотра
        /// </summary>
        public static string Convert(string filePath, string fileName, bool isHaveEds, List<TableEdsModel> edsModels)
        {
            // The output goes in the source file's directory. fileName comes without an extension:
            // ConvertPDF adds ".pdf" itself and the other paths get it here, so each path ends at
            // PDF-A_<fileName>.pdf in that directory.
            string extension = Path.GetExtension(filePath);
            string directoryToUnload = Path.GetDirectoryName(filePath);

            string pdfAFilePath;

            // Only .pdf, .xls and .xlsx are singled out. Every other extension, including ones
            // IsExtensionSuitale rejects, goes to the Word path.
            switch (extension.ToLower())
            {
                case ".pdf":
                    pdfAFilePath = ConvertPDF(filePath, fileName, directoryToUnload, isHaveEds, edsModels);
                    break;

                case ".xls":
                case ".xlsx":
                    pdfAFilePath = ConvertExcelDocument(filePath, fileName + ".pdf", directoryToUnload, isHaveEds, edsModels);
                    break;

                default:
                    pdfAFilePath = ConvertDocTxtRtfOdt(filePath, fileName + ".pdf", directoryToUnload, isHaveEds, edsModels);
                    break;
            }

            return pdfAFilePath;
        }

        /// <summary>
        /// Преоразование PDF документов в формат PDF-A1 с использованием Itxt Sharp
        /// </summary>
        private static string ConvertPDF(string filePath, string fileName, string directoryToUnload, bool isHaveEds, List<TableEdsModel> edsModels)
        {
            // E.g. fileName "report" gives PDF-A_report.pdf in directoryToUnload; FileMode.Create
            // overwrites an existing file of that name.
            string resultFilePath = Path.Combine(directoryToUnload, "PDF-A_" + fileName + ".pdf");

            Document document = new Document();
            // The writer holds what is added to PDF/A-1b rules, and CreateXmpMetadata gives the
            // output an XMP packet carrying the pdfaid claim that IsPdfA1A2 looks for.
            PdfAWriter writer = PdfAWriter.GetInstance(document, new FileStream(resultFilePath, FileMode.Create), PdfAConformanceLevel.PDF_A_1B);
            document.AddAuthor("Author");
            document.AddSubject("Subject");
            document.AddLanguage("nl-nl");
            document.AddCreationDate();
            writer.SetTagged();

            writer.CreateXmpMetadata();
            // 9 is the top of the zlib 0–9 scale, giving the smallest streams at the slowest
            // write.
            writer.CompressionLevel = 9;

            document.Open();

            PdfReader reader = null;
            PdfReader tableReader = null;
            PdfContentByte cb = writer.DirectContent;
            PdfImportedPage page;
            int pagesCount;

            //Если у документа есть электронные подписи
            if (isHaveEds)
            {
                //Записываем информацию о ЭП на NN первых страниц документа
                string table = CreatePdfTableWithEdsInfo(directoryToUnload, edsModels);
                tableReader = new PdfReader(table);
                pagesCount = tableReader.NumberOfPages;

                // Open has already started the first page, so only the later table pages call
                // NewPage. Table pages keep the document's default size, since no SetPageSize is
                // made before them.
                for (int i = 0; i < pagesCount; i++)
                {
                    if (i != 0)
                        document.NewPage();

                    // Imported page numbers start at 1, hence i + 1.
                    page = writer.GetImportedPage(tableReader, i + 1);
                    cb.AddTemplate(page, 0, 0);
                }
            }

            reader = new PdfReader(filePath);
            pagesCount = reader.NumberOfPages;

            //Записываем исходный документ после NN первых страниц
            for (int i = 0; i < pagesCount; i++)
            {
                page = writer.GetImportedPage(reader, i + 1);

                // SetPageSize only applies to the page that the next NewPage starts, which is why
                // each branch sets the size first. Source pages are drawn unscaled at the
                // lower-left corner.
                if (page.Rotation == 0)
                {
                    // Unrotated pages keep their shape: one taller than wide, e.g. 595×842, goes
                    // on portrait A4, and any other goes on landscape A4.
                    if (page.Height > page.Width)
                    {
                        document.SetPageSize(PageSize.A4);
                        document.NewPage();
                        cb.AddTemplate(page, 0, 0);
                    }
                    else
                    {
                        document.SetPageSize(PageSize.A4.Rotate());
                        document.NewPage();
                        cb.AddTemplate(page, 0, 0);
                    }
                }
                else
                {
                    document.SetPageSize(PageSize.A4);
                    document.NewPage();
                    // Any non-zero Rotation takes this branch. The matrix maps (x, y) to (y, width
                    // − x), turning the content a quarter turn clockwise and lifting it by width
                    // so it stays on the page: (0, 0) lands at (0, width) and (width, 0) at the
                    // origin.
                    cb.AddTemplate(page, 0f, -1f, 1f, 0f, 0, page.Width);
                }
            }

            // Imported pages are copied from their readers when the writer finishes, so both
            // readers are closed only after the document and writer.
            document.Close();
            writer.Close();

            if (reader != null)
                reader.Close();

            if (tableReader != null)
                tableReader.Close();

            return resultFilePath;
        }

        /// <summary>
        /// Both branches end at PDF-A_&lt;resultFileName&gt;. With signatures, Word writes a plain
        /// PDF under resultFileName and UnitePdfDocuments puts the table pages ahead of it in the
        /// prefixed PDF/A file. Without signatures, Word exports straight to the prefixed name with
        /// its PDF/A option on.
        /// </summary>
        private static string ConvertDocTxtRtfOdt(string filePath, string resultFileName, string directoryToUnload, bool isHaveEds, List<TableEdsModel> edsModels)
        {
            string savedDocumentPath;

            if (isHaveEds)
            {
                string table = CreatePdfTableWithEdsInfo(directoryToUnload, edsModels);
                string converted = ConvertWordDocument(filePath, resultFileName, directoryToUnload, false);

                savedDocumentPath = UnitePdfDocuments(table, converted, directoryToUnload, resultFileName);
            }
            else
            {
                savedDocumentPath = ConvertWordDocument(filePath, resultFileName, directoryToUnload, true);
            }

            return savedDocumentPath;
        }

        /// <summary>
        /// With signatures, the plain Excel export is merged after the table pages by
        /// UnitePdfDocuments. Otherwise, e.g. with resultFileName "book.pdf", ConvertExcel writes
        /// book.pdf, and ConvertPDF then gets "book" and writes PDF-A_book.pdf.
        /// </summary>
        private static string ConvertExcelDocument(string filePath, string resultFileName, string directoryToUnload, bool isHaveEds, List<TableEdsModel> edsModels)
        {
            string savedDocumentPath;

            if (isHaveEds)
            {
                string table = CreatePdfTableWithEdsInfo(directoryToUnload, edsModels);
                string converted = ConvertExcel(filePath, resultFileName, directoryToUnload, false);

                savedDocumentPath = UnitePdfDocuments(table, converted, directoryToUnload, resultFileName);
            }
            else
            {
                // Excel writes only a plain PDF, so ConvertPDF makes the PDF/A file from it.
                savedDocumentPath = ConvertPDF(ConvertExcel(filePath, resultFileName, directoryToUnload, false), Path.GetFileNameWithoutExtension(resultFileName), directoryToUnload, false, edsModels);
            }

            return savedDocumentPath;
        }

        /// <summary>
        /// Starts a hidden Word, opens the file and runs the export on a separate task, so this
        /// thread can give up after timer.Interval. On success the document is closed without
        /// saving and Word quits. The returned path has the PDF-A_ prefix only when saveAsPdfA is
        /// set.
        /// </summary>
        private static string ConvertWordDocument(string filePath, string resultFileName, string directoryToUnload, bool saveAsPdfA)
        {
            string resultFilePath = "";

            if (saveAsPdfA)
                resultFilePath = Path.Combine(directoryToUnload, "PDF-A_" + resultFileName);
            else
                resultFilePath = Path.Combine(directoryToUnload, resultFileName);

            object missing = System.Reflection.Missing.Value;
            Microsoft.Office.Interop.Word.Application word = null;
            Microsoft.Office.Interop.Word.Document document = null;

            word = new Microsoft.Office.Interop.Word.Application();
            // Taken right after Word starts; KILL orders the running winword processes by their
            // start time relative to it.
            DateTime timeStamp = System.DateTime.Now;

            word.Visible = false;
            Microsoft.Office.Interop.Word.Documents documents = word.Documents;

            try
            {
                // If the file can't be opened, Word is quit before the exception is rethrown, so
                // the hidden instance doesn't keep running.
                document = documents.Open(filePath);
            }
            catch
            {
                word.Quit(false, ref missing, ref missing);
                throw;
            }

            CancellationTokenSource source;
            CancellationToken token;

            source = new CancellationTokenSource();
            token = source.Token;

            timer.Start();

            try
            {
                // Set on the task's thread and read after the wait; it decides whether the export
                // counts as finished in time.
                bool taskCompleted = false;

                // Cancellation is cooperative and the lambda never checks the token, so cancelling
                // cannot stop an export that is already running; the Office process is killed
                // instead.
                Task saveTask = new Task(() =>
                {
                    SaveWordDocument(document, saveAsPdfA, resultFilePath);
                    taskCompleted = true;
                    timer.Stop();
                }, token);

                saveTask.Start();

                // Waits until this export finishes or the ten minutes elapse; an error raised by
                // the export is rethrown here.
                saveTask.Wait(TimeSpan.FromMilliseconds(timer.Interval));

                // Timeout: document and word are nulled first, so the catch below, which receives
                // the timeout exception thrown here, skips Quit on the instance that KILL ends.
                if (!taskCompleted)
                {
                    source.Cancel();
                    document = null;
                    word = null;
                    KILL(timeStamp, "winword");

                    throw new Exception("Произошла ошибка таймаута при преобразовании файла");
                }
            }

            catch (Exception e)
            {
                if (word != null)
                    word.Quit(false, ref missing, ref missing);
                // An export error reaches Wait wrapped in an AggregateException, and its inner
                // exception is thrown so callers see the Office error itself. Quit(false) closes
                // Word without prompting to save.
                throw e is AggregateException ae ? ae.InnerException : e;
            }

            // Success path: close without saving, then quit; the references are cleared
            // afterwards.
            if (document != null)
            {
                document.Close(false, ref missing, ref missing);
            }

            document = null;

            if (word != null)
            {
                word.Quit(false, ref missing, ref missing);
            }

            word = null;

            return resultFilePath;
        }

        /// <summary>
        /// Mirrors ConvertWordDocument for Excel. It opens a hidden instance with alerts off, runs
        /// the export on a task bounded by timer.Interval, kills the newest excel process on
        /// timeout, and closes without saving on success.
        /// </summary>
        private static string ConvertExcel(string filePath, string resultFileName, string directoryToUnload, bool saveAsPdfA)
        {
            string resultFilePath = "";

            if (saveAsPdfA)
                resultFilePath = Path.Combine(directoryToUnload, "PDF-A_" + resultFileName);
            else
                resultFilePath = Path.Combine(directoryToUnload, resultFileName);

            object missing = System.Reflection.Missing.Value;
            Microsoft.Office.Interop.Excel.Application excel = null;
            Microsoft.Office.Interop.Excel.Workbook workbook = null;

            excel = new Microsoft.Office.Interop.Excel.Application();
            DateTime timeStamp = System.DateTime.Now;

            excel.Visible = false;
            // With alerts off, Excel doesn't stop on dialogs, which would otherwise hold the
            // export task until the timeout.
            excel.DisplayAlerts = false;
            excel.SheetsInNewWorkbook = 1;
            try
            {
                workbook = excel.Workbooks.Open(filePath);
            }
            catch
            {
                excel.Quit();
                throw;
            }

            CancellationTokenSource source = new CancellationTokenSource();
            CancellationToken token = source.Token;

            timer.Start();

            try
            {
                bool taskCompleted = false;

                Task saveTask = new Task(() =>
                {
                    SaveExcelDocument(workbook, saveAsPdfA, resultFilePath);
                    taskCompleted = true;
                    timer.Stop();
                }, token);

                saveTask.Start();

                saveTask.Wait(TimeSpan.FromMilliseconds(timer.Interval));

                if (!taskCompleted)
                {
                    source.Cancel();
                    workbook = null;
                    excel = null;
                    KILL(timeStamp, "excel");

                    throw new Exception("Произошла ошибка таймаута при преобразовании файла");
                }
            }

            catch (Exception e)
            {
                if (excel != null)
                    excel.Quit();
                // Same unwrapping as in ConvertWordDocument. After a timeout excel is null, so
                // Quit runs only for open or export errors.
                throw e is AggregateException ae ? ae.InnerException : e;
            }

            if (workbook != null)
                workbook.Close(false, Type.Missing, Type.Missing);

            workbook = null;

            if (excel != null)
                excel.Quit();

            excel = null;

            return resultFilePath;
        }

        /// <summary>
        /// The two calls differ only in the last flag before the extension pointer, UseISO19005_1:
        /// true asks Word for a PDF/A-1 file and false for a plain PDF. Both export the whole
        /// document's content for print, without opening it afterwards, with no document properties
        /// or bookmarks, IRM kept, structure tags on and bitmaps for missing fonts. From and To are
        /// 1 but only apply to a page range.
        /// </summary>
        private static void SaveWordDocument(Microsoft.Office.Interop.Word.Document document, bool saveAsPdfA, string resultFilePath)
        {
            object missing = Type.Missing;

            if (saveAsPdfA)
                document.ExportAsFixedFormat(resultFilePath, Microsoft.Office.Interop.Word.WdExportFormat.wdExportFormatPDF, false, Microsoft.Office.Interop.Word.WdExportOptimizeFor.wdExportOptimizeForPrint, Microsoft.Office.Interop.Word.WdExportRange.wdExportAllDocument, 1, 1, Microsoft.Office.Interop.Word.WdExportItem.wdExportDocumentContent, false, true, Microsoft.Office.Interop.Word.WdExportCreateBookmarks.wdExportCreateNoBookmarks, true, true, true, ref missing);
            else
                document.ExportAsFixedFormat(resultFilePath, Microsoft.Office.Interop.Word.WdExportFormat.wdExportFormatPDF, false, Microsoft.Office.Interop.Word.WdExportOptimizeFor.wdExportOptimizeForPrint, Microsoft.Office.Interop.Word.WdExportRange.wdExportAllDocument, 1, 1, Microsoft.Office.Interop.Word.WdExportItem.wdExportDocumentContent, false, true, Microsoft.Office.Interop.Word.WdExportCreateBookmarks.wdExportCreateNoBookmarks, true, true, false, ref missing);
        }

        /// <summary>
        /// Passes only the format type and path, so Excel's defaults decide the rest of the
        /// workbook export.
        /// </summary>
        private static void SaveExcelDocument(Microsoft.Office.Interop.Excel.Workbook document, bool saveAsPdfA, string resultFilePath)
        {
            if (saveAsPdfA)
                document.ExportAsFixedFormat(Microsoft.Office.Interop.Excel.XlFixedFormatType.xlTypePDF, resultFilePath);
            else
                document.ExportAsFixedFormat(Microsoft.Office.Interop.Excel.XlFixedFormatType.xlTypePDF, resultFilePath);
        }

        /// <summary>
        /// Builds the signature table report in directoryToUnload and returns the path of its PDF.
        /// The callers open that file with PdfReader and place its pages before the document's own.
        /// </summary>
        private static string CreatePdfTableWithEdsInfo(string directoryToUnload, List<TableEdsModel> edsModels)
        {
            EdsTableReport edsTable = new EdsTableReport(directoryToUnload);
            string path = edsTable.CreateReport(edsModels);

            return path;
        }

        /// <summary>
        /// Writes a PDF/A-1b file named PDF-A_ + resultFileName, which already ends in .pdf. The
        /// table pages come first at the default page size, then each converted page on a page of
        /// the size GetPageSize reports, drawn at the origin.
        /// </summary>
        private static string UnitePdfDocuments(string pathToPdfTable, string pathToConvertedWordDocument, string directoryToUnload, string resultFileName)
        {
            string resultFilePath = Path.Combine(directoryToUnload, "PDF-A_" + resultFileName);

            Document document = new Document();

            PdfAWriter writer = PdfAWriter.GetInstance(document, new FileStream(resultFilePath, FileMode.Create), PdfAConformanceLevel.PDF_A_1B);
            document.AddAuthor("Author");
            document.AddSubject("Subject");
            document.AddLanguage("nl-nl");
            document.AddCreationDate();
            writer.SetTagged();

            writer.CreateXmpMetadata();
            writer.CompressionLevel = 9;

            document.Open();

            PdfContentByte cb = writer.DirectContent;

            PdfReader table = new PdfReader(pathToPdfTable);
            PdfImportedPage page;

            int pagesCount = table.NumberOfPages;

            for (int i = 0; i < pagesCount; i++)
            {
                if (i != 0)
                    document.NewPage();

                page = writer.GetImportedPage(table, i + 1);
                cb.AddTemplate(page, 0, 0);
            }

            PdfReader converted = new PdfReader(pathToConvertedWordDocument);
            pagesCount = converted.NumberOfPages;

            for (int i = 0; i < pagesCount; i++)
            {
                page = writer.GetImportedPage(converted, i + 1);

                Rectangle sz = converted.GetPageSize(i + 1);
                // Set before NewPage so that the new page takes this size; e.g. a landscape sheet
                // of 842×595 gets a landscape page.
                document.SetPageSize(sz);

                document.NewPage();
                cb.AddTemplate(page, 0, 0);
            }

            document.Close();
            writer.Close();

            // As in ConvertPDF, the readers are closed only after the writer has finished copying
            // their pages.
            table.Close();
            converted.Close();

            return resultFilePath;
        }

        /// <summary>
        /// Убиваем процесс приложения Office
        /// </summary>
        /// <param name="timeStamp">Отметка времени</param>
        /// <param name="processName">Имя процесса</param>
        private static void KILL(DateTime timeStamp, string processName)
        {
            // GetProcessesByName takes the name without ".exe" and looks only at the local
            // machine.
            Process[] proc = Process.GetProcessesByName(processName);

            // Sorting by StartTime − timeStamp and taking the last element picks the process that
            // started latest. With winword instances started 5 s before and 1 s after timeStamp,
            // the one at +1 s is killed; with none running, nothing happens.
            var processId = proc.OrderBy(x => x.StartTime - timeStamp).LastOrDefault();

            if (processId != null)
                processId.Kill();
        }
    }
}
