/*
 * Tests the program's server-mode access to Delo against FakeDeloServer, an HTTP listener on a
 * free loopback port. The server answers a login with a numbered session cookie, a GraphQL query
 * with the first canned JSON whose key occurs in the request body, and a download with raw bytes
 * by handle. Each test connects through EosDeloConnectionManager.Connect or
 * SedConnector.CheckConnection, calls the program's query, card or requisite code, and checks both
 * the mapped results and the query texts recorded in Queries. DropSession and RefuseQueries make
 * the server refuse requests, so that recovery by new logins and the reporting of failures can be
 * checked.
 */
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
    /// A Delo server on 127.0.0.1 run by the test: login and GraphQL queries answered from canned JSON by query text,
    /// file downloads from Files by handle; each login gets a session cookie, and DropSession ends the sessions so far.
    /// </summary>
    internal sealed class FakeDeloServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Keys are fragments of request bodies, tried in the dictionary's enumeration order. A
        /// specific key must therefore come before a general one that the same body also contains,
        /// as the NzeyIdDocument key comes before the plain arDescriptsPg key.
        /// </summary>
        private readonly Dictionary<string, string> _answers;
        /// <summary>
        /// Raw bodies of each /gql/query request that reached the answer branch; logins, downloads
        /// and refused requests are not recorded.
        /// </summary>
        public readonly List<string> Queries = new List<string>();
        /// <summary>
        /// Download content by blob handle, filled by a test before the program asks; an unknown
        /// handle gets the default "{}" body instead.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// _session counts logins and is also the sid of the newest one; requests whose sid is at
        /// or below _droppedUpTo are refused. Both start at 0, so sid 1 and up pass until
        /// DropSession. For example, after two logins DropSession sets 2, sids 1 and 2 are refused,
        /// and the next login gets sid 3, which passes.
        /// </summary>
        private int _session, _droppedUpTo;

        /// <summary>Requests of the sessions opened so far are answered 403 NO_SESSION</summary>
        public void DropSession() => _droppedUpTo = _session;

        /// <summary>Queries are answered 403 UNAUTHORIZED_ACCESS whatever the session, as for a user without rights</summary>
        public bool RefuseQueries;
        /// <summary>
        /// Tests read this before and after an operation to count the new logins it made.
        /// </summary>
        public int Logins => _session;

        public FakeDeloServer(Dictionary<string, string> answers)
        {
            _answers = answers;
            // Binding port 0 lets the OS pick a free port; the probe is stopped so that the
            // HttpListener can take that same port for its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Url);
            // Started before the constructor returns, so the program can connect as soon as Url is
            // read.
            _listener.Start();
            // The serving loop runs in the background and is not awaited; it ends when Dispose
            // closes the listener.
            Task.Run(ServeAsync);
        }

        public string Url { get; }

        /// <summary>
        /// Serves one request at a time, with the checks in a fixed order. A login always succeeds;
        /// a dropped session is refused on any other path, downloads included; RefuseQueries
        /// refuses only paths ending in /gql/query, which the download path does not. Only after
        /// these checks are downloads and queries answered.
        /// </summary>
        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, and that ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                // Read for every request, though only query bodies are used.
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                // Default body for logins, unmatched paths and downloads with an unknown handle.
                string answer = "{}";
                byte[] file = null;
                string path = context.Request.Url.AbsolutePath;
                // The login path needs no session; the new sid cookie is what later requests must
                // send back.
                if (path.EndsWith("/identity/api/login/"))
                    context.Response.AppendCookie(new Cookie("sid", (++_session).ToString(), "/"));
                else if (int.TryParse(context.Request.Cookies["sid"]?.Value, out int sid) && sid <= _droppedUpTo)
                {
                    // Reached only when the request carried a numeric sid covered by DropSession;
                    // a request without a sid cookie skips this branch.
                    context.Response.StatusCode = 403;
                    answer = "{\"Code\":\"NO_SESSION\",\"Message\":\"Session expired\"}";
                }
                else if (RefuseQueries && path.EndsWith("/gql/query"))
                {
                    // Checked after the session, so a dropped session still answers NO_SESSION
                    // while queries are refused.
                    context.Response.StatusCode = 403;
                    answer = "{\"Code\":\"UNAUTHORIZED_ACCESS\",\"Message\":\"Нет прав\"}";
                }
                else if (path.EndsWith("/gql/query/download"))
                    Files.TryGetValue(context.Request.QueryString["handle"] ?? "", out file);
                else if (path.EndsWith("/gql/query"))
                {
                    // The list is shared with the test thread, which reads it after each call.
                    lock (Queries) Queries.Add(body);
                    // The first key the body contains wins. A body that matches none gets a
                    // GraphQL errors answer with status 200, so the program sees a failed query
                    // rather than an HTTP error.
                    answer = _answers.FirstOrDefault(x => body.Contains(x.Key)).Value ?? "{\"errors\":[{\"message\":\"unknown query\"}]}";
                }
                // File bytes are sent unchanged, still labelled as JSON; any other request gets
                // the UTF-8 bytes of the chosen answer.
                byte[] bytes = file ?? Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener frees the port and ends ServeAsync.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Tests in one xUnit collection run one after another. Both test classes share this collection
    /// because each reconnects the process-wide provider that DeloProviderHolder holds.
    /// </summary>
    [Collection("Delo server")]
    public class DeloAccessTests
    {
        /// <summary>
        /// Builds a 23-character rights string of '0' and sets '1' at each position equal to a
        /// permission's enum value. For example, a permission with value 3 gives "0001" followed by
        /// nineteen '0'. A value of 23 or more would throw IndexOutOfRangeException.
        /// </summary>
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
            // Only card 11 is the home card and has PODD_R and RegisterOwn. Card 12 has only
            // Journal, so it is expected in neither the registration list nor the deposit list.
            var answers = new Dictionary<string, string>
            {
                ["getCurrentUserCl{isnLclassif"] = "{\"data\":{\"getCurrentUserCl\":{\"isnLclassif\":7,\"surnamePatron\":\"Иванов И.И.\",\"userCardsPg\":{\"items\":[" +
                    "{\"homeCard\":1,\"funclist\":\"" + Funclist(CardPermission.PODD_R, CardPermission.RegisterOwn) + "\",\"card\":{\"isnNode\":11,\"due\":\"0.1.\",\"classifName\":\"Канцелярия\"}}," +
                    "{\"homeCard\":0,\"funclist\":\"" + Funclist(CardPermission.Journal) + "\",\"card\":{\"isnNode\":12,\"due\":\"0.2.\",\"classifName\":\"Бухгалтерия\"}}]}}}}",
                ["docgroupClsPg"] = "{\"data\":{\"docgroupClsPg\":{\"items\":[{\"isnNode\":3,\"classifName\":\"Письма\",\"rcType\":3,\"shablon\":\"{G}\",\"eDocument\":1,\"weight\":2,\"deleted\":0}]}}}",
                ["arDescriptsPg"] = "{\"data\":{\"arDescriptsPg\":{\"items\":[{\"gqlApiName\":\"NumInKeep\"}]}}}",
                ["nomenklClsPg"] = "{\"data\":{\"source\":{\"items\":[" +
                    "{\"due\":\"0.1.\",\"isnLclassif\":100,\"eDocument\":1,\"endYear\":null,\"archFlag\":0,\"classifName\":\"Приказы\",\"yearNumber\":2024,\"nomNumber\":\"01-01\",\"security\":null,\"shelfLife\":\"Постоянно\",\"note\":null,\"closed\":0,\"article\":\"19\"}," +
                    "{\"due\":\"0.1.\",\"isnLclassif\":101,\"eDocument\":0,\"endYear\":2025,\"archFlag\":1,\"classifName\":\"Переписка\",\"yearNumber\":2024,\"nomNumber\":\"01-02\",\"security\":null,\"shelfLife\":\"5 лет, ст. 50\",\"note\":null,\"closed\":1,\"article\":\"50\"}]}}}",
                ["departmentsPg"] = "{\"data\":{\"source\":{\"totalCount\":1,\"items\":[{\"childNodesPg\":{\"totalCount\":2},\"parentNode\":{\"due\":\"0.\"},\"classifName\":\"Канцелярия\",\"isnNode\":11,\"isnHighNode\":0,\"due\":\"0.1.\",\"deleted\":0,\"startDate\":\"2020-01-01T00:00:00\",\"endDate\":null,\"departmentDue\":\"0.1.\",\"departmentIndex\":\"01\",\"isNode\":0}]}}}",
            };
            using (var server = new FakeDeloServer(answers))
            {
                // Server mode is chosen first; the test then expects the current provider to be
                // GrafProvider.
                DeloProviderHolder.Init(DeloApiKind.Server);
                Assert.True(await EosDeloConnectionManager.Connect(server.Url, null, "user", "pass", false));

                var provider = DeloProviderHolder.CurrentProvider;
                Assert.IsType<GrafProvider>(provider);
                Assert.Equal(7, provider.ActiveUser.Isn);
                // The requisite answered as NumInKeep is expected under its login form, with a
                // lower-case first letter.
                Assert.Equal("numInKeep", AddPropsUtils.AP_NumInKeep);
                var registration = Assert.Single(provider.CardsForRegistration);
                Assert.True(registration.IsMain);
                // Document group rcType 3 is expected to map to RcType.Исходящий.
                Assert.Equal(RcType.Исходящий, registration.DocGroups.Single().RcKind);

                var depositCards = ApiQueriesCustom.GetCardList(CardPermission.PODD_R);
                Assert.Equal("0.1.", Assert.Single(depositCards).DCode);

                var departments = await SqlQueriesCustom.GetDepartmentsAsync();
                var department = Assert.Single(departments);
                // childNodesPg.totalCount of 2 is expected to set HasChild.
                Assert.True(department.HasChild);
                Assert.Equal(new DateTime(2020, 1, 1), department.START_DATE);

                var cases = await SqlQueriesCustom.GetNomenclListForDepartmentAsync("0.1.");
                Assert.Equal(2, cases.Count);
                // Storage kind and term come from the shelfLife text: "Постоянно" gives PERMANENT
                // with no end year, while "5 лет, ст. 50" gives END_OF_NEED with StorageTime 5.
                Assert.Equal(StoreAttributeKind.PERMANENT, cases[0].Storage);
                Assert.Null(cases[0].END_YEAR);
                Assert.Equal(StoreAttributeKind.END_OF_NEED, cases[1].Storage);
                Assert.Equal(5, cases[1].StorageTime);
                // Queries travel as JSON strings, so the quotes of the GraphQL filter appear
                // escaped in the recorded body.
                Assert.Contains(server.Queries, q => q.Contains("due:{equal:{value:\\\"0.1.\\\"}}"));
            }
        }

        [Fact]
        public void ConnectionCheck_WithoutOfficeIni_TakesTheServerAndOwnerGiven()
        {
            var answers = new Dictionary<string, string>
            {
                ["getCurrentUserCl{isnLclassif"] = "{\"data\":{\"getCurrentUserCl\":{\"isnLclassif\":7,\"surnamePatron\":\"Иванов И.И.\",\"userCardsPg\":{\"items\":[]}}}}",
                ["docgroupClsPg"] = "{\"data\":{\"docgroupClsPg\":{\"items\":[]}}}",
                ["arDescriptsPg"] = "{\"data\":{\"arDescriptsPg\":{\"items\":[{\"gqlApiName\":\"NumInKeep\"}]}}}",
            };
            using (var server = new FakeDeloServer(answers))
            {
                DeloProviderHolder.Init(DeloApiKind.Server);
                // The check must work without the office ini file and still keep the server and
                // the owner passed in.
                Assert.False(File.Exists(EosLogic.OfficeIniPath));
                Assert.True(MELVILIA.AIS.App.SedConnector.CheckConnection(server.Url, "dbo", "user", "pass", false));
                Assert.Equal(server.Url, EosDeloVariables.DeloSrv);
                Assert.Equal("dbo", EosDeloVariables.DeloDbs);
            }
        }

        [Fact]
        public void AddedRequisites_AreFoundWhateverTheCaseOfTheirName()
        {
            // Names are matched ignoring case, and an empty value is expected back as a single
            // space.
            var rc = new EdRcOut();
            rc.AddProps.Add(new EdAddProp("numInKeep", "12"));
            rc.AddProps.Add(new EdAddProp("noteInInven", ""));
            Assert.Equal("12", AddPropsUtils.GetAddPropValue(rc, "NUMINKEEP"));
            Assert.Equal(" ", AddPropsUtils.GetAddPropValue(rc, "noteInInven"));
            Assert.True(AddPropsUtils.IsRcContainsAddProp(rc, "NoteInInven"));
            Assert.False(AddPropsUtils.IsRcContainsAddProp(rc, "keywords"));
        }

        /// <summary>
        /// The exact bytes are compared after download and save, so any text decoding or line-end
        /// change on the way would fail the test.
        /// </summary>
        private static readonly byte[] SignatureBytes = { 0x30, 0x82, 0x01, 0x0A, 0x06, 0x09, 0xFF, 0x00, 0xC3, 0x28, 0x0D, 0x0A, 0x80 };
        private static readonly byte[] DocumentBytes = { 0x25, 0x50, 0x44, 0x46, 0x00, 0xE2, 0x82, 0xAC, 0xFE, 0xFF, 0x0A };

        /// <summary>
        /// The test's Delo server with a signed binary file on card 5, and the program connected to it
        /// </summary>
        private static async Task<FakeDeloServer> ConnectToServerWithCardAsync()
        {
            // updateDocRc refuses with a message, and the card's one file is served under the
            // handle "doc" while its signature is served under "sig".
            var server = new FakeDeloServer(new Dictionary<string, string>
            {
                ["getCurrentUserCl{isnLclassif"] = "{\"data\":{\"getCurrentUserCl\":{\"isnLclassif\":7,\"surnamePatron\":\"Иванов И.И.\",\"userCardsPg\":{\"items\":[]}}}}",
                ["docgroupClsPg"] = "{\"data\":{\"docgroupClsPg\":{\"items\":[]}}}",
                ["value:\\\"NzeyIdDocument"] = "{\"data\":{\"arDescriptsPg\":{\"items\":[{\"gqlApiName\":\"NzeyIdDocument\"}]}}}",
                ["arDescriptsPg"] = "{\"data\":{\"arDescriptsPg\":{\"items\":[{\"gqlApiName\":\"NumInKeep\"}]}}}",
                ["{isnDoc,freeNum"] = "{\"data\":{\"getDocRc\":{\"isnDoc\":5,\"freeNum\":\"01-05\",\"docDate\":\"2024-03-01T00:00:00\",\"securityCl\":null,\"refRubrics\":[]," +
                    "\"docgroupCl\":{\"arDocgroups\":[{\"arDescript\":{\"gqlApiName\":\"NzeyIdDocument\"}}]}}}}",
                ["{arRcValue{"] = "{\"data\":{\"getDocRc\":{\"arRcValue\":{\"nzeyIdDocument\":\"EO-1\"}}}}",
                ["{refFiles{"] = "{\"data\":{\"getDocRc\":{\"refFiles\":[{\"isnRefFile\":9,\"description\":\"a.pdf\",\"insDate\":\"2024-03-01T00:00:00\"}]}}}",
                ["refFileEdses"] = "{\"data\":{\"getRefFile\":{\"refFileEdses\":[{\"isnRefFileEds\":1,\"signDate\":\"2024-03-02T00:00:00\",\"signKindCl\":{\"classifName\":\"ЭЦП\"},\"blobHandle\":\"sig\"}]}}}",
                ["updateDocRc"] = "{\"data\":{\"updateDocRc\":{\"success\":false,\"message\":\"РК заблокирована\"}}}",
                ["archiveBlobHandle"] = "{\"data\":{\"getRefFile\":{\"isnRefFile\":9,\"description\":\"a.pdf\",\"blobHandle\":\"doc\",\"archiveBlobHandle\":null}}}",
            });
            // These handles match the blobHandle values in the canned answers.
            server.Files["sig"] = SignatureBytes;
            server.Files["doc"] = DocumentBytes;
            DeloProviderHolder.Init(DeloApiKind.Server);
            // The connect result is not checked here; the tests that use this helper rely on the
            // connected provider.
            await EosDeloConnectionManager.Connect(server.Url, null, "user", "pass", false);
            // The caller owns the server and must dispose it, which also stops the listener.
            return server;
        }

        [Fact]
        public async Task CardFromServer_KeepsBinaryFileAndSignature_AndAddedRequisitesUnderTheirLoginNames()
        {
            using (await ConnectToServerWithCardAsync())
            {
                // The value was answered under nzeyIdDocument and is looked up through
                // AP_NzeyIdDocument.
                var rc = EosLogic.GetEdRcOut(5);
                Assert.Equal("EO-1", AddPropsUtils.GetAddPropValue(rc, AddPropsUtils.AP_NzeyIdDocument));

                string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(dir);
                var file = Assert.Single(rc.Files);
                // The file is expected under its description, a.pdf, in the given folder, and the
                // signature at the path given.
                file.SaveToFile(dir);
                file.EDSes.Single().SaveToFile(Path.Combine(dir, "a.pdf.sig"));
                Assert.Equal(DocumentBytes, File.ReadAllBytes(Path.Combine(dir, "a.pdf")));
                Assert.Equal(SignatureBytes, File.ReadAllBytes(Path.Combine(dir, "a.pdf.sig")));
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public async Task CardFilesAreRead_AfterTheServerDropsTheSession()
        {
            using (var server = await ConnectToServerWithCardAsync())
            {
                // Every earlier sid is now refused with 403, and only a login issues a new one.
                // The card read can therefore succeed only if the program logs in again and
                // repeats its requests.
                server.DropSession();
                Assert.Single(Assert.Single(EosLogic.GetEdRcOut(5).Files).EDSes);
            }
        }

        [Fact]
        public async Task CaseClosing_RefusedForLackOfRights_FailsAfterAFewNewLogins()
        {
            using (var server = await ConnectToServerWithCardAsync())
            {
                // Every query now gets 403 UNAUTHORIZED_ACCESS. The operation must fail with an
                // exception after one to three new logins rather than retry without end.
                server.RefuseQueries = true;
                int logins = server.Logins;
                var closing = Task.Run(() => NomenclChanger.ChangeDeloStateAsync(100, DeloState.Закрыто));
                // The 30-second delay turns an endless retry into a test failure instead of a
                // hang.
                Assert.Same(closing, await Task.WhenAny(closing, Task.Delay(30000)));
                await Assert.ThrowsAnyAsync<Exception>(() => closing);
                Assert.InRange(server.Logins - logins, 1, 3);
            }
        }

        [Fact]
        public async Task AddedRequisiteWrittenThroughServer_ReportsItsRefusal()
        {
            using (var server = await ConnectToServerWithCardAsync())
            {
                // The name with underscores is expected to be sent in its login form,
                // nzeyIdDocument, and the server's refusal message is expected as the last error.
                Assert.False(StoredProcs.EDIT_AR(5, "Nzey_Id_Document", null, "EO-2"));
                Assert.Equal("РК заблокирована", StoredProcs.GetLastError());
                Assert.Contains(server.Queries, q => q.Contains("arRcValue:{nzeyIdDocument:\\\"EO-2\\\"}"));
            }
        }
    }
}
