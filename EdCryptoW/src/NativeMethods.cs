/*
 * P/Invoke declarations and companion types for Windows CryptoAPI hashing, OID lookup and system
 * error text. The hash functions follow the CryptoAPI sequence: acquire a provider context, create
 * a hash, feed data, read the value with HP_HASHVAL, then destroy the hash and release the
 * context. SetLastError on each import lets callers read the Win32 error through
 * Marshal.GetLastWin32Error after a failing return.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace EdCryptoW
{
    /// <summary>advapi32.dll: CryptoAPI</summary>
    internal static class Advapi32_dll
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptCreateHash(IntPtr hProv, uint algid, IntPtr hKey, int dwFlags, ref IntPtr phHash);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptHashData(IntPtr hHash, byte[] pbData, uint dataLen, int flags);

        /// <summary>
        /// pdwDataLen is in/out: it carries the buffer size in and the written byte count out.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptGetHashParam(IntPtr hHash, uint dwParam, byte[] pbData, ref uint pdwDataLen, int dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptDestroyHash(IntPtr hHash);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, int dwFlags);
    }

    /// <summary>crypt32.dll</summary>
    internal static class Crypt32_dll
    {
        [DllImport("crypt32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr CryptFindOIDInfo(uint dwKeyType, string pvKey, int dwGroupId);
    }

    /// <summary>kernel32.dll</summary>
    internal static class Kernel32_dll
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int FormatMessage(FormatMessageFlag dwFlags, IntPtr lpSource, int dwMessageId, int dwLanguageId, out StringBuilder lpBuffer, int nSize, IntPtr arguments);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct CRYPT_OID_INFO
    {
        /// <summary>
        /// Field order follows the native CRYPT_OID_INFO that CryptFindOIDInfo points to; pszOID is
        /// marshaled as ANSI through the struct's CharSet, while pwszName is forced to a wide
        /// string.
        /// </summary>
        public uint cbSize;
        public string pszOID;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pwszName;
        public uint dwGroupId;
        public uint Algid;
        public uint cbData;
        public IntPtr pbData;
    }

    internal enum CryptOidInfoKeyType : uint
    {
        CRYPT_OID_INFO_OID_KEY = 1
    }

    internal enum DwFlags : uint
    {
        /// <summary>
        /// Acquires a context without a key container, which is enough for hashing.
        /// </summary>
        CRYPT_VERIFYCONTEXT = 0xF0000000
    }

    internal enum ProvParam : uint
    {
        HP_HASHVAL = 2
    }

    [Flags]
    internal enum FormatMessageFlag
    {
        FORMAT_MESSAGE_ALLOCATE_BUFFER = 0x00000100,
        FORMAT_MESSAGE_IGNORE_INSERTS = 0x00000200,
        FORMAT_MESSAGE_FROM_SYSTEM = 0x00001000
    }
}
