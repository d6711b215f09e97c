/*
 * Builds a PDF that lists document signatures: each TableEdsModel becomes one row of a two-column
 * table with the signing date and the certificate details. EdsTableReport writes each report to a
 * new, uniquely named file in a folder fixed at construction. The constructor makes sure that
 * folder exists. GetFont picks the first installed font file from a short list. CreateReport
 * writes a heading, a header row and the data rows, then returns the file path.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.IO;

namespace SolteTia.Reports
{
    /// <summary>
    /// Строка таблицы сведений об ЭЦП документа
    /// </summary>
    public sealed class TableEdsModel
    {
        /// <summary>
        /// Values are stored as given; CreateReport writes a null value as an empty cell.
        /// </summary>
        public TableEdsModel(string signDate, string certificateInfo)
        {
            SignDate = signDate;
            CertificateInfo = certificateInfo;
        }

        /// <summary>Дата подписи</summary>
        public string SignDate { get; }

        /// <summary>Сведения о сертификате</summary>
        public string CertificateInfo { get; }
    }

    /// <summary>
    /// PDF-таблица сведений об ЭЦП, которая добавляется к документу при преобразовании в PDF/A
    /// </summary>
    public sealed class EdsTableReport
    {
        private readonly string _directory;

        public EdsTableReport(string directory)
        {
            // Creating the folder here lets CreateReport open its FileStream without a
            // missing-directory error.
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            _directory = directory;
        }

        /// <summary>
        /// Шрифт с кириллицей: Times New Roman Windows, иначе DejaVu Sans
        /// </summary>
        private static BaseFont GetFont()
        {
            // Candidates are tried in order: times.ttf in the system font folder, then a fixed
            // DejaVu path. The first file found is embedded with Identity-H encoding, which maps
            // Unicode text such as Cyrillic to glyphs.
            foreach (var path in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "times.ttf"),
                "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"
            })
            {
                if (File.Exists(path))
                    return BaseFont.CreateFont(path, BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
            }
            // Reached only when neither font file exists: the built-in Helvetica is used with
            // CP1252 encoding and is not embedded.
            return BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
        }

        /// <summary>
        /// Создает PDF с таблицей "Дата подписи / Сведения о сертификате"; возвращает путь к файлу
        /// </summary>
        public string CreateReport(List<TableEdsModel> rows)
        {
            // The GUID in N format (32 hex digits) gives every call a new file name, so reports
            // written to the same folder never overwrite each other.
            string path = Path.Combine(_directory, $"eds-{Guid.NewGuid():N}.pdf");
            var font = new Font(GetFont(), 10);
            var bold = new Font(GetFont(), 10, Font.BOLD);
            using (var stream = new FileStream(path, FileMode.Create))
            {
                var document = new Document(PageSize.A4);
                PdfWriter.GetInstance(document, stream);
                document.Open();
                document.Add(new Paragraph("Сведения об электронной цифровой подписи", bold));
                var table = new PdfPTable(2) { WidthPercentage = 100, SpacingBefore = 8 };
                // Relative widths of 1:3 give the date column a quarter of the table width and the
                // certificate column three quarters.
                table.SetWidths(new[] { 1f, 3f });
                table.AddCell(new PdfPCell(new Phrase("Дата подписи", bold)));
                table.AddCell(new PdfPCell(new Phrase("Сведения о сертификате", bold)));
                foreach (var row in rows)
                {
                    table.AddCell(new PdfPCell(new Phrase(row.SignDate ?? string.Empty, font)));
                    table.AddCell(new PdfPCell(new Phrase(row.CertificateInfo ?? string.Empty, font)));
                }
                document.Add(table);
                // Close finishes the PDF while the stream is still open; the using block disposes
                // the FileStream afterwards.
                document.Close();
            }
            return path;
        }
    }
}
