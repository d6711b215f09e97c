using Newtonsoft.Json;

namespace EdCryptoW.CryptAPI.KP
{
    /// <summary>
    ///  Запрос на выполнение проверки усиленной электронной подписи CMS для ID-карты.
    /// </summary>
    //{
    //   "data":"SGVsbG8sIHdvcmxkIQ==",
    //   "cms":"MIILzgYJKoZIhvcNAQcCoIILvzCCC7sCAQ...uupTb44T6t2Nqw=="
    //}
    //KTA-737 Для ID-карт (ActiveClient)
    internal sealed class VerifyCmsRequest : SignRequest
    {
        /// <summary>
        /// Both cms and data are Base64 strings; data and the detached flag are set by the base
        /// request.
        /// </summary>
        internal VerifyCmsRequest(string cms, string data, bool isDetached) : base(data, isDetached)
        {
            Cms = cms;
        }

        /// <summary>
        /// CMS-сообщение в Base64
        /// </summary>
        [JsonProperty("cms")]
        public string Cms { get; set; }
    }

    /// <summary>
    /// Ответ на запрос проверки усиленной электронной подписи CMS для ID-карт
    /// </summary>
    /// <example>
    /// { "verify":"OK", "cert":"3082049...73C1BD5E4397607678F13A0000173" }
    /// </example>
    public sealed class Verify_Cms_Response : IKpResponse
    {
        /// <summary>
        /// статус верификации
        /// "OK" -- подпись действительна
        /// </summary>
        public string verify { get; set; }

        /// <summary>
        /// ??? не по документации
        /// </summary>
        public string error { get; set; }
    }
}
