// STAND-IN: replaces Microsoft Word automation (Microsoft.Office.Interop.Word, COM), which needs an
// installed Microsoft Office and cannot be had here. Starting Word (new Application()) ends in a
// clear NotSupportedException; the other members exist only so the callers compile.
using System;

namespace Microsoft.Office.Interop.Word
{
	public class Application
	{
		public Application()
		{
			throw new NotSupportedException("Microsoft Word недоступен: операция выполняется только при установленном Microsoft Office.");
		}

		public bool Visible { get; set; }

		public Documents Documents { get; }

		public object Run(string MacroName, object varg1, object varg2, object varg3, object varg4, object varg5) => throw new NotSupportedException();

		/// <summary>
		/// Quit throws in this stub, unlike Word, which closes the application.
		/// </summary>
		public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => throw new NotSupportedException();

		public void Quit(object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => throw new NotSupportedException();
	}

	public class Documents
	{
		/// <summary>
		/// Open throws in this stub, unlike Word, which opens the file and returns its Document.
		/// </summary>
		public Document Open(object FileName) => throw new NotSupportedException();

		public Document Open(object FileName, object ConfirmConversions, object ReadOnly, object AddToRecentFiles, object PasswordDocument,
			object PasswordTemplate, object Revert, object WritePasswordDocument, object WritePasswordTemplate, object Format,
			object Encoding, object Visible, object OpenAndRepair, object DocumentDirection, object NoEncodingDialog, object XMLTransform)
			=> throw new NotSupportedException();
	}

	public class Document
	{
		public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => throw new NotSupportedException();

		public void Close(object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => throw new NotSupportedException();

		/// <summary>
		/// Throws in this stub, unlike Word, which saves the document to OutputFileName as PDF or
		/// XPS.
		/// </summary>
		public void ExportAsFixedFormat(string OutputFileName, WdExportFormat ExportFormat, bool OpenAfterExport, WdExportOptimizeFor OptimizeFor,
			WdExportRange Range, int From, int To, WdExportItem Item, bool IncludeDocProps, bool KeepIRM, WdExportCreateBookmarks CreateBookmarks,
			bool DocStructureTags, bool BitmapMissingFonts, bool UseISO19005_1, object FixedFormatExtClassPtr) => throw new NotSupportedException();
	}

	public enum WdSaveOptions { wdDoNotSaveChanges = 0 }
	public enum WdExportFormat { wdExportFormatPDF = 17 }
	public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0 }
	public enum WdExportRange { wdExportAllDocument = 0 }
	public enum WdExportItem { wdExportDocumentContent = 0 }
	public enum WdExportCreateBookmarks { wdExportCreateNoBookmarks = 0 }
}
