/*
 * Interop helpers turning a SYSTEMTIME into a DateTime and a native pointer into a marshalled
 * structure.
 */
using System;

namespace EdCryptoW
{
    static class InternalExtensions
    {
        public static DateTime ToDateTime(this CryptAPI.Avest.SYSTEMTIME st)
        {
            // Result has Unspecified kind.
            return new DateTime(st.wYear, st.wMonth, st.wDay, st.wHour, st.wMinute, st.wSecond);
        }

        public static T ConvertTo<T>(this IntPtr ptr)
        {
            return (T)System.Runtime.InteropServices.Marshal.PtrToStructure(ptr, typeof(T));
        }
    }
}
