/*
 * Generates case-inventory DOCX files with DocxReportGenerator.CreateFor_EDocOpis into a temporary
 * folder and reads them back with the Open XML SDK. The tests check the last table row and the
 * closing text. ReadTable joins the text of the body's top-level paragraphs and returns the cells
 * of one table as strings.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SolteTia.Reports;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SolteTia.Tests
{
    public class ReportsTests
    {
        /// <summary>
        /// Tables are counted with Descendants, so nested tables count too; index 1 is the second
        /// table. Paragraphs inside tables are not part of text.
        /// </summary>
        private static string[][] ReadTable(string path, int tableIndex, out string text)
        {
            using (var doc = WordprocessingDocument.Open(path, false))
            {
                var body = doc.MainDocumentPart.Document.Body;
                text = string.Join("\n", body.Elements<Paragraph>().Select(p => p.InnerText));
                // ElementAt throws if the body has fewer tables than tableIndex + 1.
                return body.Descendants<Table>().ElementAt(tableIndex).Elements<TableRow>()
                    .Select(r => r.Elements<TableCell>().Select(c => c.InnerText).ToArray()).ToArray();
            }
        }

        [Fact]
        public void CaseInventoryDocx_WritesCountsInWords_AndTheExpertCommissionBlock()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            // AddRow7 fills seven cells; AddRow, used for the second report, fills eight, with an
            // extra column before the note.
            var rows = new EDocInventoryV1ReportTable();
            rows.AddRow7(1, "01-01", "Приказы", "01.01.2024-31.12.2024", 10, 2048, "");
            var generator = new DocxReportGenerator(dir);

            // The count 1021 must appear both in digits and in Russian words, with cases numbered
            // 1 to 1021; the handed-over count 112 is written the same way.
            string permanent = generator.CreateFor_EDocOpis("ООО Архив", "Канцелярия", "Директор", "Иванов И.И.", new DateTime(2025, 1, 10),
                "7", "Приказы", 2024, 1021, 1, 1021, "Архивист", "Петрова А.А.", new DateTime(2025, 1, 9),
                "ЭПК", new DateTime(2025, 1, 5), "12", 112, "Делопроизводитель", "Сидоров С.С.", null,
                0, "Архивист", "Петрова А.А.", null, true, rows, true);

            var table = ReadTable(permanent, 1, out string text);
            Assert.Equal(new[] { "1", "01-01", "Приказы", "01.01.2024-31.12.2024", "10", "2048", "" }, table.Last());
            Assert.Contains("внесено 1021 (одна тысяча двадцать один) дел с № 1 по № 1021", text);
            Assert.Contains("Сдал 112 (сто двенадцать) дел", text);
            // With a received count of 0, the line keeps blank space where the number would go.
            Assert.Contains("Принял            дел", text);
            // The expert commission block appears in the report built with the true flags and not
            // in the one built with false.
            Assert.Contains("Протокол заседания ЭК", text);

            var timed = new EDocInventoryV1ReportTable();
            timed.AddRow(1, "02-01", "Переписка", "2024", 3, 100, 5, "прим.");
            string temporary = generator.CreateFor_EDocOpis("ООО Архив", "Канцелярия", "Директор", "Иванов И.И.", null,
                "8", "Переписка", 2024, 2, 1, 2, "Архивист", "Петрова А.А.", null,
                null, null, null, 0, null, null, null, 0, null, null, null, false, timed, false);
            table = ReadTable(temporary, 1, out text);
            Assert.Equal(new[] { "1", "02-01", "Переписка", "2024", "3", "100", "5", "прим." }, table.Last());
            // A count of 2 is written as "2 (два)".
            Assert.Contains("внесено 2 (два) дел", text);
            Assert.DoesNotContain("Протокол заседания ЭК", text);
            // The output folder is removed only if every assertion above passed.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void CaseInventoryDocx_WithNoCases_KeepsOnlyTheHeaderRow()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string path = new DocxReportGenerator(dir).CreateFor_EDocOpis("ООО Архив", "Канцелярия", "Директор", "Иванов И.И.", null,
                "8", "Переписка", 2024, 0, 0, 0, "Архивист", "Петрова А.А.", null,
                null, null, null, 0, null, null, null, 0, null, null, null, false, new EDocInventoryV1ReportTable(), false);
            // With an empty row table, only the header row remains.
            Assert.Single(ReadTable(path, 1, out _));
            Directory.Delete(dir, true);
        }
    }
}
