/*
 * Thin static and instance wrappers over the Avest provider library: a session flag, signing,
 * verifying, the object info window, and reading signer certificates from a CMS signature file.
 * Sign and verify return codes become AvCmResultModel through FromCode, while the info window
 * returns the raw integer. The connection state lives in one static property shared by the whole
 * process, set by Connect and cleared by Disconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;

namespace EdCryptoW.CryptAPI.Avest
{
    /// <summary>
    /// Сеанс работы с криптопровайдером Авест
    /// </summary>
    public static class AvConnector
    {
        public static bool IsConnected { get; private set; }

        public static bool Connect()
        {
            // Only a zero return from Open counts as connected; any other value leaves the flag
            // false and writes a trace line.
            IsConnected = AvestCm.AvCm.Open() == 0;
            if (!IsConnected)
                System.Diagnostics.Trace.WriteLine("Криптопровайдер Авест недоступен.", "EdCryptoW");
            return IsConnected;
        }

        public static void Disconnect()
        {
            // Close is called only after a successful Connect, and the flag is reset either way,
            // so a second Disconnect does not call Close again.
            if (IsConnected)
                AvestCm.AvCm.Close();
            IsConnected = false;
        }
    }

    /// <summary>
    /// Создание подписи криптопровайдером Авест
    /// </summary>
    public static class AvcmWrapper
    {
        public static AvCmResultModel CreateSign(string dataFile, string signatureFile, string certificateSerial)
        {
            return AvCmResultModel.FromCode(AvestCm.AvCm.Sign(dataFile, signatureFile, certificateSerial));
        }
    }

    /// <summary>
    /// Проверка подписи криптопровайдером Авест
    /// </summary>
    public sealed class AvVerifier : IDisposable
    {
        public AvCmResultModel Verify(string dataFile, string signatureFile, AvCmVerifySignFlag flag = AvCmVerifySignFlag.DEFAULT)
        {
            return AvCmResultModel.FromCode(AvestCm.AvCm.Verify(dataFile, signatureFile, (uint)flag));
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Функции библиотеки криптопровайдера
    /// </summary>
    public static class EdCrypto
    {
        /// <summary>Окно свойств объекта (сертификата, подписи)</summary>
        public static int AvCmShowObjectInfo(IntPtr handle, string title, string caption, string buttonText)
        {
            return AvestCm.AvCm.ShowObjectInfo(handle, title, caption, buttonText);
        }
    }

    /// <summary>
    /// Разбор подписанного сообщения PKCS#7 (CMS): подписи и сертификаты подписантов
    /// </summary>
    public static class PkcsMessageParser
    {
        public static PkcsMessage ParseFromFile(string dataFile, string signatureFile, AvCmVerifySignFlag flag)
        {
            var cms = new SignedCms();
            // Decode parses the whole signature file as a CMS structure and throws
            // CryptographicException if the bytes are not one.
            cms.Decode(File.ReadAllBytes(signatureFile));
            // One PkcsSign per signer, in SignerInfos order; a signer whose certificate is not in
            // the message gets an empty certificate array instead of null.
            return new PkcsMessage(cms.SignerInfos.Cast<SignerInfo>()
                .Select(x => new PkcsSign(x.Certificate == null ? new StdCert[0] : new[] { new StdCert(x.Certificate) }))
                .ToList());
        }
    }

    public sealed class PkcsMessage
    {
        internal PkcsMessage(List<PkcsSign> signs)
        {
            Signs = signs;
        }

        public List<PkcsSign> Signs { get; }
    }

    /// <summary>
    /// Подпись сообщения и сертификаты подписанта
    /// </summary>
    public sealed class PkcsSign
    {
        internal PkcsSign(StdCert[] certs)
        {
            Certs = certs;
        }

        public StdCert[] Certs { get; }
    }
}
