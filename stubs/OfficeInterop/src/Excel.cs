// STAND-IN: replaces Microsoft Excel automation (Microsoft.Office.Interop.Excel, COM), which needs
// an installed Microsoft Office and cannot be had here. Starting Excel (new Application()) ends in
// a clear NotSupportedException; the other members exist only so the callers compile.
using System;

namespace Microsoft.Office.Interop.Excel
{
	public class Application
	{
		public Application()
		{
			throw new NotSupportedException("Microsoft Excel недоступен: операция выполняется только при установленном Microsoft Office.");
		}

		public bool Visible { get; set; }
		public bool DisplayAlerts { get; set; }
		public int SheetsInNewWorkbook { get; set; }
		public Workbooks Workbooks { get; }

		public void Quit() => throw new NotSupportedException();
	}

	public class Workbooks
	{
		public Workbook Open(string Filename, object UpdateLinks = null, object ReadOnly = null, object Format = null, object Password = null,
			object WriteResPassword = null, object IgnoreReadOnlyRecommended = null, object Origin = null, object Delimiter = null, object Editable = null,
			object Notify = null, object Converter = null, object AddToMru = null, object Local = null, object CorruptLoad = null)
			=> throw new NotSupportedException();
	}

	public class Workbook
	{
		public void Close(object SaveChanges = null, object Filename = null, object RouteWorkbook = null) => throw new NotSupportedException();

		public void ExportAsFixedFormat(XlFixedFormatType Type, object Filename = null, object Quality = null, object IncludeDocProperties = null,
			object IgnorePrintAreas = null, object From = null, object To = null, object OpenAfterPublish = null, object FixedFormatExtClassPtr = null)
			=> throw new NotSupportedException();
	}

	public class Worksheet
	{
	}

	public enum XlFixedFormatType { xlTypePDF = 0 }
}
