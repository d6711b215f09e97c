using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EdCryptoW.CryptAPI.KP
{
    /// <summary>
    /// Ответ на запрос на выполнение формирования усиленной неквалифицированной электронной подписи по стандарту CMS 
    /// </summary>
    /// <example>
    /// с атрибутными сертификатами
    /// данные и электронная подпись в нём 
    /// </example>
    /// <example>
    /// {
    ///     "data": "Data_Test_Data_Test_Data_Test_Data_Test_Data_Test_Data_Test_Data_Test_Data_Test_Data_Test_",
    ///     "sig": "MIIL4AYJKoZIhvcNAQcCoIIL0TCCC80CAQExDzAN...uupTb44T6t2Nqw=="
    /// }
    /// </example>
    /// KTA-737 Для ID-карт (ActiveClient)
    public sealed class Sign_Kta_Cms_Response : IKpResponse
    {
        #region cok

        private string _cok;
        /// <summary>
        /// Переносимый сертификат ключа проверки электронной подписи в Base64
        /// </summary>
        public string cok
        {
            get
            {
                return _cok;
            }
            // Decoding runs while the response is deserialized, so bad Base64 or certificate bytes
            // throw from the parse itself. A null or empty value leaves cokX509 unchanged.
            set
            {
                _cok = value;
                if (string.IsNullOrEmpty(_cok) == false)
                {
                    var cokBytes = Convert.FromBase64String(_cok);
                    this.cokX509 = new X509Certificate2(cokBytes);
                }
            }
        }

        public X509Certificate2 cokX509 { get; private set; }
        #endregion cok

        #region data
        /// <summary>
        /// Данные для подписи
        /// </summary>
        /// <example>
        /// Данные для подписи в Base64
        /// </example>
        public string data { get; set; }

        #endregion data

        #region sig

        private string _signatureStr;
        /// <summary>
        /// Отделенная электронная подпись в Base64 СПЕЦИАЛЬНО ДЛЯ KTA-737 имя параметра sig 
        /// </summary>
        public string sig
        {
            get
            {
                return _signatureStr;
            }
            // Same rule as cok: the Base64 value is decoded and loaded into sigX509 during
            // deserialization, and a failure throws there.
            set
            {
                _signatureStr = value;
                if (string.IsNullOrEmpty(_signatureStr) == false)
                {
                    var sigBytes = Convert.FromBase64String(_signatureStr);
                    this.sigX509 = new X509Certificate2(sigBytes);
                }
            }
        }

        public X509Certificate2 sigX509 { get; private set; }
        #endregion sig


        /// <summary>
        /// код ошибки
        /// </summary>
        /// <example>
        /// 0 — операция была выполнена успешно. 
        /// 11 — ввод пароля пользователем был отменён.
        /// </example>
        public KpErrors error { get; set; }

        /// <summary>
        /// For example, code 11 gives its description followed by "Код ошибки 11.".
        /// </summary>
        public string GetErrorStr()
        {
            return string.Format("{0} Код ошибки {1}.", error.GetDescriptionV2(), (int)error);
        }
    }
}
