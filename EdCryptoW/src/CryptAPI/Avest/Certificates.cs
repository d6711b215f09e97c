/*
 * Wraps X509 certificates for display and selection: StdCert extracts serial, subject, holder,
 * person and organization names from a certificate's subject, and AvCertificates keeps a static
 * list of the current user's personal certificates. RefreshCertsList must run before
 * SelectCertificate or the serial-number lookup, because both read only that cached list. Import
 * into the Avest store goes through the provider library and returns its code cast to AvCmResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace EdCryptoW.CryptAPI.Avest
{
    /// <summary>
    /// Сертификат: серийный номер
    /// </summary>
    public abstract class BaseCert
    {
        public string SerialNumber { get; protected set; }
    }

    /// <summary>
    /// Сертификат открытого ключа (СОК) пользователя
    /// </summary>
    public sealed class StdCert : BaseCert
    {
        public StdCert(X509Certificate2 certificate)
        {
            OriginalCertificate = certificate;
            SerialNumber = certificate.SerialNumber;
            Subject = certificate.Subject;
            HolderName = certificate.GetNameInfo(X509NameType.SimpleName, false);
            // The person name is built only when a surname (SN or its OID) exists: surname "A"
            // with given name "B" gives "A B", a missing given name leaves "A" after Trim, and no
            // surname gives null, so FioAndUntilStr falls back to HolderName.
            OwnerPersonInfo = GetRdn(certificate.SubjectName, "SN", "2.5.4.4") is string surname
                ? (surname + " " + GetRdn(certificate.SubjectName, "G", "GN", "2.5.4.42")).Trim()
                : null;
            OwnerLegalInfo = GetRdn(certificate.SubjectName, "O", "2.5.4.10");
        }

        public X509Certificate2 OriginalCertificate { get; }
        public string Subject { get; }
        /// <summary>Владелец (CN)</summary>
        public string HolderName { get; }
        /// <summary>Фамилия и имя владельца - физического лица</summary>
        public string OwnerPersonInfo { get; }
        /// <summary>Организация владельца</summary>
        public string OwnerLegalInfo { get; }
        /// <summary>Владелец и срок действия: "ФИО (до дд.ММ.гггг)"</summary>
        public string FioAndUntilStr => $"{(string.IsNullOrWhiteSpace(OwnerPersonInfo) ? HolderName : OwnerPersonInfo)} (до {OriginalCertificate.NotAfter:dd.MM.yyyy})";
        /// <summary>Атрибутные сертификаты владельца</summary>
        public AtrCert[] AttribCertificates { get; internal set; } = new AtrCert[0];

        /// <summary>
        /// Значение элемента имени по одному из его обозначений (например, "O" или "2.5.4.10")
        /// </summary>
        private static string GetRdn(X500DistinguishedName name, params string[] keys)
        {
            // Decoding with UseNewLines puts each name element on its own line, e.g. "CN=X" then
            // "O=Y"; the first line whose key matches any given alias wins, and its value is
            // returned without surrounding quotes.
            foreach (var part in name.Decode(X500DistinguishedNameFlags.UseNewLines).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                // Math.Max keeps Substring valid when a line has no '='; such a line then fails
                // the eq > 0 test below and is skipped.
                string key = part.Substring(0, Math.Max(eq, 0)).Trim();
                // When a key comes as "OID.2.5.4.4", the prefix is dropped so it matches the bare
                // numeric alias.
                if (key.StartsWith("OID.", StringComparison.OrdinalIgnoreCase))
                    key = key.Substring(4);
                if (eq > 0 && keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                    return part.Substring(eq + 1).Trim().Trim('"');
            }
            return null;
        }
    }

    /// <summary>
    /// Атрибутный сертификат
    /// </summary>
    public sealed class AtrCert : BaseCert
    {
        public AtrCert(string serialNumber, string baseSerial, byte[] blob)
        {
            SerialNumber = serialNumber;
            BaseSerial = baseSerial;
            Blob = blob;
        }

        /// <summary>Серийный номер СОК, к которому выдан сертификат</summary>
        public string BaseSerial { get; }
        public byte[] Blob { get; }
    }

    /// <summary>
    /// Время в формате Win32
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        /// <summary>
        /// Eight 16-bit fields in Win32 SYSTEMTIME order; Sequential layout keeps that order when
        /// the struct is marshaled.
        /// </summary>
        public ushort wYear;
        public ushort wMonth;
        public ushort wDayOfWeek;
        public ushort wDay;
        public ushort wHour;
        public ushort wMinute;
        public ushort wSecond;
        public ushort wMilliseconds;
    }

    /// <summary>
    /// Личные сертификаты текущего пользователя (хранилище сертификатов Windows "Личные")
    /// </summary>
    public static class AvCertificates
    {
        /// <summary>Только сертификаты с закрытым ключом</summary>
        public static bool GetOnlyPrivateCerts { get; set; }

        public static List<StdCert> Current { get; private set; } = new List<StdCert>();

        public static void RefreshCertsList()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                // OpenExistingOnly makes a missing store throw CryptographicException instead of
                // creating it; the catch then leaves an empty list.
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                // When GetOnlyPrivateCerts is false every certificate in the store is kept; when
                // true, only those with a private key are kept.
                Current = store.Certificates.Cast<X509Certificate2>()
                    .Where(x => !GetOnlyPrivateCerts || x.HasPrivateKey)
                    .Select(x => new StdCert(x)).ToList();
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                Current = new List<StdCert>();
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Выбор сертификата в окне Windows; null - выбор отменен
        /// </summary>
        public static StdCert SelectCertificate(IntPtr hwnd)
        {
            var collection = new X509Certificate2Collection(Current.Select(x => x.OriginalCertificate).ToArray());
            var selected = X509Certificate2UI.SelectFromCollection(collection, "Выбор сертификата", "Выберите сертификат для подписи", X509SelectionFlag.SingleSelection, hwnd);
            // Cancelling leaves the returned collection empty and gives null; otherwise the chosen
            // certificate is mapped back to its StdCert by thumbprint.
            return selected.Count == 0 ? null : Current.FirstOrDefault(x => x.OriginalCertificate.Thumbprint == selected[0].Thumbprint);
        }

        /// <summary>
        /// Добавление сертификата в хранилище криптопровайдера Авест
        /// </summary>
        public static AvCmResult ImportToAvest(byte[] certificate)
        {
            // Unlike FromCode, the raw provider code is cast directly, so an unnamed code comes
            // back as a bare numeric enum value.
            return (AvCmResult)AvestCm.AvCm.ImportCertificate(certificate);
        }
    }

    public static class AvSomeFuncs
    {
        /// <summary>
        /// Сертификат из списка личных сертификатов по серийному номеру; null - не найден
        /// </summary>
        public static StdCert FindCompleteCertBySerialNumber(string serialNumber)
        {
            // A null or empty serial returns null without searching; the match ignores case, so
            // "0a1b" finds "0A1B", and only the cached Current list is searched.
            if (string.IsNullOrEmpty(serialNumber))
                return null;
            return AvCertificates.Current.FirstOrDefault(x => string.Equals(x.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase));
        }
    }
}
