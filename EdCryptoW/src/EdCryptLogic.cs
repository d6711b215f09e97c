/*
 * Case-insensitively checks whether an issuer string contains the GosSUOK certification centre's
 * name.
 */
using EdExtensions;

namespace EdCryptoW
{
    public static class EdCryptLogic
    {
        public static bool IsIssuerGosSUOK (string issuer)
        {
            return issuer.ContainsIgnoreCase("Республиканский удостоверяющий центр ГосСУОК");
        }
    }
}
