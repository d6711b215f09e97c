/*
 * Records which request kind a response answers; the parameterless constructor leaves it at
 * default.
 */
using System;

namespace EdCryptoW
{
    public sealed class CA_Response
    {
        [Obsolete ("Для json")]
        public CA_Response ()
        {
        }

        public CA_Response (CA_RequestKind requestKind)
        {
            RequestKind = requestKind;
        }

        public CA_RequestKind RequestKind { get; set; }
    }
}
