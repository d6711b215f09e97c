using SolteTia.Constants;
using SolteTia.Loggers;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SolteTia.Tests
{
    [Collection("AppFolders")]
    public class AppFoldersTests
    {
        [Fact]
        public void UpdateDirectories_CreatesFoldersUnderHome_AndClearTempEmptiesTemp()
        {
            var home = Path.Combine(Path.GetTempPath(), "ipo-home-" + Guid.NewGuid().ToString("N"));
            AppFolders.HomeDir = home;
            AppFolders.UpdateDirectories();

            foreach (var folder in new[] { "IN", "OUT", "TEMP", "EXPORT", "LOGS", "RCFILES", "DelFilesFromRK", "PrintDocuments" })
                Assert.True(Directory.Exists(Path.Combine(home, folder)), folder);
            Assert.Equal(Path.Combine(home, "DelFilesFromRK"), AppFolders.Folder_DelFilesFromRK);

            Directory.CreateDirectory(Path.Combine(AppFolders.Folder_TEMP, "a", "b"));
            File.WriteAllText(Path.Combine(AppFolders.Folder_TEMP, "a", "b", "f.txt"), "x");
            File.WriteAllText(Path.Combine(AppFolders.Folder_TEMP, "g.txt"), "x");
            AppFolders.ClearTemp();

            Assert.Empty(Directory.GetFileSystemEntries(AppFolders.Folder_TEMP));
            Assert.True(Directory.Exists(AppFolders.Folder_IN));
            Directory.Delete(home, true);
        }
    }

    public class LoggersTests
    {
        private static string ReadLog(string loggerName)
        {
            NLog.LogManager.Flush();
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LOGS");
            var file = Directory.GetFiles(dir, loggerName + "_*.log").Single();
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Fact]
        public void Loggers_WriteThroughNLogToTheirOwnFile_AndTraceCanBeSwitchedOff()
        {
            var mark = Guid.NewGuid().ToString("N");
            PsoLogger.Instance.Write("сообщение " + mark);
            PsoLogger.Instance.Write(new Exception("внешнее", new InvalidOperationException("причина " + mark)));
            var report = new System.Collections.Generic.List<string>();
            PsoLogger.Instance.PushInfo("в отчет " + mark, ref report);

            var log = ReadLog(nameof(PsoLogger));
            Assert.Contains("Loggers_WriteThroughNLogToTheirOwnFile_AndTraceCanBeSwitchedOff: сообщение " + mark, log);
            Assert.Contains("причина " + mark, log);
            Assert.DoesNotContain("внешнее", log);
            Assert.Equal(new[] { "в отчет " + mark }, report);

            LogManager.SetEnableTraceLog(false);
            try
            {
                PsoLogger.Instance.Write("скрыто " + mark);
                Assert.DoesNotContain("скрыто " + mark, ReadLog(nameof(PsoLogger)));
            }
            finally
            {
                LogManager.SetEnableTraceLog(true);
            }
            PsoLogger.Instance.Write("снова " + mark);
            Assert.Contains("снова " + mark, ReadLog(nameof(PsoLogger)));
        }
    }
}
