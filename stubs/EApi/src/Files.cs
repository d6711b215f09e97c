// STAND-IN (see Head.cs): the card and file objects of Delo's COM API. The stand-in never creates
// them (Head cannot be opened); the members exist so the program's code that reads them compiles.
using System.Collections;

namespace EApi
{
	/// <summary>File of a registration card</summary>
	public sealed class Files
	{
		internal Files()
		{
		}

		public int Isn { get; internal set; }
		public string Descript { get; internal set; }
		/// <summary>Creation date, or DBNull; late-bound like the COM property</summary>
		public dynamic Date_CR { get; internal set; }
		/// <summary>Content (Contents), or DBNull when the file has none; late-bound like the COM property</summary>
		public dynamic Contents { get; internal set; }
		/// <summary>Signatures of the file (FileEDS)</summary>
		public IEnumerable EDS { get; internal set; }
		public int EDScnt { get; internal set; }
	}

	/// <summary>Signature of a card's file</summary>
	public sealed class FileEDS
	{
		internal FileEDS()
		{
		}

		public int Isn { get; internal set; }
		/// <summary>Signing date, or DBNull; late-bound like the COM property</summary>
		public dynamic SignDate { get; internal set; }
		public SignKind SignKind { get; internal set; }

		public void SaveToFile(string path)
		{
			throw new EApiNotAvailableException();
		}
	}

	/// <summary>Kind of a signature</summary>
	public sealed class SignKind
	{
		internal SignKind()
		{
		}

		public string Name { get; internal set; }
	}
}
