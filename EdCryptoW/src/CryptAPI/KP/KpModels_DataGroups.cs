/*
 * Request and response shapes for the data_groups call: the four read-only request properties are
 * serialized by Json.NET under their own names, and Data_Groups_Response receives SO, SO_CERT, rdf
 * and penult.
 */
using Newtonsoft.Json;

namespace EdCryptoW.CryptAPI.KP
{ 
    internal sealed class DataGroupsRequest
    {
        internal DataGroupsRequest(string data, string init, string cmd, string cert)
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

    public sealed class Data_Groups_Response : IKpResponse
    {
        public string SO { get; set; }
        public string SO_CERT { get; set; }
        public string rdf { get; set; }
        public string penult { get; set; }
    }
}
