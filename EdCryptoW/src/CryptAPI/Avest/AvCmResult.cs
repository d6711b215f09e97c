/*
 * Maps the integer codes returned by the Avest provider calls to named results with Russian
 * descriptions, and wraps a code and its text in an immutable result object. FromCode turns a raw
 * code into a result: a named code gets its description, and any other code gets a generic message
 * that embeds the number.
 */
using System.ComponentModel;

namespace EdCryptoW.CryptAPI.Avest
{
    /// <summary>
    /// Код результата операции криптопровайдера Авест (0 - успешно)
    /// </summary>
    public enum AvCmResult
    {
        [Description("Операция выполнена успешно")]
        AVCMR_OK = 0,
        [Description("Криптопровайдер Авест недоступен на этом компьютере")]
        AVCMR_PROVIDER_NOT_AVAILABLE = -1,
        [Description("Объект уже существует")]
        AVCMR_ALREADY_EXISTS = -399900301,
        [Description("Действие отменено пользователем.")]
        AVCMR_USER_CANCELLED = -399900361,
        [Description("Подпись недействительна")]
        AVCMR_SIGN_INVALID = -399900377,
        [Description("Сертификат временно отозван")]
        AVCMR_CERT_TEMPORARY_REVOKED = -399900345,
        [Description("Сертификат отозван")]
        AVCMR_CERT_REVOKED = -399900368,
        [Description("Срок действия сертификата истек")]
        AVCMR_CERT_ALREADY_EXPIRED = -399900339,
        [Description("Срок действия сертификата истекает")]
        AVCMR_CERT_EXPIRED = -399900400,
        [Description("Список отозванных сертификатов не найден")]
        AVCMR_CRL_NOT_FOUND = -399900393,
        [Description("Сертификат не является доверенным")]
        AVCMR_CERT_NOT_TRUSTED = -399900367,
        [Description("Срок действия списка отозванных сертификатов истек")]
        AVCMR_CRL_EXPIRED = -399900366
    }

    /// <summary>
    /// Флаги проверки подписи
    /// </summary>
    public enum AvCmVerifySignFlag : uint
    {
        /// <summary>
        /// Zero is what the verify call passes to the provider as its flags argument when the
        /// caller gives no flag.
        /// </summary>
        DEFAULT = 0
    }

    /// <summary>
    /// Результат операции: код (null - операция не выполнена криптопровайдером) и текст
    /// </summary>
    public sealed class AvCmResultModel
    {
        public AvCmResultModel(AvCmResult code, string text)
        {
            Code = code;
            Text = text;
        }

        public AvCmResult? Code { get; }

        public string Text { get; }

        /// <summary>
        /// Результат по коду криптопровайдера
        /// </summary>
        internal static AvCmResultModel FromCode(int code)
        {
            // The cast never fails, so IsDefined decides the text: -399900377 gives
            // AVCMR_SIGN_INVALID with its description, while 5 keeps the unnamed value
            // (AvCmResult)5 as Code with the text "Ошибка криптопровайдера 5".
            var result = (AvCmResult)code;
            return new AvCmResultModel(result, System.Enum.IsDefined(typeof(AvCmResult), result)
                ? EdExtensions.Exts_General.GetDescription(result)
                : $"Ошибка криптопровайдера {code}");
        }
    }
}
