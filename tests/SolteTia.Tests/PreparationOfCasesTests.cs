using MELVILIA.AIS.App;
using MELVILIA.AIS.App.Logic;
using DocumentFormat.OpenXml.Packaging;
using Row = DocumentFormat.OpenXml.Spreadsheet.Row;
using Cell = DocumentFormat.OpenXml.Spreadsheet.Cell;
using Sheet = DocumentFormat.OpenXml.Spreadsheet.Sheet;
using iTextSharp.text;
using iTextSharp.text.pdf;
using SolteTia.Enums;
using SolteTia.Reports;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using Xunit;

namespace SolteTia.Tests
{
    // Tab 020: the file conversion, signature reading and document-list export that the preparation of cases runs
    public class PreparationOfCasesTests
    {
        private static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ipo-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string MakePdf(string dir, int pages)
        {
            var path = Path.Combine(dir, "source.pdf");
            using (var stream = new FileStream(path, FileMode.Create))
            {
                var doc = new Document(PageSize.A4);
                PdfWriter.GetInstance(doc, stream);
                doc.Open();
                for (int i = 0; i < pages; i++)
                {
                    if (i > 0) doc.NewPage();
                    doc.Add(new Paragraph("Page " + (i + 1)));
                }
                doc.Close();
            }
            return path;
        }

        [Fact]
        public void PdfIsConvertedToPdfA_WithTheSignatureTablePagesFirst()
        {
            var dir = NewDir();
            var source = MakePdf(dir, 2);
            Assert.False(PdfAHelper.IsPdfA1A2(source));

            var result = PdfAHelper.Convert(source, "act", true, new List<TableEdsModel> { new TableEdsModel("01.03.2024 10:00", "Иванов Иван Иванович") });

            Assert.Equal(Path.Combine(dir, "PDF-A_act.pdf"), result);
            Assert.True(PdfAHelper.IsPdfA1A2(result));
            var reader = new PdfReader(result);
            Assert.True(reader.NumberOfPages >= 3);
            reader.Close();
        }

        [Fact]
        public void ConvertibleFiles_FollowTheChosenFormats()
        {
            var formats = ConvertibleFormates.docx | ConvertibleFormates.xls;

            Assert.True(PdfAHelper.IsExtensionSuitale(".DOC", formats));
            Assert.True(PdfAHelper.IsExtensionSuitale(".xlsx", formats));
            Assert.False(PdfAHelper.IsExtensionSuitale(".pdf", formats));
            Assert.False(PdfAHelper.IsExtensionSuitale(null, formats));
        }

        [Fact]
        public void SignatureFile_IsReadForSignerCertificateAndSigningTime()
        {
            var dir = NewDir();
            var sig = Path.Combine(dir, "file.sig");
            File.WriteAllBytes(sig, SigningTests.SignDetached(new byte[] { 1, 2, 3 }));

            var info = SignUtils.GetSignInfoBySigFile(sig);
            Assert.Equal("1A2B3C", info.CertSerial);
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), info.SignTime);

            // (the signer's name is decoded by the platform's X500 parser, which differs under Mono)
            Assert.True(PkcsUtils.ExtractSignerInfoAndSigningTime(Convert.ToBase64String(File.ReadAllBytes(sig)), out _, out var signTime, out var err));
            Assert.Equal(info.SignTime, signTime);
            Assert.Null(err);

            Assert.False(PkcsUtils.ExtractSignerInfoAndSigningTime("bm90IGEgc2lnbmF0dXJl", out _, out _, out err));
            Assert.NotNull(err);
        }

        [Fact]
        public void SignatureFile_InBase64_IsConvertedToBinaryAndRecognised()
        {
            var dir = NewDir();
            var sig = Path.Combine(dir, "file.sig");
            var bytes = SigningTests.SignDetached(new byte[] { 1, 2, 3 }, new Pkcs9AttributeObject("1.2.840.113549.1.7.1", new byte[] { 0x04, 0x01, 0x00 }));
            File.WriteAllText(sig, "----- BEGIN PKCS7 SIGNED -----\r\n" + Convert.ToBase64String(bytes) + "\r\n----- END PKCS7 SIGNED -----");

            // as the program does: the text is cleaned to bare Base64 first
            SignUtils.CheckSigContentAndConvertToBase64(sig);
            Assert.Equal(Convert.ToBase64String(bytes), File.ReadAllText(sig));
            Assert.True(SignUtils.IsSigContainsPkcs7Data(sig));
            SignUtils.ConvertSigContentFromBase64String(sig);
            Assert.Equal(bytes, File.ReadAllBytes(sig));
        }

        [Fact]
        public void DocumentList_IsExportedToExcel_HeaderThenRows()
        {
            var path = Path.Combine(NewDir(), "docs.xlsx");
            var report = new ExcelReport(path, "Documents");
            report.AddHeaderForRc();
            report.AddRowRC("Входящий", 1, "12/3", "01.02.2024", "О поставке", "ООО Ромашка", "Общий", "Да", " ", 0, "", "");
            Assert.True(report.Close(false));

            using (var doc = SpreadsheetDocument.Open(path, false))
            {
                var rows = doc.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>().ToList();
                Assert.Equal(2, rows.Count);
                Assert.Equal("Documents", doc.WorkbookPart.Workbook.Descendants<Sheet>().Single().Name.Value);
                var cells = rows[1].Elements<Cell>().ToList();
                Assert.Equal("Входящий", cells[0].InnerText);
                Assert.Equal("1", cells[1].CellValue.Text);
                Assert.Equal("ООО Ромашка", cells[5].InnerText);
            }
        }
    }
}
