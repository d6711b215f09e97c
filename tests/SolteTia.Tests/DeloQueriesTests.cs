/*
 * Checks the GraphQL texts the program sends in server mode and how it maps the answers. Each test
 * gets its own FakeDeloServer with per-test answers plus a common login set. Each test logs in
 * through ConnectAsync, makes calls into SqlQueriesCustom, ApiQueriesCustom, AddPropsUtils or
 * NomenclChanger, and asserts both the results and the recorded query bodies. The last test makes
 * one call of each kind and parses every recorded body as GraphQL.
 */
using EdDelo;
using GraphQLParser;
using Newtonsoft.Json.Linq;
using SolteTia.TelleNor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace SolteTia.Tests
{
    [Collection("Delo server")]
    public class DeloQueriesTests
    {
        /// <summary>
        /// Shared docRc fields spliced into each journal item, so that items differ only in number,
        /// date, links and requisites.
        /// </summary>
        private const string Doc = "\"kindDoc\":1,\"eDocument\":1,\"annotat\":\"Письмо\",\"note\":null,\"securityCl\":{\"grifName\":\"Общий\"},\"docSignsPg\":{\"items\":[]},\"refLettersPg\":{\"items\":[]}," +
            "\"refCorrespsPg\":{\"items\":[{\"organizCl\":{\"classifName\":\"ООО Ромашка\"}}]},\"refFiles\":[{\"edsCnt\":1}]";

        /// <summary>Logs in to the test's own Delo server; the answers here go first, then the login's.</summary>
        private static async Task<FakeDeloServer> ConnectAsync(Dictionary<string, string> answers)
        {
            // Added to the caller's dictionary after its own keys. The requisite-specific keys
            // come before the general arDescriptsPg key, because a query for a named requisite
            // also contains that fragment.
            answers["value:\\\"NumInKeep"] = "{\"data\":{\"arDescriptsPg\":{\"items\":[{\"gqlApiName\":\"NumInKeep\"}]}}}";
            answers["value:\\\"NoteInInven"] = "{\"data\":{\"arDescriptsPg\":{\"items\":[{\"gqlApiName\":\"NoteInInven\"}]}}}";
            answers["arDescriptsPg"] = "{\"data\":{\"arDescriptsPg\":{\"items\":[{\"gqlApiName\":\"Keywords\"}]}}}";
            // A rights string of 23 '1' gives home card 0.1. every permission, so a call filtered
            // by any right sees it.
            answers["getCurrentUserCl{isnLclassif"] = "{\"data\":{\"getCurrentUserCl\":{\"isnLclassif\":7,\"surnamePatron\":\"Иванов И.И.\",\"userCardsPg\":{\"items\":[" +
                "{\"homeCard\":1,\"funclist\":\"" + new string('1', 23) + "\",\"card\":{\"isnNode\":11,\"due\":\"0.1.\",\"classifName\":\"Канцелярия\"}}]}}}}";
            answers["docgroupClsPg"] = "{\"data\":{\"docgroupClsPg\":{\"items\":[]}}}";
            answers["userCabinetsPg"] = "{\"data\":{\"getCurrentUserCl\":{\"userCardsPg\":{\"items\":[{\"userCabinetsPg\":{\"items\":[{\"isnCabinet\":5}]}}]}}}}";
            var server = new FakeDeloServer(answers);
            DeloProviderHolder.Init(DeloApiKind.Server);
            Assert.True(await EosDeloConnectionManager.Connect(server.Url, null, "user", "pass", false));
            return server;
        }

        [Fact]
        public async Task DocumentListOfCase_IsOrderedByNumberInCase_WithInventoryNoteAndLinks()
        {
            // numInKeep comes once as the number 2 and once as the string "1"; both are expected
            // to read as integers.
            var answers = new Dictionary<string, string>
            {
                ["journalsPg"] = "{\"data\":{\"journalsPg\":{\"totalCount\":2,\"items\":[" +
                    "{\"docRc\":{\"isnDoc\":1,\"freeNum\":\"1\",\"docDate\":\"2024-01-10T00:00:00\"," + Doc + ",\"refLinks\":[{\"isnLinkedDoc\":2}],\"arRcValue\":{\"numInKeep\":2,\"noteInInven\":\"лист 5\"}}}," +
                    "{\"docRc\":{\"isnDoc\":2,\"freeNum\":\"2\",\"docDate\":\"2024-02-10T00:00:00\"," + Doc + ",\"refLinks\":[],\"arRcValue\":{\"numInKeep\":\"1\",\"noteInInven\":null}}}]}}}",
            };
            using (var server = await ConnectAsync(answers))
            {
                var docs = await SqlQueriesCustom.GetDocRCsByNomenclIsnAsync(300);

                // Ordered by NumInKeep, so card 2, with number 1, comes before card 1, with number
                // 2.
                Assert.Equal(new[] { 2, 1 }, docs.Select(x => x.Isn));
                Assert.Equal(new[] { 1, 2 }, docs.Select(x => x.NumInKeep));
                Assert.Equal("лист 5", docs[1].InInvAnnotation);
                Assert.Null(docs[0].InInvAnnotation);
                // HasRefDoc follows whether refLinks has items.
                Assert.True(docs[1].HasRefDoc);
                Assert.False(docs[0].HasRefDoc);
                Assert.Equal(docs[1].NumGroup, docs[0].NumGroup);
                // The filter on case ISN 300 and the numInKeep requisite must both appear in the
                // query.
                Assert.Contains(server.Queries, q => q.Contains("isnNomenc:{equal:{value:300}}") && q.Contains("arRcValue{numInKeep"));
            }
        }

        [Fact]
        public async Task ApproveDateOfIncomingCard_IsTheCorrespondentsDate()
        {
            var answers = new Dictionary<string, string>
            {
                ["refCorresps{correspDate}"] = "{\"data\":{\"source\":{\"items\":[{\"docDate\":\"2024-03-01T00:00:00\",\"refCorresps\":[{\"correspDate\":\"2024-02-20T00:00:00\"}]}]}}}",
            };
            // The incoming card's approve date is expected from correspDate, 2024-02-20, not from
            // docDate, 2024-03-01.
            using (await ConnectAsync(answers))
                Assert.Equal(new DateTime(2024, 2, 20), await SqlQueriesCustom.GetRcApproveDate(5, RcType.Входящий));
        }

        [Fact]
        public async Task AddedRequisiteCheck_IsTrueOnlyForOneInTheDatabase()
        {
            // Each key ends where the name filter closes and totalCount follows, so the existence
            // query for that name matches here before the generic requisite keys added by
            // ConnectAsync. A totalCount of 1 means present and 0 means absent.
            var answers = new Dictionary<string, string>
            {
                ["NumInKeep\\\"}}}){totalCount"] = "{\"data\":{\"arDescriptsPg\":{\"totalCount\":1}}}",
                ["NoteInInven\\\"}}}){totalCount"] = "{\"data\":{\"arDescriptsPg\":{\"totalCount\":0}}}",
            };
            using (await ConnectAsync(answers))
            {
                Assert.True(await AddPropsUtils.IsDpExistsInDbAsync("NumInKeep"));
                Assert.False(await AddPropsUtils.IsDpExistsInDbAsync("NoteInInven"));
            }
        }

        [Fact]
        public async Task DepartmentsForDeposit_AreListed_WhenTheParentIsNotVisible()
        {
            // Department 11's parent, node 9, is answered as not found, so the listing must still
            // return the department without its parent.
            var answers = new Dictionary<string, string>
            {
                ["departmentDue:{in:[{value:\\\"0.1.\\\"}]}"] = "{\"data\":{\"departmentsPg\":{\"items\":[{\"due\":\"0.9.1.\",\"isnHighNode\":9,\"isnNode\":11,\"classifName\":\"Канцелярия\"," +
                    "\"deleted\":0,\"isNode\":0,\"departmentDue\":\"0.1.\",\"departmentIndex\":\"01\",\"startDate\":null,\"endDate\":null}]}}}",
                ["isnNode:{in:[9]}"] = "{\"data\":{\"departmentsPg\":{\"items\":[]}}}",
            };
            using (await ConnectAsync(answers))
            {
                var listing = ApiQueriesCustom.GetDepartmentsByDepositRightAsync();
                // The 30-second delay turns a hang into a test failure.
                Assert.Same(listing, await Task.WhenAny(listing, Task.Delay(30000)));
                Assert.Equal(11, Assert.Single(await listing).ISN_NODE);
            }
        }

        [Fact]
        public async Task QueryTexts_SentInServerMode_ParseAsGraphQL()
        {
            var answers = new Dictionary<string, string>
            {
                ["departmentDue:{in:[{value:\\\"0.1.\\\"}]}"] = "{\"data\":{\"departmentsPg\":{\"items\":[{\"due\":\"0.1.\",\"isnHighNode\":0,\"isnNode\":11,\"classifName\":\"Канцелярия\"," +
                    "\"deleted\":0,\"isNode\":0,\"departmentDue\":\"0.1.\",\"departmentIndex\":\"01\",\"startDate\":null,\"endDate\":null}]}}}",
                ["getNomenklCl"] = "{\"data\":{\"getNomenklCl\":{\"closed\":0}}}",
                ["journalsPg"] = "{\"data\":{\"journalsPg\":{\"totalCount\":0,\"items\":[]}}}",
                ["rubricClsPg"] = "{\"data\":{\"source\":{\"items\":[]}}}",
            };
            using (var server = await ConnectAsync(answers))
            {
                // With every right on card 0.1., the matching department is expected with
                // EST_PRAVO set.
                var department = Assert.Single(await ApiQueriesCustom.GetDepartmentsByDepositRightAsync());
                Assert.Equal("0.1.", department.DUE);
                Assert.True(department.EST_PRAVO);

                var cards = ApiQueriesCustom.GetCardList();
                // One call per query kind; most get no fitting answer, so only the sending of a
                // query is checked.
                var calls = new Func<Task>[]
                {
                    () => SqlQueriesCustom.GetDepartmentsAsync(),
                    () => SqlQueriesCustom.GetDepartments(false),
                    () => SqlQueriesCustom.GetDepartmentByIsnAsync(11),
                    () => SqlQueriesCustom.SelectDepByIsnNodeToAsync(11),
                    () => SqlQueriesCustom.GetDepartmentsIndexByDueAsync("0.1."),
                    () => SqlQueriesCustom.GetDepartmentNameByDueCodeAsync("0.1."),
                    () => SqlQueriesCustom.GetCardIndexDepForGraf(cards, false),
                    () => SqlQueriesCustom.GetNomenclListForDepartmentAsync("0.1."),
                    () => SqlQueriesCustom.GetNomenclByIsnAsync(100),
                    () => SqlQueriesCustom.GetDocRCsByNomenclIsnAsync(100),
                    () => SqlQueriesCustom.GetRubricsByPrefixAsync("01"),
                    () => SqlQueriesCustom.GetRcOwnerAsync(RcType.Входящий, 1),
                    () => SqlQueriesCustom.GetSignKindsAsync(),
                    () => SqlQueriesCustom.GetEdsTypeIsnByNameAsync("ЭЦП \"А\""),
                    () => SqlQueriesCustom.GetRcApproveDate(1, RcType.Входящий),
                    () => NomenclChanger.ChangeDeloStateAsync(100, DeloState.Закрыто),
                };
                foreach (var call in calls)
                {
                    // The count must grow, so each call sends at least one query even when it then
                    // fails.
                    int sent = server.Queries.Count;
                    // Only the query text matters here; most calls get no fitting answer and fail after sending it.
                    try { await call(); } catch (Exception) { }
                    Assert.True(server.Queries.Count > sent);
                }

                // At least one recorded body must be a mutation.
                Assert.Contains(server.Queries, q => q.Contains("mutation"));
                // Each recorded body is JSON whose query field holds the GraphQL text;
                // Parser.Parse throws on text that is not valid GraphQL, and that fails the test.
                foreach (var body in server.Queries)
                    Parser.Parse((string)JObject.Parse(body)["query"]);
            }
        }
    }
}
