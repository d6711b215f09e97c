using Newtonsoft.Json.Linq;

namespace SolteTia.Extensions
{
	/// <summary>
	/// Расширения для Json
	/// </summary>
	public static class JsonExtensions
	{
		/// <summary>
		/// Возвращает метод как целое число
		/// </summary>
		/// <param name="source">Источник</param>
		/// <param name="tokenName">Имя метода</param>
		public static int GetTokenValueInt(object source, string tokenName)
		{
			// The source is copied into a new JObject, so the lookup never changes the caller's
			// object.
			var s = JObject.FromObject(source);
			if (s.ContainsKey(tokenName))
			{
				var m = s[tokenName].Value<string>();
				// A missing token, a null value or text that is not a whole number all give 0, so
				// 0 cannot be told apart from a real zero.
				if (int.TryParse(m, out int t))
					return t;
			}

			return 0;
		}

		/// <summary>
		/// Возвращает значение метода как строковое
		/// </summary>
		/// <param name="source">Источник</param>
		/// <param name="tokenName">Имя метода</param>
		public static string GetTokenValueStr(object source, string tokenName)
		{
			var s = JObject.FromObject(source);
			if (s.ContainsKey(tokenName))
			{
				return s[tokenName].Value<string>();
			}

			// A missing token gives null, while a present token whose value is null also gives
			// null.
			return null;
		}
	}
}
