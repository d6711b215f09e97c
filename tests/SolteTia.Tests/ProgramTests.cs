using MELVILIA.AIS.App;
using SolteTia.Enums;
using System;
using System.Data.SqlClient;
using System.IO;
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

            Directory.CreateDirectory(Path.GetDirectoryName(IniSettingsHelper.IniWorkFilePath));
            IniSettingsReaderWriter.WriteToIni(model, false);
            var text = File.ReadAllText(IniSettingsHelper.IniWorkFilePath);
            var read = IniSettingsReaderWriter.ReadFromIni();

            Assert.DoesNotContain("Пароль-1", text);
            Assert.DoesNotContain("delo-pass", text);
            Assert.Equal("srv01", read.IPO_Server);
            Assert.Equal("IPO_DB", read.IPO_Base);
            Assert.Equal("archivist", read.IPO_Login);
            Assert.Equal("Пароль-1", read.IPO_Password);
            Assert.Equal("delo-pass", read.SED_Password);
            Assert.Equal(7, read.NotificationShowTime);
            Assert.True(read.GetOnlyPrivateCerts);
        }

        [Fact]
        public void ConnectionString_NamesServerLoginAndDatabase_OnlyWhenGiven()
        {
            var withDb = new SqlConnectionStringBuilder(DatabaseLogic.BuildConnectionString("srv01", "IPO_DB", "archivist", "p;w"));
            var noDb = new SqlConnectionStringBuilder(DatabaseLogic.BuildConnectionString("srv01", null, "archivist", "p"));

            Assert.Equal("srv01", withDb.DataSource);
            Assert.Equal("IPO_DB", withDb.InitialCatalog);
            Assert.Equal("archivist", withDb.UserID);
            Assert.Equal("p;w", withDb.Password);
            Assert.Equal(string.Empty, noDb.InitialCatalog);
        }

        [Fact]
        public void VersionComparer_ComparesMajorFirst_ThenMinor()
        {
            Assert.Equal(VersionCompareResult.Выше, VersionComparer.TargetVersionIs(new VersionModel("3.0"), new VersionModel("2.10")));
            Assert.Equal(VersionCompareResult.Ниже, VersionComparer.TargetVersionIs(new VersionModel("2.9"), new VersionModel("2.10")));
            Assert.Equal(VersionCompareResult.Равна, VersionComparer.TargetVersionIs(new VersionModel("2.10.5"), new VersionModel("2.10")));
        }
    }
}
