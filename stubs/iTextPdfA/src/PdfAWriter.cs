// STAND-IN: the PDF/A writer (PdfAWriter, PdfAConformanceLevel, Document.AddLanguage) of the later
// iTextSharp releases, which no served package holds. It hands the work on to the PdfWriter of the
// served iTextSharp.LGPLv2.Core, whose PDF/X-conformance setting writes PDF/A-1b output; only the
// members that the program calls are here.
using System.IO;
using iTextSharp.text;

namespace iTextSharp.text.pdf
{
	/// <summary>Уровень соответствия PDF/A</summary>
	public enum PdfAConformanceLevel
	{
		PDF_A_1B
	}

	/// <summary>Запись документа в формате PDF/A</summary>
	public sealed class PdfAWriter
	{
		private readonly PdfWriter _writer;

		private PdfAWriter(PdfWriter writer)
		{
			_writer = writer;
		}

		public static PdfAWriter GetInstance(Document document, Stream os, PdfAConformanceLevel conformanceLevel)
		{
			var writer = PdfWriter.GetInstance(document, os);
			writer.PdfxConformance = PdfWriter.PDFA1B;
			return new PdfAWriter(writer);
		}

		public PdfContentByte DirectContent => _writer.DirectContent;

		public int CompressionLevel
		{
			set => _writer.CompressionLevel = value;
		}

		public void SetTagged() => _writer.SetTagged();

		public void CreateXmpMetadata() => _writer.CreateXmpMetadata();

		public PdfImportedPage GetImportedPage(PdfReader reader, int pageNumber) => _writer.GetImportedPage(reader, pageNumber);

		public void Close() => _writer.Close();
	}

	public static class PdfADocumentExtensions
	{
		/// <summary>Язык документа (записывается в сведения о документе)</summary>
		public static bool AddLanguage(this Document document, string language) => document.AddHeader("Language", language);
	}
}
