using System;
using System.Linq.Expressions;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SolteTia.Extensions
{
	/// <summary>
	/// Расширения для object
	/// </summary>
	public static class ObjectExtensions
	{
		/// <summary>
		///Получить DateTime
		/// </summary>
		/// <param name="source">Object for getting DateTime</param>
		/// <param name="defaultValue">Default value</param>
		/// <returns>DateTime</returns>
		public static DateTime GetDateTime(object source, DateTime defaultValue = new DateTime())
		{
			// Null and unparsable text both fall back to defaultValue, which is DateTime.MinValue
			// unless one is passed.
			if (source == null)
				return defaultValue;

			if (source is DateTime dateTime)
				return dateTime;

			// Any other value goes through ToString and is parsed with the current culture, so the
			// same text can give different dates on different machines.
			return DateTime.TryParse(source.ToString(), out DateTime date) ? date : defaultValue;
		}
		/// <summary>
		/// Проверка на NULL
		/// </summary>
		/// <param name="value">Значение</param>
		/// <returns>True - если значение не null</returns>
		public static bool CheckOnNull(this object value)
		{
			if (value == null)
				return false;

			// DBNull counts as no value too, so database nulls and CLR nulls are treated alike.
			if (value is DBNull)
				return false;

			return true;
		}

		/// <summary>
		/// Записывает XML document на диск в кодировке UTF8 без BOM 
		/// </summary>
		/// <param name="xdoc">xdoc</param>
		/// <param name="filePath">Файл</param>
		public static void DropOnDisk(this XDocument xdoc, string filePath)
		{
			// UTF8Encoding(false) keeps the byte order mark out of the file; the writer overwrites
			// an existing file at filePath.
			using (XmlTextWriter writer = new XmlTextWriter(filePath, new UTF8Encoding(false)))
			{
				xdoc.Save(writer);
			}
		}
	}
}
