// STAND-IN: replaces the client of the program's update service (an Internet service of the
// maker that cannot be had here). It never finds an update: ProcessUpdate returns false and
// InformIfUpdateAvailable reports nothing.
using System;
using System.Reflection;

namespace IpoUpdater
{
	/// <summary>Application whose updates are looked for</summary>
	public enum AppForUpdate
	{
		ClientSolteTia
	}

	public sealed class UpdateManager : IDisposable
	{
		public UpdateManager(AppForUpdate application, Assembly assembly, bool informClosed = false)
		{
		}

		/// <summary>Installs a found update; true - installed and the program must end</summary>
		public bool ProcessUpdate() => false;

		/// <summary>Tells the user about a found update</summary>
		public void InformIfUpdateAvailable()
		{
		}

		public void Dispose()
		{
		}
	}
}
