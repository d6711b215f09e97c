namespace EdCryptoW
{
    /// <summary>
    /// Вид запроса к удостоверяющему центру
    /// </summary>
    public enum CA_RequestKind
    {
    }

    /// <summary>
    /// Криптопровайдер сертификата
    /// </summary>
    public enum StdCertKind
    {
        Avest
    }

    /// <summary>
    /// Значок результата проверки
    /// </summary>
    public enum VerifyIconKind
    {
        ok,
        failed,
        childFailed
    }
}
