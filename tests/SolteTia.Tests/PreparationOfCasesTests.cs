/*
 * Exercises the case-preparation helpers on files written to fresh temporary folders. PDFs built
 * with iTextSharp go through PdfAHelper's conversion and are inspected page by page. Detached CMS
 * signatures made with an embedded test certificate are read back through SignUtils and PkcsUtils.
 * An ExcelReport is written and reopened with the Open XML SDK. NewDir and MakePdf supply the
 * inputs, SignDetached supplies signature bytes to both signature tests, and PageContent reads
 * what the converter drew on each output page.
 */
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
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace SolteTia.Tests
{
    // Tab 020: the file conversion, signature reading and document-list export that the preparation of cases runs
    public class PreparationOfCasesTests
    {
        /// <summary>
        /// Returns a new folder under the system temp path, named with a GUID in "N" form (32 hex
        /// digits, no hyphens). Every test that writes files gets its own folder, so fixed output
        /// names such as PDF-A_act.pdf cannot collide between tests running in parallel.
        /// </summary>
        private static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "ipo-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes source.pdf with the given number of A4 pages, each holding the text "Page n"
        /// counted from 1. PageContent later looks for these strings in the converted output.
        /// </summary>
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
                    // The first page exists once the document is open, so a break is added only
                    // between pages; for pages = 2 the loop adds one break.
                    if (i > 0) doc.NewPage();
                    doc.Add(new Paragraph("Page " + (i + 1)));
                }
                // Close writes the rest of the PDF through the writer, so it must run before the
                // using block disposes the FileStream.
                doc.Close();
            }
            return path;
        }

        [Fact]
        public void PdfIsConvertedToPdfA_WithTheSignatureTablePagesFirst()
        {
            var dir = NewDir();
            var source = MakePdf(dir, 2);
            // The source is a plain PDF, so the check is false before conversion and must turn
            // true afterwards.
            Assert.False(PdfAHelper.IsPdfA1A2(source));

            var result = PdfAHelper.Convert(source, "act", true, new List<TableEdsModel> { new TableEdsModel("01.03.2024 10:00", "Иванов Иван Иванович") });

            // The output sits next to the source and is named "PDF-A_" plus the second argument
            // passed to Convert.
            Assert.Equal(Path.Combine(dir, "PDF-A_act.pdf"), result);
            Assert.True(PdfAHelper.IsPdfA1A2(result));
            var reader = new PdfReader(result);
            int pages = reader.NumberOfPages;
            // The test asks for at least 3 pages rather than exactly 3, so the signature table may
            // span several pages. For that reason the two source pages are located from the end,
            // at pages - 1 and pages.
            Assert.True(pages >= 3);
            // Literal text in a content stream is written inside parentheses, so "(Page " matches
            // only drawn source text. Its absence on page 1 shows that the signature table comes
            // first.
            Assert.DoesNotContain("(Page ", PageContent(reader, 1));
            Assert.Contains("(Page 1)", PageContent(reader, pages - 1));
            Assert.Contains("(Page 2)", PageContent(reader, pages));
            // Closing the reader releases its hold on the output file.
            reader.Close();
        }

        [Fact]
        public void PdfA_ReplacesALongerEarlierOutputWhole()
        {
            var dir = NewDir();
            var source = MakePdf(dir, 1);
            // An earlier output of 1,000,000 zero bytes sits at the target path and is far longer
            // than the converted one-page PDF. If Convert overwrote it without truncating, zero
            // bytes would trail the new PDF.
            File.WriteAllBytes(Path.Combine(dir, "PDF-A_act.pdf"), new byte[1000000]);

            var result = PdfAHelper.Convert(source, "act", false, new List<TableEdsModel>());

            // ASCII decoding keeps one character per byte. TrimEnd strips only whitespace, such as
            // a final newline, and not NUL characters, so any leftover zero bytes would stop the
            // text from ending in %%EOF.
            Assert.EndsWith("%%EOF", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(result)).TrimEnd());
        }

        /// <summary>The content of the page that ConvertPDF drew there (imported pages are form XObjects)</summary>
        private static string PageContent(PdfReader reader, int page)
        {
            var content = new System.Text.StringBuilder();
            // GetPdfObject resolves the indirect reference at each step: first the page's
            // /Resources dictionary, then its /XObject subdictionary.
            var xobjects = (PdfDictionary)PdfReader.GetPdfObject(((PdfDictionary)PdfReader.GetPdfObject(reader.GetPageN(page).Get(PdfName.Resources))).Get(PdfName.Xobject));
            // GetStreamBytes decodes each form's stream filters. The decoded bytes of all forms on
            // the page are appended in key order, so the string can be searched for drawn text.
            foreach (PdfName name in xobjects.Keys)
                content.Append(System.Text.Encoding.ASCII.GetString(PdfReader.GetStreamBytes((PrStream)PdfReader.GetPdfObject(xobjects.Get(name)))));
            return content.ToString();
        }

        [Fact]
        public void ConvertibleFiles_FollowTheChosenFormats()
        {
            // The formats are bit flags combined with OR; each extension check tests against this
            // set.
            var formats = ConvertibleFormates.docx | ConvertibleFormates.xls;

            // An upper-case ".DOC" is accepted under the docx flag, and ".xlsx" is accepted under
            // the xls flag.
            Assert.True(PdfAHelper.IsExtensionSuitale(".DOC", formats));
            Assert.True(PdfAHelper.IsExtensionSuitale(".xlsx", formats));
            Assert.False(PdfAHelper.IsExtensionSuitale(".pdf", formats));
            // A null extension yields false rather than an exception.
            Assert.False(PdfAHelper.IsExtensionSuitale(null, formats));
        }

        // Self-signed RSA test certificate "CN=Иванов Иван Иванович, SN=Иванов, G=Иван Иванович, O=ООО Архив", serial 1A2B3C, with its key (password "test")
        private const string TestPfx = "MIIG8QIBAzCCBrcGCSqGSIb3DQEHAaCCBqgEggakMIIGoDCCA58GCSqGSIb3DQEHBqCCA5AwggOMAgEAMIIDhQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMwDgQI8TCantQGQCwCAggAgIIDWP1qupYTAh8gCy3IQM8+rvnFJ0JeKkrEuTk3QJ8PWsWkHvh41nwWxt7NBkVHQnTa/7OsdkCLoTNjc4gFBDTu6/3H2TnZYuXsrrgbpz9m8pambRfJlFCuYm3Xl4yV835+hHqY3yBA6JfKDd6ldbBEvu6xSD1A5wCKyegDNtQSMr0sQVOVBMSZsxC8bT1DoKK0WUbe8LCFi/NGk83UXgqwplX6MQl2uLYdbzWpa+1GAPEIoRR22TJN1T4RO8Sql+4qoK3cpY+4jmouq7/vKfRgjpvSiAn7j/3tBCPllAiqe1RH2h0ZqUir3g8WhEATwnk4+q8yUdrq7J7UhqlQkChW4QhwDvmF9VsJSJ5VAUX24JLk1RLQG1OxacKlQ9KLeqO1jmSIjXEm0TdR+cIWAKC68tvhjHIL9CW+fWcjQ21BAiV4sx+oI7i1t1gLEDRhdUs9gx6wcSr+Ckvf9V+fRnTESmMrCnPOHMpm3Rg0BGZKOKuAjb9sl/9jHTAyzwc6FBPFQrBka4YtVLH0chjkx5N6D+YlZn/93fRxYTRQ6K0o3kqnAAbGSs+PrySd/mxrM4Ycz20l0AeNrEMxKBjZVB031HgAkYObAOODVCj310P4GFQuIFuJk0/7s2w9hvFxOXgvZehWYB0PMdBJEvu4kI7Kx4IlsgcQNfuOxZOxFA0YLWvyZfnxhMRbPOymTx1KqUDIZ+YvMbgXjFGr07Yg0dCO7QZV30ZcPkArnEbCYMK+doR1VSHdJXsAtKeStHEx+c/aq+tLZdd9ZKnJOscmDQWDdzx0tw+JVhGg7yxd29WIFkobAJD8x+ezgUOCPGjcAM2YKo1g/BY79ewc77SGKLDzg+rej+q2ZQUbUWiuLCRmHkfkZLtu8UnjG4YjpLXANFTRkV7Y+IBgovEeLT+b/Qsjw56MnhWZlLh0OFy2s1lJPZLBCPz0D6dDqAgEQ50dwvbNQf2GNGms++R7RaXs3Rijo91Xfb+XEV+kFHRmvIU0paDx8RMvJ59MswUe14jnrj/RNHiV4o7L5Ihq16LZic9x3DX2CP/O4GwvcopEb2iw3qBih0yz3uuEBiXYwcJ8+RvJYGEBqq1VngstkAxRxigOERsL5jPxCdjEB6dIzyTUpA5qDUMvLmAfuGkwggL5BgkqhkiG9w0BBwGgggLqBIIC5jCCAuIwggLeBgsqhkiG9w0BDAoBAqCCAqYwggKiMBwGCiqGSIb3DQEMAQMwDgQIdrzAWtMrMqMCAggABIICgAagANKZFTBkU3/oh8xFeH4uYHyfdeo3tEb2/x/bgER5+5Xcbd+Ya3JM+FCdb0+n3w2IYEVtE5kLRsYZ5DZiFkJoi5qjV3BMMXap4P/m1kG71/b/iaHhzo0JF4O93Y9Gkdk9sPCLSp2vK1hDP8vyT/2G+jKh+yyDiI+jvPLzPvxzu78VNhVQpiynwzulW15GSonRKKWYnXeZEopDGchdNerwj9I8upqA5PqoPGg4yuQ/LNc26paXYyguSWgZfc9Y8iPn6WiWbMLRgo0yikW44ifrppzP0/l6SqsFPN3aFtSolULv2Ey68/1cOKdicy63Ly4P2yOtC+MFQNXdoN4GgEbS408/5cnD8byDMFs3mxGKmwMASgSINP4cFypU5To8/R+ing72ii7t5lxuqKMFCWeaLEdcZo17XMNwqzDV9MOi154A+p2KFjKlGv99/FD8H8OuWeVG8OQHEEbP0v2GBS+HmbYXn8Qtb4SAgn6+EPMjy6AT82K2aYr5OWAoJQkPrr0T/DvNehq9pPTOQi6DSCn457jNsmg1wQWMEFOf40IAlPaLUf7eg35z1ML+UfKxGrC7MWaFGOK+2y5guf8DmSA8w4EnZYwqsuZAgay0SKNSrLMQ/CWq++AZadt4YHHA7TR7MSrxWUpFsERl9Jroarl4AYPDq724Syf6ju5/6Q6xE6QljuqFFEyX5+Zpzg15Cfzg8Rf/uy4WImEF6XVmDAw91G4u+x5GDILrJG4pKVY6FyWvaRC7y+2YNY/EOeJrtct2qicx3loIuUF4RFl8f9dzURECofjSoPTANP6wRks47VbvOL1V50vLa7d3QeMazgUXvwjz0UeLlhH0SuTj+2QxJTAjBgkqhkiG9w0BCRUxFgQUb/ZMdx4vhS3o+fg1MMSKdbxSE1swMTAhMAkGBSsOAwIaBQAEFMbfx3jVZQBJS4KYHLJutP21+bwaBAj1DFRncHJ7SwICCAA=";

        /// <summary>
        /// Builds a detached CMS SignedData over data, so the output holds the signature but not
        /// the content. The signer is the TestPfx certificate with its private key. A fixed UTC
        /// signing-time attribute is always added first, so tests can compare the decoded time; any
        /// extra attributes follow. Encode returns the DER bytes.
        /// </summary>
        private static byte[] SignDetached(byte[] data, params AsnEncodedData[] signedAttributes)
        {
            var cms = new SignedCms(new ContentInfo(data), detached: true);
            // The PFX must be opened with the password it was built with, or loading throws.
            var signer = new CmsSigner(new X509Certificate2(Convert.FromBase64String(TestPfx), "test", X509KeyStorageFlags.Exportable));
            signer.SignedAttributes.Add(new Pkcs9SigningTime(new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc)));
            foreach (var attribute in signedAttributes)
                signer.SignedAttributes.Add(attribute);
            cms.ComputeSignature(signer);
            return cms.Encode();
        }

        [Fact]
        public void SignatureFile_IsReadForSignerCertificateAndSigningTime()
        {
            var dir = NewDir();
            var sig = Path.Combine(dir, "file.sig");
            File.WriteAllBytes(sig, SignDetached(new byte[] { 1, 2, 3 }));

            var info = SignUtils.GetSignInfoBySigFile(sig);
            // The certificate serial comes back as upper-case hex text.
            Assert.Equal("1A2B3C", info.CertSerial);
            // The signing time is stored in UTC, but SignTime is reported in local time, hence
            // ToLocalTime on the expected value.
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0, DateTimeKind.Utc).ToLocalTime(), info.SignTime);

            // (the signer's name is decoded by the platform's X500 parser, which differs under Mono)
            Assert.True(PkcsUtils.ExtractSignerInfoAndSigningTime(Convert.ToBase64String(File.ReadAllBytes(sig)), out _, out var signTime, out var err));
            Assert.Equal(info.SignTime, signTime);
            Assert.Null(err);

            // A string that is not a signature makes the method return false and set err instead
            // of throwing.
            Assert.False(PkcsUtils.ExtractSignerInfoAndSigningTime("bm90IGEgc2lnbmF0dXJl", out _, out _, out err));
            Assert.NotNull(err);

            // a binary signature is read as it is, and it holds no PKCS#7 data attribute
            Assert.False(SignUtils.IsSigContainsPkcs7Data(sig));

            // with a second signer (GetSignInfoBySigFile sets each in turn), the owner is the last signer's, not both run together
            var signers = new SignInfoNew();
            signers.SetSubj(new[] { "SN=Петров", "G=Пётр Петрович", "O=ООО Ромашка" });
            signers.SetSubj(new[] { "SN=Иванов", "G=Иван Иванович", "O=ООО Архив" });
            // The owner text is SN, a space, G, a comma and O, taken from the second call only. So
            // SN=A, G=B C, O=D yields "A B C, D".
            Assert.Equal("Иванов Иван Иванович, ООО Архив", signers.CertOwnerAndCompany);
        }

        [Fact]
        public void SignatureFile_InBase64_IsConvertedToBinaryAndRecognised()
        {
            var dir = NewDir();
            var sig = Path.Combine(dir, "file.sig");
            // The extra signed attribute carries the PKCS#7 data OID. It is what later makes
            // IsSigContainsPkcs7Data true, unlike the plain signature in the previous test.
            var bytes = SignDetached(new byte[] { 1, 2, 3 }, new Pkcs9AttributeObject("1.2.840.113549.1.7.1", new byte[] { 0x04, 0x01, 0x00 }));
            // The file is stored as armoured text, with header and footer lines around the Base64
            // body and CRLF line ends.
            File.WriteAllText(sig, "----- BEGIN PKCS7 SIGNED -----\r\n" + Convert.ToBase64String(bytes) + "\r\n----- END PKCS7 SIGNED -----");

            // as the program does: the text is cleaned to bare Base64 first
            SignUtils.CheckSigContentAndConvertToBase64(sig);
            // After cleaning, the file holds exactly the Base64 body, with the armour lines and
            // line breaks gone.
            Assert.Equal(Convert.ToBase64String(bytes), File.ReadAllText(sig));
            Assert.True(SignUtils.IsSigContainsPkcs7Data(sig));
            // Decoding rewrites the file in place, so it must come after cleaning. The result must
            // equal the original DER bytes byte for byte.
            SignUtils.ConvertSigContentFromBase64String(sig);
            Assert.Equal(bytes, File.ReadAllBytes(sig));
        }

        [Fact]
        public void DocumentList_IsExportedToExcel_HeaderThenRows()
        {
            var path = Path.Combine(NewDir(), "docs.xlsx");
            var report = new ExcelReport(path, "Documents");
            // One header row and one data row are written, which is why exactly two rows are
            // expected below.
            report.AddHeaderForRc();
            report.AddRowRC("Входящий", 1, "12/3", "01.02.2024", "О поставке", "ООО Ромашка", "Общий", "Да", " ", 0, "", "");
            // Close must run before the file is reopened, because the workbook is only complete
            // once it has been written out.
            report.Close(false);

            using (var doc = SpreadsheetDocument.Open(path, false))
            {
                var rows = doc.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Row>().ToList();
                Assert.Equal(2, rows.Count);
                Assert.Equal("Documents", doc.WorkbookPart.Workbook.Descendants<Sheet>().Single().Name.Value);
                var cells = rows[1].Elements<Cell>().ToList();
                Assert.Equal("Входящий", cells[0].InnerText);
                // The numeric argument is stored as a cell value "1". Text cells are read through
                // InnerText, which yields the text itself only when the string sits in the cell; a
                // shared-string cell would yield an index. So these checks also fix how text is
                // written.
                Assert.Equal("1", cells[1].CellValue.Text);
                // The sixth argument lands in the sixth column, index 5.
                Assert.Equal("ООО Ромашка", cells[5].InnerText);
            }
        }
    }
}
