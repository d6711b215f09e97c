using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;

namespace SolteTia.Extensions
{
	/// <summary>
	/// Расширения для строк
	/// </summary>
	public static class StringExtensions
	{
		/// <summary>
		/// Сравнить без учета регистра с установкой источника false
		/// </summary>
		/// <param name="value1">Значение 1</param>
		/// <param name="value2">Значение 2</param>
		/// <param name="trimValues">Тримить значения, полученные как строки</param>
		public static bool EqualsCaseInsensitiveAis(object value1, object value2, bool trimValues)
		{
			if (value1 == null)
				return false;

			if (value2 == null)
				return false;

			// Convert.ToString allows numbers and other types to be compared by their text.
			string str1 = Convert.ToString(value1);
			string str2 = Convert.ToString(value2);

			if (trimValues)
			{
				str1 = str1.Trim();
				str2 = str2.Trim();
			}

			// OrdinalIgnoreCase compares character codes without culture rules.
			return str1.Equals(str2, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Приведение GUID к необходимом формату
		/// </summary>
		/// <param name="source">Исходная строка</param>
		public static string FormatGuid(this string source)
		{
			return source.Replace("-", string.Empty).ToUpper();
		}

		/// <summary>
		/// Получить код АП
		/// </summary>
		public static string GetAPCode(this string source)
		{
			// Everything up to the first ")" is kept and ")" is added back; with no ")" the whole
			// string gets one appended, e.g. "12" gives "12)".
			return source.Split(')')[0] + ")";
		}

		/// <summary>
		/// Получить дату 
		/// </summary>
		public static DateTime? GetDateTimeNullable(this string source)
		{
			return DateTime.TryParse(source, out DateTime date) ? date : (DateTime?)null;
		}

		/// <summary>
		/// Получить целочисленное значение
		/// </summary>
		public static int? GetIntNullable(this string source)
		{
			return int.TryParse(source, out int value) ? value : (int?)null;
		}

		/// <summary>
		/// Получить целочисленное значение
		/// </summary>
		public static short? GetShortNullable(this string source)
		{
			return short.TryParse(source, out short value) ? value : (short?)null;
		}

		/// <summary>
		/// Замена запрещенных в файловой системе символов для имени файла
		/// </summary>
		/// <param name="source">Исходная строка</param>
		/// <param name="replacer">На что заменять запрещенные файлом символы</param>
		public static string ReplaceInvalidFileNameChars(this string source, string replacer)
		{
			// Each forbidden character becomes one replacer, so "a:b*c" with "_" gives "a_b_c".
			return String.Join(replacer, source.Split(Path.GetInvalidFileNameChars()));
		}

		/// <summary>
		/// Проверяет заолнены ли все поля
		/// </summary>
		/// <param name="emptyFields">Незаполненные поля</param>
		public static bool IsNotFilled(this string[] fields, string[] fieldsNames, out string emptyFields)
		{
			// Empty names are joined as "A, B"; fieldsNames must be at least as long as fields or
			// indexing throws.
			emptyFields = string.Empty;
			for (int i = 0; i < fields.Length; i++)
			{
				if (string.IsNullOrEmpty(fields[i]))
				{
					if (!string.IsNullOrEmpty(emptyFields))
						emptyFields += ", ";
					emptyFields += fieldsNames[i];
				}
			}
			return !string.IsNullOrEmpty(emptyFields);
		}

		public static string RemoveNonDigit(string str)
		{
			string returnStr = "";

			for (int i = 0; i < str.Length; i++)
			{
				if (Char.IsDigit(str[i]))
					returnStr += str[i];
			}
			return returnStr;
		}

		public static string RemoveSmbls(string str, string removeSmbls, string notStartSmbls = null)
		{
			string returnStr = "";

			for (int i = 0; i < str.Length; i++)
			{
				if (removeSmbls.IndexOf(str[i]) == -1)
					returnStr += str[i];
			}
			// Only one leading occurrence of notStartSmbls is removed, after the other symbols are
			// dropped.
			if (notStartSmbls != null && returnStr.StartsWith(notStartSmbls))
			{
				returnStr = returnStr.Substring(notStartSmbls.Length, returnStr.Length - notStartSmbls.Length);
			}
			return returnStr;
		}

		public static string OnlyCyrillicLetter(string str)
		{
			string returnStr = "";

			string letters = "абвгдеёжзийклмнопрстуфхцчшщъыьэюя";

			for (int i = 0; i < str.Length; i++)
			{
				// Each character is lowered before the check, so upper-case Cyrillic letters are
				// kept with their case.
				if (letters.Contains(str[i].ToString().ToLower()))
					returnStr += str[i];
			}
			return returnStr;
		}

		/// <summary>
		/// Возвращает строку из SecureString
		/// </summary>
		public static string SecureStringToString(this SecureString securePassword)
		{
			if (securePassword == null)
				throw new ArgumentNullException("securePassword");
			IntPtr unmanagedString = IntPtr.Zero;
			try
			{
				unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(securePassword);
				return Marshal.PtrToStringUni(unmanagedString);
			}
			finally
			{
				// Runs even when conversion fails, and zeroes the unmanaged copy before freeing
				// it; the returned string stays in managed memory.
				Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
			}
		}

		/// <summary>
		/// Замена символов "<>\/"|?* на "_"
		/// </summary>
		public static string RemoveInvalidFileNameChars(this string source)
		{
			// Unlike ReplaceInvalidFileNameChars, each forbidden character is replaced with "_"
			// one for one, so length is kept.
			string newStr = string.Copy(source);
			char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

			foreach (char c in invalidFileNameChars)
			{
				newStr = newStr.Replace(c, '_');
			}
			return newStr;
		}
	}
}
