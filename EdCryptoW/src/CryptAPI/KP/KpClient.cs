/*
 * Calls a local signing service over HTTP. Each public method builds a request object,
 * SendRequestAsync serializes it to JSON and POSTs it to the endpoint named after the operation,
 * and ParseResult deserializes the reply into the matching response type. Failed replies other
 * than error 804 surface as exceptions, while an 804 reply or an empty body ends as a newly
 * constructed response with default field values.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace EdCryptoW.CryptAPI.KP
{
    public static class KpClient
    {
        private const string appjs = "application/json";
        /// <summary>
        /// The loopback host, this port and the operation name together form each request's
        /// endpoint.
        /// </summary>
        private const string CONST_KP_URL = "http://127.0.0.1";
        private const string CONST_KP_PORT = "8084";

        private static Encoding GetEncoding()
        {
            return Encoding.UTF8;
        }

        private static async Task<string> SendRequestAsync<T>(T oparam, KpOperationKind operation)
        {
            string json = null;
            var requestBody = JsonConvert.SerializeObject(oparam);
            using (var client = new HttpClient())
            {
                // The enum is formatted by name, so KpOperationKind.sign gives a path ending in
                // /sign.
                var request = new HttpRequestMessage(HttpMethod.Post, string.Format("{0}:{1}/{2}", CONST_KP_URL, CONST_KP_PORT, operation));
                request.Content = new StringContent(requestBody, GetEncoding(), appjs);
                // SendAsync does not throw on an error status, so the body is read first and the
                // branch below can parse it.
                var response = await client.SendAsync(request);
                json = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode == false)
                {
                    try
                    {
                        // A 413 reply is reported by its reason phrase alone, without parsing the
                        // body.
                        if (response.StatusCode == HttpStatusCode.RequestEntityTooLarge)
                            throw new Exception(response.ReasonPhrase);

                        var errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(json);
                        // Error 804 is not treated as a failure: null goes back and ParseResult
                        // turns it into an empty response object.
                        if (errorResponse.error == 804)
                            return null;

                        throw new Exception(string.Format("{0}:\r\n[{1}]", response.ReasonPhrase, errorResponse.error));
                    }
                    catch (Exception ex)
                    {
                        // Every exception raised in the try, including the two above and any JSON
                        // parse failure, is rethrown as a plain Exception carrying only its
                        // message.
                        throw new Exception(ex.Message);
                    }
                }
            }
            return json;
        }

        private static T ParseResult<T>(string json) where T : IKpResponse, new()
        {
            // Null or empty input yields new T() instead of a null result, so callers always get
            // an object back.
            if (string.IsNullOrEmpty(json) == false)
                return JsonConvert.DeserializeObject<T>(json);
            return new T();
        }

        public static async Task<Sign_Response> sign_async(string data, bool isDetached)
        {
            var json = await SendRequestAsync(new SignRequest(data, isDetached), KpOperationKind.sign);
            return ParseResult<Sign_Response>(json);
        }

        public static async Task<Data_Groups_Response> data_groups_async()
        {
            // Sends fixed arguments and shows the raw reply JSON in a message box before returning
            // the parsed result.
            var json = await SendRequestAsync(new DataGroupsRequest("Njc3NzI0", "", "read", ""), KpOperationKind.data_groups);
            var result = ParseResult<Data_Groups_Response>(json);
            MessageBox.Show(json);
            return result;
        }

        public static async Task<Data_Groups_Response> cryptocard_async()
        {
            // Reuses Data_Groups_Response for this reply and also shows the raw JSON in a message
            // box.
            var json = await SendRequestAsync(new DataRequest("test"), KpOperationKind.cryptocard);
            var result = ParseResult<Data_Groups_Response>(json);
            MessageBox.Show(json);
            return result;
        }

        public static async Task<Sign_Response> sign_cms_ac_async(string data, string ac, bool isDetached)
        {
            // The attribute certificate travels as the AC field next to the data.
            var json = await SendRequestAsync(new SignCmsAcRequest(data, ac, isDetached), KpOperationKind.sign_cms_ac);
            return ParseResult<Sign_Response>(json);
        }

        public static async Task<Sign_Kta_Cms_Response> sign_kta_cms_ac_async(string dataToSign, string ac, bool isDetached)
        {
            var json = await SendRequestAsync(new SignCmsAcRequest(dataToSign, ac, isDetached), KpOperationKind.sign_kta_cms_ac);
            return ParseResult<Sign_Kta_Cms_Response>(json);
        }

        public static async Task<Verify_Cms_Response> verify_cms_async(string cms, string data, bool isDetached)
        {
            var json = await SendRequestAsync(new VerifyCmsRequest(cms, data, isDetached), KpOperationKind.verify_cms);
            return ParseResult<Verify_Cms_Response>(json);
        }

        public static async Task<Sign_Response> sauth_async(string data, bool isDetached)
        {
            var json = await SendRequestAsync(new SignRequest(data, isDetached), KpOperationKind.sauth);
            return ParseResult<Sign_Response>(json);
        }

        public static async Task<Sign_Response> bauth_async(string data, string init, string cmd, string cert)
        {
            // The reply is parsed as Sign_Response, so only its cms field is filled.
            var json = await SendRequestAsync(new BauthRequest(data, init, cmd, cert), KpOperationKind.bauth);
            return ParseResult<Sign_Response>(json);
        }

        public static async Task<Sign_Kta_Cms_Response> sign_kta_cms_async(string data, bool isDetached)
        {
            var json = await SendRequestAsync(new SignRequest(data, isDetached), KpOperationKind.sign_kta_cms);
            return ParseResult<Sign_Kta_Cms_Response>(json);
        }

        public static async Task<Select_Auth_Response> select_auth_async(string data)
        {
            var json = await SendRequestAsync(new DataRequest(data), KpOperationKind.select_auth);
            return ParseResult<Select_Auth_Response>(json);
        }
    }
}
