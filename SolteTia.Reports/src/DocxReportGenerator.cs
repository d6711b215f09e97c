/*
 * Builds Word reports from .dotx templates embedded in the assembly, using the helpers of
 * BaseReportService in a fixed order. ExtractTemplate writes the template to the temp folder, and
 * CreateFromTemplate opens a document from it. GetBookmarks collects bookmarks by name, and
 * ReplaceBookmarksWithUserValues writes dictionary values into the run after each bookmark.
 * FillTable appends rows cloned from the table's last row, and SaveAndClose drops the attached
 * template and saves to the folder given in the constructor. Each public method returns the full
 * path of the saved file.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SolteTia.Extensions;
using System;
using System.IO;
using System.Linq;

namespace SolteTia.Reports
{
    public sealed class DocxReportGenerator : BaseReportService
    {
        /// <summary>
        /// Место сохранения полученного отчета
        /// </summary>
        private readonly string _saveLocation;

        /// <summary>
        /// Объявить "DocxReportGenerator"
        /// </summary>
        /// <param name="saveDirectory">место сохранения полученного отчета</param>
        public DocxReportGenerator(string saveDirectory)
        {
            // Makes sure the output folder exists so SaveAs later has a folder to write into.
            if (!Directory.Exists(saveDirectory)) Directory.CreateDirectory(saveDirectory);
            _saveLocation = saveDirectory;
        }

        /// <summary>
        /// Сгенерировать Word-отчет для Внутренней описи документов
        /// </summary>
        /// <param name="fileName">Сохраняемый файл</param>
        public string CreateFor_InnerInventory(string fileName, string docNumer, int docsCount, int filesCount, decimal filesSizes, string creatorDuty, string creatorFio, DateTime rDate, ITableRowsContainer tableData)
        {
            var tmplName = "InnerInventory";
            var templatePath = ExtractTemplate(tmplName + ".dotx", false);
            // With addGuid false the template goes straight into the temp folder and replaces any
            // earlier copy there. The output, by contrast, gets a new GUID name with a .bin
            // extension, so each call writes its own file.
            var savePath = Path.Combine(_saveLocation, Guid.NewGuid().ToString() + ".bin");
            using (WordprocessingDocument wordprocessingDocument = WordprocessingDocument.CreateFromTemplate(templatePath))
            {
                var bookmarks = GetBookmarks(wordprocessingDocument);
                // Keys must match bookmark names in the template. Keys the template lacks are
                // ignored, and template bookmarks with no key keep their text. Numbers and the
                // date are formatted with the current culture.
                var bookUserValues = new System.Collections.Generic.Dictionary<string, string>()
                {
                    {"eDocNum",  docNumer + "  " },
                    {"dCount",  docsCount.ToString() },
                    {"fCount",  filesCount.ToString() },
                    {"fSizes",  filesSizes.ToString() },
                    {"duty",  creatorDuty },
                    {"fio",  creatorFio },
                    {"date",  rDate.ToShortDateString() }
                };
                ReplaceBookmarksWithUserValues(bookmarks, bookUserValues);

                var docBody = wordprocessingDocument.MainDocumentPart.Document.Body;
                // First() throws InvalidOperationException if the template has no table; FillTable
                // uses the table's last row as the row to copy.
                var docTable = docBody.Descendants<Table>().First();
                FillTable(docTable, tableData);

                // Saves inside the using block, while the document is still open; the using then
                // disposes it.
                SaveAndClose(wordprocessingDocument, savePath);
            }

            return savePath;
        }


        /// <summary>
        /// Сгенерировать Word-отчет для описи электронных дел
        /// </summary>
        public string CreateFor_EDocOpis(string headOrgTitle, string headDepTitle, string headBossDuty, string headBossFio, DateTime? headApproveDate,
                    string opisNumber, string deloCat, int yearZa, int vnesenoCount, int deloNumFrom, int deloNumTo,
                    string dutyCreator, string fioCreator, DateTime? dateCreator,
                    string protoDep, DateTime? n1, string n2,
                    int giveCount, string giveDuty, string giveFio, DateTime? giveDate,
                    int takeCount, string takeDuty, string takeFio, DateTime? takeDate,
                    bool isHaveEK, ITableRowsContainer tableData, bool isPermanentStorage)
        {
            string tmplName = "";
            if (isPermanentStorage)
                tmplName = "EDocInventoryPermanent";
            else
                tmplName = "EDocInventory";

            var templatePath = ExtractTemplate(tmplName + ".dotx", false);
            // The file name carries the current time down to the second in the pattern yy-MM-dd
            // HH-mm-ss, with .docx as its extension.
            var savePath = Path.Combine(_saveLocation, string.Format("Опись электронных дел {0:yy-MM-dd HH-mm-ss}.docx", DateTime.Now));

            using (WordprocessingDocument wordprocessingDocument = WordprocessingDocument.CreateFromTemplate(templatePath))
            {
                var bookmarks = GetBookmarks(wordprocessingDocument);

                // Empty nullable dates and null strings become empty text. A missing creator date
                // becomes today. A zero give or take count becomes a run of spaces instead of "0
                // (…)".
                var bookUserValues = new System.Collections.Generic.Dictionary<string, string>()
                {
                    {"orgTitle", headOrgTitle },
                    {"depTitle", headDepTitle },
                    {"bossDuty", headBossDuty },
                    {"bossFio",  headBossFio },
                    {"repDate",  !headApproveDate.HasValue ? "" : headApproveDate.Value.ToShortDateString() },
                    {"opisNumber",  opisNumber },
                    {"deloCat",  deloCat },
                    {"dateZa",  yearZa.ToString() },
                    {"vnesenoCount",  vnesenoCount.ToString() + " (" + vnesenoCount.IntToRuString() + ") " },
                    {"dFrom",  deloNumFrom.ToString() },
                    {"dTo",  deloNumTo.ToString() },
                    {"dutyFioPosition",  dutyCreator ?? "" },
                    {"dutyFioCreator",  fioCreator ?? "" },
                    {"dateCreator",  !dateCreator.HasValue ? DateTime.Now.ToShortDateString() : dateCreator.Value.ToShortDateString() },
                    {"giveCount",  (giveCount == 0 ? "           " : giveCount.ToString() + " (" + giveCount.IntToRuString() + ") ") },
                    {"giveDutyFio",  giveFio ?? "" },
                    {"giveDutyPosition",  giveDuty ?? "" },
                    {"giveDate",  !giveDate.HasValue ? "" : giveDate.Value.ToShortDateString() },
                    {"takeCount",  (takeCount == 0 ? "           " : takeCount.ToString() + " (" + takeCount.IntToRuString() + ") ") },
                    {"takeDutyPosition",  takeDuty ?? "" },
                    {"takeDutyFio",  takeFio ?? "" },
                    {"takeDate",  !takeDate.HasValue ? "" : takeDate.Value.ToShortDateString() }
                };

                ReplaceBookmarksWithUserValues(bookmarks, bookUserValues);

                if (isHaveEK)
                {
                    if (bookmarks.ContainsKey("ek"))
                    {
                        // The approval block is built from new runs placed after the run that
                        // follows the "ek" bookmark; with no such bookmark or run, nothing is
                        // added.
                        var bmContainer = bookmarks["ek"].NextSibling<Run>();
                        if (bmContainer != null)
                        {
                            // With no date, ten spaces stand in its place, followed by " № " and
                            // n2.
                            var n3Text = new Text((!n1.HasValue ? "          " : n1.Value.ToShortDateString()) + " № " + n2);
                            var n3Run = new Run(n3Text);
                            var n4Text = new Text(protoDep ?? "");

                            var n4Run = new Run(n4Text);
                            var n5Text = new Text("Протокол заседания ЭК");
                            var n5Run = new Run(n5Text);
                            var n6Text1 = new Text("СОГЛАСОВАНО <**>");
                            var n6Run1 = new Run(n6Text1);


                            // Each InsertAfterSelf puts its element directly after bmContainer, so
                            // the last call comes first. The result is: break, "СОГЛАСОВАНО <**>",
                            // break, "Протокол заседания ЭК", break, protoDep, break, date and
                            // number, break.
                            bmContainer.InsertAfterSelf(new Break());
                            bmContainer.InsertAfterSelf(n3Run);
                            bmContainer.InsertAfterSelf(new Break());
                            bmContainer.InsertAfterSelf(n4Run);
                            bmContainer.InsertAfterSelf(new Break());
                            bmContainer.InsertAfterSelf(n5Run);
                            bmContainer.InsertAfterSelf(new Break());
                            bmContainer.InsertAfterSelf(n6Run1);
                            bmContainer.InsertAfterSelf(new Break());

                        }
                    }
                }

                var docBody = wordprocessingDocument.MainDocumentPart.Document.Body;
                // The second table in the body is the one filled. With fewer than two tables,
                // FirstOrDefault yields null, and null is what FillTable gets.
                var docTable = docBody.Descendants<Table>().Skip(1).FirstOrDefault();
                FillTable(docTable, tableData);

                SaveAndClose(wordprocessingDocument, savePath);
            }

            return savePath;
        }


    }
}
