// STAND-IN: replaces the native library of the Avest crypto provider (signing, verifying and the
// certificate store of the Belarusian crypto provider), which is a Windows-only native product and
// cannot be had here. Every entry point answers with the error code ProviderNotAvailable: it never
// produces a signature and never reports a signature or certificate as valid.
using System;

namespace AvestCm
{
	public static class AvCm
	{
		/// <summary>Result code of every call: the provider is not installed</summary>
		public const int ProviderNotAvailable = -1;

		/// <summary>Opens a session with the provider</summary>
		public static int Open() => ProviderNotAvailable;

		/// <summary>Closes the session</summary>
		public static int Close() => ProviderNotAvailable;

		/// <summary>Creates a signature file for a data file with the certificate of the given serial number</summary>
		public static int Sign(string dataFile, string signatureFile, string certificateSerial) => ProviderNotAvailable;

		/// <summary>Verifies a detached signature of a data file</summary>
		public static int Verify(string dataFile, string signatureFile, uint flags) => ProviderNotAvailable;

		/// <summary>Adds a certificate to the provider's store</summary>
		public static int ImportCertificate(byte[] certificate) => ProviderNotAvailable;

		/// <summary>Shows the provider's window with the properties of an object (certificate, signature)</summary>
		public static int ShowObjectInfo(IntPtr handle, string title, string caption, string buttonText) => ProviderNotAvailable;
	}
}
