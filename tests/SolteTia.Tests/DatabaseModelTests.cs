/*
 * Builds the Entity Framework 6 model from every DbSet of IPOContext for SQL Server and produces
 * its create script without a database, then checks the tables and key columns in it.
 * EntityRulesTests checks the case-numbering and XML-numbering rules of PSO_LIST_ITEM and
 * PSO_XML_ITEM. It also calls a private helper of PsoXmlController through reflection.
 */
using SolteTia.Database;
using SolteTia.Enums;
using System;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Xunit;
using Xunit.Abstractions;

namespace SolteTia.Tests
{
    public class DatabaseModelTests
    {
        private readonly ITestOutputHelper _output;

        public DatabaseModelTests(ITestOutputHelper output)
        {
            _output = output;
        }

        [Fact]
        public void Model_BuildsForSqlServer_AndScriptCreatesEveryTable()
        {
            // The model comes from a new DbModelBuilder with each entity type registered, not from
            // constructing IPOContext.
            var builder = new DbModelBuilder();
            // Reflection collects the element type T of each public DbSet<T> property; properties
            // of any other type are skipped.
            var sets = typeof(IPOContext).GetProperties()
                .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                .Select(p => p.PropertyType.GetGenericArguments()[0]).ToList();
            // Entity<T> is generic, so MakeGenericMethod binds it to each runtime type before the
            // call.
            var entity = typeof(DbModelBuilder).GetMethod(nameof(DbModelBuilder.Entity));
            foreach (var type in sets)
                entity.MakeGenericMethod(type).Invoke(builder, null);

            // The provider name and the manifest token "2008" let Build create the store model
            // without opening a connection. Compile then produces the model used to create the
            // ObjectContext.
            var model = builder.Build(new DbProviderInfo("System.Data.SqlClient", "2008")).Compile();
            string script;
            // CreateDatabaseScript only renders DDL text from the model; the connection string
            // points at no server and supplies only the provider.
            using (var context = model.CreateObjectContext<ObjectContext>(new SqlConnection("Data Source=(none);Initial Catalog=IPO")))
                script = context.CreateDatabaseScript();
            // The script goes to the test output, so a failed check can be compared against the
            // full DDL.
            _output.WriteLine(script);

            // Each of the 31 names must appear as a lower-case "create table" statement in the dbo
            // schema.
            foreach (var table in new[] { "CHECKIN", "PSO_LIST", "PSO_XML", "PSO_PARAMS", "DELO_LIST", "DELO_XML", "DOC_XML", "DOC_FILES",
                "DOC_FILES_EDS", "DOC_LANGUAGES", "DOC_TYPE_CL", "DOC_CLASS_CL", "DOC_LANGUAGE_CL", "INNINV_XML", "INNINV_PARAMS", "IPO_FILES",
                "IPO_FILES_CONTENTS", "IPO_FILES_EDSES", "IPO_USERS", "IPO_USER_ACTIVITIES", "AIS_ITEMS", "AIS_OWNERS", "LICENCE_ITEMS",
                "DELIVERY_PLAN", "SEDINAIS", "WEB_REQUESTS", "WEB_SENT_PACKAGES", "WEB_SENT_PACKAGES_ELEMENTS", "WEB_RECEIVED_PACKAGES",
                "WEB_RECEIVED_PACKAGES_ELEMENTS", "WEB_PACKAGES_CONTENTS" })
                Assert.Contains($"create table [dbo].[{table}]", script);

            // The inventory is linked to its case by DELO_LIST_ITEMID; the case's current inventory is one column, IDXmlInInv
            Assert.Contains("[DELO_LIST_ITEMID] [int] null", script);
            Assert.Contains("foreign key ([IDXmlInInv]) references [dbo].[INNINV_XML]", script);
            // Without this check, a second foreign key named by convention could sit beside
            // IDXmlInInv and the checks above would still pass.
            Assert.DoesNotContain("ActualInnInv_Id", script);
        }
    }

    public class EntityRulesTests
    {
        /// <summary>
        /// NewPso builds a PSO whose first case number is 5, with the given number of empty cases
        /// attached; FillBy later copies its values.
        /// </summary>
        private static PSO_LIST_ITEM NewPso(int delos)
        {
            var pso = new PSO_LIST_ITEM { BeginDeloNumber = 5, NumberIndex = "7", Title = "Опись", Year = 2024, EPK = true, Send_FIO = "Иванов" };
            for (int i = 0; i < delos; i++)
                pso.Delos.Add(new DELO_LIST_ITEM());
            return pso;
        }

        [Fact]
        public void CalculateEndNumber_WithoutCases_LeavesNoEndNumber()
        {
            var pso = NewPso(0);
            // With no cases there is nothing to count, so EndDeloNumber stays null instead of
            // becoming a number.
            pso.CalculateEndNumber();
            Assert.Null(pso.EndDeloNumber);
        }

        [Fact]
        public void PsoXmlFillBy_CopiesThePso_AndContinuesTheXmlNumbering()
        {
            var pso = NewPso(2);
            // Two cases starting at 5 give EndDeloNumber 6 (5 + 2 − 1), which FillBy copies.
            pso.CalculateEndNumber();

            var first = new PSO_XML_ITEM();
            // The asserts show that 12 ends up in FundNumber and 1 in NumberXmlInPSO, and that the
            // status starts at _020_XmlДляПСОПодпЭЦП.
            first.FillBy(pso, 12, 1);
            Assert.Equal(1, first.NumberXmlInPSO);
            Assert.Equal(6, first.EndDeloNumber);
            Assert.Equal(12, first.FundNumber);
            Assert.True(first.EPK);
            Assert.Equal("Иванов", first.Send_FIO);
            Assert.Equal(PsoStatusKind._020_XmlДляПСОПодпЭЦП, first.Status);

            // Setting the same item twice must leave a single entry in ActualXmls, so a duplicate
            // is not added.
            pso.SetActualPsoXml(first);
            pso.SetActualPsoXml(first);
            var second = new PSO_XML_ITEM();
            second.FillBy(pso, 12, 2);
            Assert.Equal(2, second.NumberXmlInPSO);
            Assert.Single(pso.ActualXmls);

            // FillBy requires an end number; with EndDeloNumber null it throws
            // InvalidOperationException, so CalculateEndNumber must run first.
            pso.EndDeloNumber = null;
            Assert.Throws<InvalidOperationException>(() => new PSO_XML_ITEM().FillBy(pso, 12, 3));
        }

        // "Создать XML" (Tab040) reads the languages of a case's documents from its current inner inventory, before the case has its own XML
        [Fact]
        public void PsoXmlCreation_ReadsTheLanguagesOfTheCurrentInnerInventory()
        {
            // The two documents share "ru". The helper is expected to return distinct codes in
            // sorted order: {ru, be} and {ru} give be, ru.
            var inventory = new INNINV_XML_ITEM();
            inventory.DocXmls.Add(new DOC_XML_ITEM { DocLang = { new DOC_LANGUAGE { Code = "ru" }, new DOC_LANGUAGE { Code = "be" } } });
            inventory.DocXmls.Add(new DOC_XML_ITEM { DocLang = { new DOC_LANGUAGE { Code = "ru" } } });
            var delo = new DELO_LIST_ITEM { ActualInnInv = inventory };

            // GetAllLanguages is private and static, so it is found by name. If it is renamed,
            // GetMethod returns null and Invoke throws NullReferenceException.
            var languages = typeof(MELVILIA.AIS.App.PsoXmlController).GetMethod("GetAllLanguages", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { delo });
            Assert.Equal(new[] { "be", "ru" }, languages);
        }
    }
}
