// STAND-IN: replaces the COM API of the Delo document system (EApi), which is installed with the
// Delo client on Windows and cannot be had here. Every entry point answers "not available"
// (EApiNotAvailableException); no document, file or value is ever made up.
using System;
using System.Security;

namespace EApi
{
	/// <summary>
	/// The API is not installed or cannot be reached
	/// </summary>
	public sealed class EApiNotAvailableException : NotSupportedException
	{
		public EApiNotAvailableException()
			: base("API СЭД ДЕЛО (EApi) недоступно на этом компьютере.")
		{
		}
	}

	/// <summary>
	/// Session object of the API (the stand-in cannot open one)
	/// </summary>
	public sealed class Head
	{
		/// <summary>Opens the session: database kind, server, database (owner), login and password</summary>
		public void Open(int dbKind, string server, string database, SecureString user, SecureString password)
		{
			throw new EApiNotAvailableException();
		}

		/// <summary>Writes an additional requisite of a card</summary>
		public void EditAr(int rcIsn, string apiName, string value)
		{
			throw new EApiNotAvailableException();
		}

		/// <summary>A registration card with its files (Files)</summary>
		public object GetRc(int rcIsn)
		{
			throw new EApiNotAvailableException();
		}

		/// <summary>Opens a card in the Delo client</summary>
		public void ViewRc(int rcIsn)
		{
			throw new EApiNotAvailableException();
		}

		/// <summary>Calls a stored procedure of the Delo database by name</summary>
		public object RunProcedure(string name, params object[] parameters)
		{
			throw new EApiNotAvailableException();
		}
	}
}
