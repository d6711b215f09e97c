/*
 * Checks start-up and view-model logic that runs without a window. It covers settings written to
 * and read back from the INI file, SQL connection strings, version comparison, compiled WPF
 * resources, and command and validation rules of several tab view models. Some of these are
 * reached by reflection into private fields and methods. ProgramStartTests shares the "AppFolders"
 * collection, so its settings path is not moved by other tests while it runs.
 * DeloProviderStartTests runs in its own non-parallel collection because it resets
 * DeloProviderHolder's static state and rebuilds the provider from the settings file.
 */
using EdDelo;
using MELVILIA.AIS.App;
using MELVILIA.AIS.App.ViewModels;
using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
using MELVILIA.AIS.App.Views.AppWindows;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using System;
using System.Collections;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using Xunit;

namespace SolteTia.Tests
{
    // The program's start-up logic that runs without a window: settings file, connections, versions
    // (one collection with the AppFolders tests: the settings folder follows AppFolders.HomeDir)
    [Collection("AppFolders")]
    public class ProgramStartTests
    {
        [Fact]
        public void Settings_AreWrittenToTheIniAndReadBack_WithPasswordsEncrypted()
        {
            var model = new IniSettingsModel
            {
                IPO_Server = "srv01",
                IPO_Base = "IPO_DB",
                IPO_Login = "archivist",
                IPO_Password = "Пароль-1",
                SED_Server = "delo01",
                SED_Login = "user",
                SED_Password = "delo-pass",
                NotificationShowTime = 7,
                GetOnlyPrivateCerts = true
            };

            // The settings folder may not exist yet under the current home folder, so it is
            // created before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(IniSettingsHelper.IniWorkFilePath));
            IniSettingsReaderWriter.WriteToIni(model, false);
            var text = File.ReadAllText(IniSettingsHelper.IniWorkFilePath);
            var read = IniSettingsReaderWriter.ReadFromIni();

            // Passwords must not appear as plain text in the file, yet they must read back
            // unchanged below.
            Assert.DoesNotContain("Пароль-1", text);
            Assert.DoesNotContain("delo-pass", text);
            // SED_WebUserPassword is never set on the model but reads back as "web_user", while
            // that text never appears in the file. The value therefore reaches the reader without
            // being stored in plain form.
            Assert.DoesNotContain("web_user", text);
            Assert.Equal("srv01", read.IPO_Server);
            Assert.Equal("IPO_DB", read.IPO_Base);
            Assert.Equal("archivist", read.IPO_Login);
            Assert.Equal("Пароль-1", read.IPO_Password);
            Assert.Equal("delo-pass", read.SED_Password);
            Assert.Equal("web_user", read.SED_WebUserPassword);
            Assert.Equal(7, read.NotificationShowTime);
            Assert.True(read.GetOnlyPrivateCerts);
        }

        [Fact]
        public void ConnectionString_NamesServerLoginAndDatabase_OnlyWhenGiven()
        {
            // The password holds a semicolon, which separates connection-string keys. Parsing the
            // result back as "p;w" shows the value is quoted rather than split.
            var withDb = new SqlConnectionStringBuilder(DatabaseLogic.BuildConnectionString("srv01", "IPO_DB", "archivist", "p;w"));
            var noDb = new SqlConnectionStringBuilder(DatabaseLogic.BuildConnectionString("srv01", null, "archivist", "p"));

            Assert.Equal("srv01", withDb.DataSource);
            Assert.Equal("IPO_DB", withDb.InitialCatalog);
            Assert.Equal("archivist", withDb.UserID);
            Assert.Equal("p;w", withDb.Password);
            // With a null database no catalog is named, and the builder reports it as an empty
            // string.
            Assert.Equal(string.Empty, noDb.InitialCatalog);
        }

        [Fact]
        public void VersionComparer_ComparesMajorFirst_ThenMinor()
        {
            // Parts are compared as numbers, major first. 3 > 2 gives Выше even though 10 > 0 in
            // the minor part.
            Assert.Equal(VersionCompareResult.Выше, VersionComparer.TargetVersionIs(new VersionModel("3.0"), new VersionModel("2.10")));
            // 9 < 10 numerically, so 2.9 is Ниже; a text comparison would put "9" after "10".
            Assert.Equal(VersionCompareResult.Ниже, VersionComparer.TargetVersionIs(new VersionModel("2.9"), new VersionModel("2.10")));
            // Only major and minor are compared, so the third part, 5, is ignored and the versions
            // are equal.
            Assert.Equal(VersionCompareResult.Равна, VersionComparer.TargetVersionIs(new VersionModel("2.10.5"), new VersionModel("2.10")));
        }

        [Fact]
        public void Resources_HoldTheStartupPage_AndTheListViewHeaderDictionary()
        {
            var assembly = typeof(IniSettingsModel).Assembly;
            // The compiled WPF resources are keyed by lower-case paths with XAML files stored as
            // .baml.
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("IPO.AIS.App.g.resources")))
            {
                var keys = reader.Cast<DictionaryEntry>().Select(x => (string)x.Key).ToList();
                // App.xaml: StartupUri="Views/AppWindows/AppMainWindow.xaml"
                Assert.Contains("views/appwindows/appmainwindow.baml", keys);

                // GetResourceData returns the raw BAML bytes. The key names appear in them as
                // text, so a substring search finds them.
                reader.GetResourceData("wpfcustomcontrols/generic.baml", out _, out var baml);
                var text = Encoding.UTF8.GetString(baml);
                foreach (var key in new[] { "HeaderTemplateClean", "HeaderTemplateArrowUp", "HeaderTemplateArrowDown", "SortableHeaderStyle" })
                    Assert.Contains(key, text);
            }
        }

        [Fact]
        public void SignKinds_TickedInTab070_SurviveTheStoredText()
        {
            var vm = new Tab070_SystemParametersUC_ViewModel();
            foreach (var kind in new[] { "Не определен", "Утверждающая", "Согласующая" })
                vm.SignKindsToSentList.Add(new CheckBoxItem(kind) { IsChecked = kind != "Согласующая" });

            // CheckedSignsKinds is the stored text form, and the array property splits it back.
            // Only the two ticked kinds must come out, in their original order.
            var aisItem = new AIS_ITEM { SignsKindsToSendInEoPackage = vm.CheckedSignsKinds };

            Assert.Equal(new[] { "Не определен", "Утверждающая" }, aisItem.SignsKindsToSendInEoPackageArray);
        }

        // Tab050: "Передать", "Пауза", "Прервать" and "Статус ПСО" at the statuses the sender sets
        [Fact]
        public void Tab050Commands_FollowThePsoSendingStatus()
        {
            var vm = new Tab050_TransferingToAisUC_ViewModel();
            // _selectedPso is private, so it is set by reflection to drive CanExecute without any
            // UI selection.
            var selected = typeof(Tab050_TransferingToAisUC_ViewModel).GetField("_selectedPso", BindingFlags.NonPublic | BindingFlags.Instance);
            // Each string gives the expected CanExecute of Send, Pause, Stop and PSO status, in
            // that order, with '+' for enabled. For example, at _120 Send and Stop are enabled.
            var offered = new[]
            {
                (PsoStatusKind._110_ИдетАвтОтпрПакетов, "-+--"),
                (PsoStatusKind._120_АвтОтпрПриостСлужбой, "+-+-"),
                (PsoStatusKind._151_АвтОтпрПрервПольз, "--+-"),
                (PsoStatusKind._210_СтатусПСОвАИСОтклонена, "+--+"),
            };
            foreach (var (status, commands) in offered)
            {
                selected.SetValue(vm, new PsoViewModel { Status = status });
                var actual = string.Concat(new[] { vm.AddSendRequestCommand, vm.PauseSendingCommand, vm.StopSendingCommand, vm.GetPsoStatusCommand }
                    .Select(c => c.CanExecute(null) ? '+' : '-'));
                // The message carries the status and the actual pattern, so a failure shows which
                // status broke.
                Assert.True(commands == actual, status + ": " + actual);
            }
        }

        // Tab090: records of a dictionary file are taken only with codes of the dictionary's form
        [Fact]
        public void DictionaryImport_RefusesMalformedCodes_AndTakesTwoDigitClasses()
        {
            var vm = new DictionaryImportFileDialogVM(2, 0, 0, null);
            // Calls a private factory by name with the XML root element; a null result means the
            // record was refused.
            Func<string, string, object> create = (method, xml) =>
            {
                var doc = new System.Xml.XmlDocument();
                doc.LoadXml(xml);
                return typeof(DictionaryImportFileDialogVM).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(vm, new object[] { doc.DocumentElement });
            };
            // A code containing a non-digit is refused, while "012" is taken with its leading
            // zero.
            Assert.Null(create("CreateType", "<Item><Name>Акт</Name><Code>1x2</Code></Item>"));
            Assert.NotNull(create("CreateType", "<Item><Name>Акт</Name><Code>012</Code></Item>"));
            // Classes take exactly two digits: "12" passes and "123" does not.
            Assert.NotNull(create("CreateClass", "<Item><Name>Финансы</Name><Code>12</Code></Item>"));
            Assert.Null(create("CreateClass", "<Item><Name>Финансы</Name><Code>123</Code></Item>"));
            // A language record with these codes is refused.
            Assert.Null(create("CreateLang", "<Item><Name>Русский</Name><Code_Num>570</Code_Num><Code>ру</Code></Item>"));
        }

        // Sorting a list view column with empty values: the order is the same whichever item comes first
        [Fact]
        public void ColumnSort_PutsEmptyValuesOnOneSide_InBothDirections()
        {
            var empty = new DELO_LIST_ITEM();
            var one = new DELO_LIST_ITEM { IndexInInventory = 1 };
            foreach (var direction in new[] { System.ComponentModel.ListSortDirection.Ascending, System.ComponentModel.ListSortDirection.Descending })
            {
                var comparer = new MELVILIA.AIS.App.WpfCustomControls.BetterComparer(nameof(DELO_LIST_ITEM.IndexInInventory), direction);
                // Two items with no value compare equal.
                Assert.Equal(0, comparer.Compare(empty, new DELO_LIST_ITEM()));
                // Swapping the arguments must flip the sign in each direction. If Compare(one,
                // empty) is 1, Compare(empty, one) must be -1, or a sort would depend on input
                // order.
                Assert.Equal(-Math.Sign(comparer.Compare(one, empty)), Math.Sign(comparer.Compare(empty, one)));
            }
        }

        [Fact]
        public void ChangePassword_IsValid_OnlyWhenBothFieldsMatchExactly()
        {
            var vm = new ChangePasswordWindow_ViewModel { NewPassword = "Secret1" };
            // With the confirmation still unset the pair is invalid. The comparison is
            // case-sensitive, so "secret1" also fails.
            Assert.False(vm.IsPasswordsValidated);
            vm.NewPasswordConfirm = "secret1";
            Assert.False(vm.IsPasswordsValidated);
            vm.NewPasswordConfirm = "Secret1";
            Assert.True(vm.IsPasswordsValidated);
        }
    }

    /// <summary>
    /// DisableParallelization makes xUnit run this collection with no other test running, so
    /// nothing else sees DeloProviderHolder while it is reset.
    /// </summary>
    [CollectionDefinition("DeloProvider", DisableParallelization = true)]
    public class DeloProviderCollection { }

    // Runs after the parallel tests (the Delo tests use the same DeloProviderHolder): the provider is made anew
    [Collection("DeloProvider")]
    public class DeloProviderStartTests
    {
        [Fact]
        public void SettingsLoad_CreatesTheDeloDatabaseProvider()
        {
            // The old provider is kept so the NotSame check can show that a new instance replaced
            // it.
            var before = DeloProviderHolder.CurrentProvider;
            // Clearing the private static _initialized flag lets the reload below build the
            // provider again.
            typeof(DeloProviderHolder).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Directory.CreateDirectory(Path.GetDirectoryName(IniSettingsHelper.IniWorkFilePath));
            // A default model is written so the reload reads a known settings file.
            IniSettingsReaderWriter.WriteToIni(new IniSettingsModel(), false);

            IniSettingsHelper.ReloadSettingsFromIniFile();

            // With default settings the reload creates an EapiProvider.
            Assert.IsType<EapiProvider>(DeloProviderHolder.CurrentProvider);
            Assert.NotSame(before, DeloProviderHolder.CurrentProvider);
        }
    }
}
