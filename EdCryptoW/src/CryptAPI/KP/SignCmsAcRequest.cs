using Newtonsoft.Json;

namespace EdCryptoW.CryptAPI.KP
{
    /// <summary>
    /// Запрос на выполнение формирования усиленной неквалифицированной электронной подписи по стандарту CMS с атрибутными сертификатами.
    /// KTA-737 Для ID-карты (ActiveClient)
    /// </summary>
    internal sealed class SignCmsAcRequest : SignRequest
    {
        /// <summary>
        /// AC carries the Base64 attribute certificate. It has no JsonProperty, so it is serialized
        /// under the name "AC".
        /// </summary>
        internal SignCmsAcRequest(string data, string ac, bool isDetached) : base(data, isDetached)
        {
            AC = ac;
        }        
        public string AC { get; }
    }
}
