/*
 * Turns an AvCmResultModel into one Russian status line for the user. A missing code or any
 * unlisted code gives an error line with the result text. Zero means the signature and certificate
 * are valid, and AVCMR_SIGN_INVALID means the signature failed. A group of certificate and
 * revocation-list codes reports a valid signature followed by the result text.
 */
namespace EdCryptoW.CryptAPI.Avest
{
    public static class AvErrorDefiner
    {
        public static string GetOverallError(AvCmResultModel avestResult)
        {
            if (avestResult.Code.HasValue == false)
            {
                return string.Format("Ошибка: {0}", avestResult.Text);
            }

            if ((uint)avestResult.Code.Value == 0u)
            {
                return "Подпись действительна. Сертификат действителен.";
            }

            if (avestResult.Code.Value == AvCmResult.AVCMR_SIGN_INVALID)
            {
                return "Подпись недействительна. Сертификат не проверялся.";
            }

            // Each of these codes keeps the signature valid and lets the text carry the
            // certificate problem, e.g. AVCMR_CRL_EXPIRED with text "X" yields "Подпись
            // действительна. X".
            if (avestResult.Code.Value == AvCmResult.AVCMR_CERT_TEMPORARY_REVOKED ||
                avestResult.Code.Value == AvCmResult.AVCMR_CERT_REVOKED || //Подпись действительна. Сертификат отозван.
                avestResult.Code.Value == AvCmResult.AVCMR_CERT_ALREADY_EXPIRED || //Подпись действительна. Срок действия сертификата истек.
                avestResult.Code.Value == AvCmResult.AVCMR_CERT_EXPIRED ||
                avestResult.Code.Value == AvCmResult.AVCMR_CRL_NOT_FOUND ||
                avestResult.Code.Value == AvCmResult.AVCMR_CERT_NOT_TRUSTED ||
                avestResult.Code.Value == AvCmResult.AVCMR_CRL_EXPIRED)
            {
                return string.Format("Подпись действительна. {0}", avestResult.Text);
            }

            return string.Format("Ошибка: {0}", avestResult.Text);

        }
    }
}
