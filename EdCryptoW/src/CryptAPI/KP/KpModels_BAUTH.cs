/*
 * JSON shapes for the authentication calls: BauthRequest sends data, init, cmd and cert under
 * their property names, and the two response classes each take one string field from the reply.
 */
using Newtonsoft.Json;

namespace EdCryptoW.CryptAPI.KP
{
    internal class BauthRequest
    {
        protected internal BauthRequest(string data, string init, string cmd, string cert)
        {
            this.data = data;
            this.init = init;
            this.cmd = cmd;
            this.cert = cert;
        }
        public string data { get; }
        public string init { get; }
        public string cmd { get; }
        public string cert { get; }
    }

    public sealed class SAuth_Response : IKpResponse
    {
        public string cms { get; set; }
    }

    public sealed class Select_Auth_Response : IKpResponse
    {
        public string step { get; set; }
    }
}
