using System;

namespace EdDelo
{
    public static class DeloProviderExtensions
    {
        // to provide valid values for `GRAF` sql queries
        public static string FixForGrafSubquery(this string source)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(source))
            {
                return source;
            }
            // Line breaks are removed before escaping, so "a\r\nb" becomes "ab".
            source = source.Replace("\r", "");
            source = source.Replace("\n", "");
            //  А этот метод для `GRAF` делает 4 замены, есть 1 условие - единственная одинарная `'` - второй вставлять не надо
            // single slash into double ( \ -> \\ )
            source = source.Replace("\\", "\\\\");
            // escape double quote mark with single back slash ( " -> \" )
            source = source.Replace("\"", "\\\"");
            // Single quotes are left untouched.
            return source;
        }
        // only fix single slash into double ( \ -> \\ )
        public static string FixSlash(this string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return source;
            }
            return source.Replace("\\", "\\\\");
        }
    }
}
