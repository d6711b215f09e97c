/*
 * Holds process-wide settings and state in static properties that any code can read or change,
 * along with fixed names and default sizes.
 */
namespace SolteTia.Constants {
	public static class AppVariables {
		public static bool IsDevMode { get; set; }
		public static string SysVersion { get; set; }
		public static string DatVersion { get; set; }
		public static bool IsUserCorrect { get; set; }
		public static int CurrentUserId { get; set; }
		/// <summary>
		/// Starts at 30 seconds until some code assigns another value.
		/// </summary>
		public static int AisTimeOutSec { get; set; } = 30;

		public const string HideWrongSedVerArg = "-HideWrongSedVer";

		/// <summary>
		/// Backing field for ActualConnStr; the property stores and returns values unchanged.
		/// </summary>
		private static string _actualConnStr;
		public static string ActualConnStr {
			get => _actualConnStr; set => _actualConnStr = value;
		}
		
		public static bool IsInDbMasterMode { get; set; } = false;

		public static bool IsSedDbVerGreatThan15_3 { get; set; }

		public const string SysVersionForPackets = "1.0";

		public const string SysName = "Интеграционное ПО \"Электронное ДЕЛО – АИС Ведомственный архив\"";

		public const string SK_НеОпределен = "Не определен";
		public const string SK_Утверждающая = "Утверждающая";

		public const int DefaultDocPacketSize = 100;
	}
}
