using EdCryptoW.CryptAPI.KP;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SolteTia.Tests
{
    public class KpClientTests
    {
        /// <summary>
        /// Answers the next requests to the NT Client Software address (127.0.0.1:8084) with the given status and JSON
        /// </summary>
        private static async Task<string> ServeOnceAsync(HttpListener listener, int status, string json)
        {
            var context = await listener.GetContextAsync();
            string request = context.Request.Url.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd();
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            return request;
        }

        [Fact]
        public async Task SigningThroughNtClient_MapsErrorsAndCancellation()
        {
            var data = Path.GetTempFileName();
            File.WriteAllText(data, "данные");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:8084/");
            listener.Start();
            try
            {
                var served = ServeOnceAsync(listener, 200, "{\"error\":25537}");
                var wrongPassword = await Assert.ThrowsAsync<Exception>(() => KpSigner.CreateSignDirectAsync(data));
                Assert.Equal("Неверный пароль Код ошибки 25537.", wrongPassword.Message);
                string request = await served;
                Assert.StartsWith("/sign_kta_cms ", request);
                Assert.Contains("\"isDetached\":\"true\"", request);
                Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(data)), request);

                served = ServeOnceAsync(listener, 200, "{\"error\":" + (int)KpErrors.PASSWORD_ENTRY_CANCELED + "}");
                Assert.Null(await KpSigner.CreateSignDirectAsync(data));
                await served;

                served = ServeOnceAsync(listener, 500, "{\"error\":804}");
                Assert.Null(await KpSigner.CreateSignDirectAsync(data));
                await served;

                served = ServeOnceAsync(listener, 500, "{\"error\":123}");
                var failed = await Assert.ThrowsAsync<Exception>(() => KpClient.verify_cms_async("cms", "data", true));
                Assert.Contains("[123]", failed.Message);
                Assert.StartsWith("/verify_cms ", await served);
            }
            finally
            {
                listener.Close();
                File.Delete(data);
            }
            Assert.Equal("Неизвестная ошибка 77", ((KpErrors)77).GetDescriptionV2());
        }
    }
}
