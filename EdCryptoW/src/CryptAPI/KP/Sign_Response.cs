namespace EdCryptoW.CryptAPI.KP
{
    /// <summary>
    /// CMS-сообщение в Base64.
    /// </summary>
    /// <example>
    /// MIIJVgYJKoZIhvcNAQcCoIIJRzCCCUMCAQExDzANBglghkgBZQMEAgIFADAPBgkqhkiG9w0BBwegggdtMIIHaTCCBw6gAw...KA=
    /// </example>    
    public sealed class Sign_Response : IKpResponse
    {
        /// <summary>
        /// The Base64 CMS message, or null when the reply was empty.
        /// </summary>
        public string cms { get; set; }
    }
}
