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

		public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => throw new NotSupportedException();
	}

	public class Documents
	{
		public Document Open(object FileName) => throw new NotSupportedException();
	}

	public class Document
	{
		public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => throw new NotSupportedException();
	}

	public enum WdSaveOptions
	{
		wdDoNotSaveChanges = 0
	}
}
