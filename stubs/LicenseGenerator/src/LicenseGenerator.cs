// STAND-IN: replaces the maker's licence checker, which cannot be had here. It always refuses:
// no licence key is valid, and no key can be made with it.
using System;

namespace SolteTia.LG
{
	public static class LicenseGenerator
	{
		/// <summary>Checks a licence key for an organisation (UNP), an end date and a number of users</summary>
		public static bool CheckLicense(string unp, DateTime endDate, string maxUsersCount, string key) => false;
	}
}
