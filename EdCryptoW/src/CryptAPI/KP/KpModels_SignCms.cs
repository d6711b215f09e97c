/*
 * Base request bodies for KpClient: DataRequest serializes its value as the JSON field data, and
 * SignRequest adds isDetached, sent as a string rather than a boolean.
 */
using Newtonsoft.Json;

namespace EdCryptoW.CryptAPI.KP
{
    internal class DataRequest
    {
        protected internal DataRequest(string data)
        {
            Data = data;
        }

        [JsonProperty("data")]
        public string Data { get; }
    }

    internal class SignRequest : DataRequest
    {
        protected internal SignRequest(string data, bool isDetached) : base(data)
        {
            IsDetached = isDetached ? "false" : "true";
        }

        [JsonProperty("isDetached")]
        public string IsDetached { get; set; }
    }
}
