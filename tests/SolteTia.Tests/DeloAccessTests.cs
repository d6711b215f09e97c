using EdDelo;
using SolteTia.Enums;
using SolteTia.TelleNor;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SolteTia.Tests
{
    /// <summary>
    /// A Delo server on 127.0.0.1 run by the test: login and GraphQL queries answered from canned JSON by query text.
    /// </summary>
    internal sealed class FakeDeloServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, string> _answers;
        public readonly List<string> Queries = new List<string>();

        public FakeDeloServer(Dictionary<string, string> answers)
        {
            _answers = answers;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public string Url { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string answer = "{}";
                if (context.Request.Url.AbsolutePath.EndsWith("/gql/query"))
                {
                    lock (Queries) Queries.Add(body);
                    answer = _answers.FirstOrDefault(x => body.Contains(x.Key)).Value ?? "{\"errors\":[{\"message\":\"unknown query\"}]}";
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    public class DeloAccessTests
    {
        private static string Funclist(params CardPermission[] permissions)
        {
            var chars = Enumerable.Repeat('0', 23).ToArray();
            foreach (var p in permissions)
                chars[(int)p] = '1';
            return new string(chars);
        }

        [Fact]
        public async Task ConnectThroughServer_ThenListCardsDepartmentsAndCases()
        {
            var answers = new Dictionary<string, string>
            {
                ["getCurrentUserCl{isnLclassif"] = "{\"data\":{\"getCurrentUserCl\":{\"isnLclassif\":7,\"surnamePatron\":\"Иванов И.И.\",\"userCardsPg\":{\"items\":[" +
                    "{\"homeCard\":1,\"funclist\":\"" + Funclist(CardPermission.PODD_R, CardPermission.RegisterOwn) + "\",\"card\":{\"isnNode\":11,\"due\":\"0.1.\",\"classifName\":\"Канцелярия\"}}," +
                    "{\"homeCard\":0,\"funclist\":\"" + Funclist(CardPermission.Journal) + "\",\"card\":{\"isnNode\":12,\"due\":\"0.2.\",\"classifName\":\"Бухгалтерия\"}}]}}}}",
                ["docgroupClsPg"] = "{\"data\":{\"docgroupClsPg\":{\"items\":[{\"isnNode\":3,\"classifName\":\"Письма\",\"rcType\":3,\"shablon\":\"{G}\",\"eDocument\":1,\"weight\":2,\"deleted\":0}]}}}",
                ["userCabinetsPg"] = "{\"data\":{\"getCurrentUserCl\":{\"userCardsPg\":{\"items\":[{\"userCabinetsPg\":{\"items\":[{\"isnCabinet\":5}]}}]}}}}",
                ["arDescriptsPg"] = "{\"data\":{\"arDescriptsPg\":{\"items\":[{\"gqlApiName\":\"NumInKeep\"}]}}}",
                ["nomenklClsPg"] = "{\"data\":{\"source\":{\"items\":[" +
                    "{\"due\":\"0.1.\",\"isnLclassif\":100,\"eDocument\":1,\"endYear\":null,\"archFlag\":0,\"classifName\":\"Приказы\",\"yearNumber\":2024,\"nomNumber\":\"01-01\",\"security\":null,\"shelfLife\":\"Постоянно\",\"note\":null,\"closed\":0,\"article\":\"19\"}," +
                    "{\"due\":\"0.1.\",\"isnLclassif\":101,\"eDocument\":0,\"endYear\":2025,\"archFlag\":1,\"classifName\":\"Переписка\",\"yearNumber\":2024,\"nomNumber\":\"01-02\",\"security\":null,\"shelfLife\":\"5 лет, ст. 50\",\"note\":null,\"closed\":1,\"article\":\"50\"}]}}}",
                ["departmentsPg"] = "{\"data\":{\"source\":{\"totalCount\":1,\"items\":[{\"childNodesPg\":{\"totalCount\":2},\"parentNode\":{\"due\":\"0.\"},\"classifName\":\"Канцелярия\",\"isnNode\":11,\"isnHighNode\":0,\"due\":\"0.1.\",\"deleted\":0,\"startDate\":\"2020-01-01T00:00:00\",\"endDate\":null,\"departmentDue\":\"0.1.\",\"departmentIndex\":\"01\",\"isNode\":0}]}}}",
            };
            using (var server = new FakeDeloServer(answers))
            {
                Hatiko.Init(DeloApiKind.Server);
                Assert.True(await EosDeloConnectionManager.Connect(server.Url, null, "user", "pass", false));

                var provider = Hatiko.CurrentProvider;
                Assert.IsType<GrafProvider>(provider);
                Assert.Equal(7, provider.ActiveUser.Isn);
                Assert.Equal("numInKeep", AddPropsUtils.AP_NumInKeep);
                Assert.Equal(5, ((GrafProvider)provider).IsnOfMainCabinetOfMainCardOfCurrentUser);
                var registration = Assert.Single(provider.CardsForRegistration);
                Assert.True(registration.IsMain);
                Assert.Equal(RcType.Письмо, registration.DocGroups.Single().RcKind);

                var depositCards = ApiQueriesCustom.GetCardList(CardPermission.PODD_R);
                Assert.Equal("0.1.", Assert.Single(depositCards).DCode);

                var departments = await SqlQueriesCustom.GetDepartmentsAsync();
                var department = Assert.Single(departments);
                Assert.True(department.HasChild);
                Assert.Equal(new DateTime(2020, 1, 1), department.START_DATE);

                var cases = await SqlQueriesCustom.GetNomenclListForDepartmentAsync("0.1.");
                Assert.Equal(2, cases.Count);
                Assert.Equal(StoreAttributeKind.PERMANENT, cases[0].Storage);
                Assert.Null(cases[0].END_YEAR);
                Assert.Equal(StoreAttributeKind.END_OF_NEED, cases[1].Storage);
                Assert.Equal(5, cases[1].StorageTime);
                Assert.Contains(server.Queries, q => q.Contains("due:{equal:{value:\\\"0.1.\\\"}}"));
            }
        }

        [Fact]
        public void ServerErrors_AreRaisedWithTheirMessage()
        {
            dynamic failed = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(
                "{\"errors\":[{\"message\":\"Нет прав\"}],\"data\":{\"updateNomenklCl\":{\"success\":false,\"message\":null,\"systemMessage\":\"Запись заблокирована\"}}}",
                new Newtonsoft.Json.Converters.ExpandoObjectConverter());
            Assert.Equal("Нет прав", Assert.Throws<Exception>(() => ErrorsProcessor.ProcessRequestErrors((object)failed)).Message);
            Assert.Equal("Запись заблокирована", Assert.Throws<Exception>(() => ErrorsProcessor.ProcessObjErrors((object)failed.data.updateNomenklCl)).Message);
        }

        [Fact]
        public void QueryTextEscaping_AndAddedRequisites()
        {
            Assert.Equal("a\\\\b \\\"c\\\" 'd'", "a\\b \"c\"\r\n 'd'".Replace("\r\n", "").FixForGrafSubquery());

            var rc = new EdRcOut();
            rc.AddProps.Add(new EdAddProp("numInKeep", "12"));
            rc.AddProps.Add(new EdAddProp("noteInInven", ""));
            Assert.Equal("12", AddPropsUtils.GetAddPropValue(rc, "NUMINKEEP"));
            Assert.Equal(" ", AddPropsUtils.GetAddPropValue(rc, "noteInInven"));
            Assert.True(AddPropsUtils.IsRcContainsAddProp(rc, "NoteInInven"));
            Assert.False(AddPropsUtils.IsRcContainsAddProp(rc, "keywords"));
        }

        [Fact]
        public async Task DatabaseAccess_RequiresServerAndOwner()
        {
            var provider = (EapiProvider)EdDelo.Api.DeloProviderMgr.GetProvider(DeloApiKind.Eapi, EdDelo.Api.AppTag.SolteTia);
            await Assert.ThrowsAsync<InvalidOperationException>(() => provider.LoginAsync("True", "", "", "u", "p"));
            await Assert.ThrowsAsync<InvalidOperationException>(() => provider.ExecuteScalarAsync<int>("SELECT 1"));
            await Assert.ThrowsAsync<EApi.EApiNotAvailableException>(() => provider.GetEdRcOutAsync(1));
        }
    }
}
