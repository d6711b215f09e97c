/*
 * String helpers: ordinal case-insensitive comparisons that tolerate null, a Base64 check, and
 * cleanups for file names and PEM-wrapped signature text.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace EdExtensions
{
    /// <summary>
    /// Расширения для строк
    /// </summary>
    public static class Exts_String
    {
        public static bool EqualsIgnoreCase(this string source, string value)
        {
            // The static string.Equals accepts nulls: two nulls are equal, and a single null is
            // not.
            return string.Equals(source, value, StringComparison.OrdinalIgnoreCase);
        }

        public static bool ContainsIgnoreCase(this string source, string value)
        {
            // A null on either side gives false instead of throwing. The StartsWith and EndsWith
            // helpers below follow the same rule.
            if (source == null || value == null)
                return false;
            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool StartsWithIgnoreCase(this string source, string value)
        {
            if (source == null || value == null)
                return false;
            return source.StartsWith(value, StringComparison.OrdinalIgnoreCase);
        }

        public static bool EndsWithIgnoreCase(this string source, string value)
        {
            if (source == null || value == null)
                return false;
            return source.EndsWith(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Строка - корректный Base64 (пробелы и переводы строк допускаются)
        /// </summary>
        public static bool IsBase64String(this string source)
        {
            if (string.IsNullOrWhiteSpace(source))
                return false;

            string text = Regex.Replace(source, @"\s", string.Empty);
            // Whitespace is stripped first, so "abcd efgh" becomes the eight-character "abcdefgh"
            // and passes. Base64 text comes in groups of four characters, so any other length is
            // rejected before decoding.
            if (text.Length % 4 != 0)
                return false;

            try
            {
                Convert.FromBase64String(text);
                return true;
            }
            catch (FormatException)
            {
                // FromBase64String throws FormatException on characters outside the alphabet or on
                // misplaced padding, and that case becomes false.
                return false;
            }
        }

        /// <summary>
        /// Имя файла без запрещенных файловой системой символов (они заменяются на "_")
        /// </summary>
        public static string GetSafeFileName(this string source)
        {
            if (string.IsNullOrEmpty(source))
                return source;

            // Each character the platform reports as invalid is replaced, so "a:b.xml" becomes
            // "a_b.xml" on Windows.
            foreach (char c in Path.GetInvalidFileNameChars())
                source = source.Replace(c, '_');
            return source;
        }

        /// <summary>
        /// Удаляет строки заголовков PEM ("-----BEGIN PKCS7-----", "-----END PKCS7-----" и т.п.)
        /// </summary>
        public static string RemovePkcs7Headers(this string source)
        {
            if (string.IsNullOrEmpty(source))
                return source;
            // Removes only the dashed header text. The line breaks around it stay, and
            // RemoveReturns can strip them afterwards.
            return Regex.Replace(source, @"-----\s*(BEGIN|END)[^-\r\n]*-----", string.Empty);
        }

        /// <summary>
        /// Удаляет символы перевода строки
        /// </summary>
        public static string RemoveReturns(this string source)
        {
            if (string.IsNullOrEmpty(source))
                return source;
            return source.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }
    }
}
