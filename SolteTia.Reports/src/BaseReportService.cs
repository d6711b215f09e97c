using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SolteTia.Reports
{
    public abstract class BaseReportService
    {
        private const string CONST_FONT = "Times New Roman";

        /// <summary>
        /// Сохняем ресурскный word-шаблон <paramref name="templateFileNameWithExt"/> во временный файл проги
        /// </summary>
        /// <param name="templateFileNameWithExt"> имя word-шаблона с расширением файла (например, 'InnerInventory.dotx</param>
        /// <param name="addGuid">если True, то в пути добавляется каталог с рандомным ГУИД-ом - для гарантии нового пути при каждом вызове метода</param>
        /// <returns> полный (локальный) путь до временного word-файла</returns>
        public static string ExtractTemplate(string templateFileNameWithExt, bool addGuid = false)
        {
            var tmpFile = Path.GetTempPath();
            if (addGuid)
            {
                // A fresh GUID folder gives each call its own path; without it, calls for the same
                // template overwrite one shared temp file.
                tmpFile = Path.Combine(tmpFile, Guid.NewGuid().ToString());
                Directory.CreateDirectory(tmpFile);
            }

            var currentAssembly = Assembly.GetExecutingAssembly();
            // The resource prefix is taken from the namespace of the first exported type, so
            // adding a public type in another namespace ahead of it changes the lookup name.
            var libNamespace = currentAssembly.ExportedTypes.First().Namespace;//SolteTia.Reports

            var tmpFilePath = Path.Combine(tmpFile, templateFileNameWithExt);
            var resStream = currentAssembly.GetManifestResourceStream(libNamespace + ".Templates." + templateFileNameWithExt);

            if (resStream == null)
            {
                throw new Exception("Ресурс " + templateFileNameWithExt + " не найден.");
            }

            using (var fs = File.Create(tmpFilePath))
            {
                // Rewinds the stream so the full template is copied even if it was read before.
                resStream.Seek(0L, SeekOrigin.Begin);
                resStream.CopyTo(fs);
                fs.Close();
            }
            resStream.Close();

            return tmpFilePath;
        }

        /// <summary>
        /// Получить закладки, отмеченные в word-шаблоне
        /// </summary>
        internal Dictionary<string, BookmarkStart> GetBookmarks(WordprocessingDocument doc)
        {
            var bookmarks = new Dictionary<string, BookmarkStart>();
            var docRoot = doc.MainDocumentPart.RootElement;

            // Duplicate bookmark names keep the last one found in document order.
            foreach (BookmarkStart item in docRoot.Descendants<BookmarkStart>())
                bookmarks[item.Name] = item;

            return bookmarks;
        }

        /// <summary>
        /// Замена закладок в word-шаблоне значениями из словаря
        /// </summary>
        internal void ReplaceBookmarksWithUserValues(Dictionary<string, BookmarkStart> docBookmarkStarts, Dictionary<string, string> userValues)
        {
            foreach (BookmarkStart bookmark in docBookmarkStarts.Values)
            {
                if (userValues.ContainsKey(bookmark.Name))
                {
                    var userBookmarkValue = userValues[bookmark.Name];
                    // The value goes into the first Run after the bookmark start; a bookmark with
                    // no following Run is skipped silently.
                    var bmContainer = bookmark.NextSibling<Run>();
                    if (bmContainer != null)
                    {
                        // Assumes that Run contains a Text element; a Run without one throws here.
                        var bmRunText = bmContainer.GetFirstChild<Text>();
                        bmRunText.Text = userBookmarkValue;
                    }
                }
            }
        }

        /// <summary>
        /// Заполнение таблицы в шаблоне
        /// </summary>
        /// <param name="docTable">объект таблицы из шаблона</param>
        /// <param name="container">объект, содержащий в себе строки таблицы</param>
        internal void FillTable(Table docTable, ITableRowsContainer container)
        {
            TableRow tblRowSample = null;
            foreach (var ch1 in container.Rows)
            {
                if (tblRowSample == null)
                    tblRowSample = docTable.ChildElements.LastOrDefault() as TableRow;

                var clonedRow = tblRowSample.CloneNode(true);
                // Cell values map to cells by position, so a row with more values than the sample
                // row has cells fails on the index.
                for (var i = 0; i < ch1.CellsValues.Count; i++)
                {
                    var runFonts1 = new RunFonts() { Ascii = CONST_FONT, HighAnsi = CONST_FONT, EastAsia = CONST_FONT, ComplexScript = CONST_FONT };
                    var runProperties1 = new RunProperties();
                    runProperties1.Append(runFonts1);
                    // FontSize is in half-points, so "26" gives 13 pt text.
                    runProperties1.Append(new FontSize() { Val = "26" });
                    var run1 = new Run();
                    run1.Append(runProperties1);
                    run1.Append(new Text(ch1.CellsValues[i]));

                    var cell = clonedRow.ChildElements[i] as TableCell;
                    // Text is appended to the first paragraph of the cell, after any content
                    // already in the sample cell.
                    var paragraph = cell.Elements<Paragraph>().First();
                    paragraph.Append(run1);
                }
                docTable.Append(clonedRow);
            }
            // With no rows the sample is still null, so it is looked up here and the sample row
            // is removed all the same.
            if (tblRowSample == null)
                tblRowSample = docTable.ChildElements.LastOrDefault() as TableRow;
            tblRowSample?.Remove();
        }

        /// <summary>
        /// Сохранение документа во временный каталог
        /// <remarks> Также убирается прикрепленный шаблон к отчету</remarks>
        /// </summary>
        /// <param name="savePath">куда сохранять итоговый отчет (по полному пути вплоть до имени файла и расширения включительно)</param>
        internal void SaveAndClose(WordprocessingDocument doc, string savePath)
        {
            //проблема: прикрепленный шаблон по умолчанию может не открываться (зависит от политики безопасности - и не всегда это сообщение)
            var attachedDefTemplate1 = doc.MainDocumentPart.DocumentSettingsPart.Settings.GetFirstChild<AttachedTemplate>();
            // The attached template is removed so the saved report opens without trying to reach
            // that template.
            doc.MainDocumentPart.DocumentSettingsPart.Settings.RemoveChild(attachedDefTemplate1);

            //сохраняем
            doc.SaveAs(savePath).Close();
        }
    }
}
