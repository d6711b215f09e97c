/*
 * Checks that AppFolders creates its working folders under a chosen home folder, and that each
 * logger writes to the file the log report opens for its LoggerType. Both test classes set the
 * static AppFolders.HomeDir, and they share the "AppFolders" xUnit collection, so they run one
 * after the other and not in parallel.
 */
using SolteTia.Constants;
using SolteTia.Loggers;
using EdExtensions;
using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SolteTia.Tests
{
    [Collection("AppFolders")]
    public class AppFoldersTests
    {
        [Fact]
        public void UpdateDirectories_CreatesFoldersUnderHome()
        {
            // A unique folder under the temp path keeps separate runs from colliding.
            var home = Path.Combine(Path.GetTempPath(), "ipo-home-" + Guid.NewGuid().ToString("N"));
            AppFolders.HomeDir = home;
            // UpdateDirectories must run after HomeDir is set; the folder properties are derived
            // from it.
            AppFolders.UpdateDirectories();

            foreach (var folder in new[] { "IN", "OUT", "TEMP", "EXPORT", "LOGS", "RCFILES", "DelFilesFromRK", "PrintDocuments" })
                Assert.True(Directory.Exists(Path.Combine(home, folder)), folder);
            Assert.Equal(Path.Combine(home, "DelFilesFromRK"), AppFolders.Folder_DelFilesFromRK);
            // The recursive delete removes the whole tree; it does not run if an assertion above
            // fails.
            Directory.Delete(home, true);
        }
    }

    [Collection("AppFolders")]
    public class LoggersTests
    {
        [Fact]
        public void EachLogger_WritesTheFileThatReportWindowReadsForItsType()
        {
            // A home folder given by -homedir=, set up as App.OnStartup does
            AppFolders.HomeDir = Path.Combine(Path.GetTempPath(), "ipo-home-" + Guid.NewGuid().ToString("N"));
            AppFolders.UpdateDirectories();
            // The logs folder is published to NLog's global diagnostics context under LOGS before
            // any logger writes. The checks below expect each file inside Folder_LOGS.
            NLog.GlobalDiagnosticsContext.Set("LOGS", AppFolders.Folder_LOGS);
            // A fresh mark ties every expected line to this run, so text left by earlier runs
            // cannot satisfy the asserts.
            var mark = Guid.NewGuid().ToString("N");
            var loggers = new Dictionary<LoggerType, Action<string>>
            {
                [LoggerType.Trace] = m => TraceLogger.Instance.Write(m),
                [LoggerType.Pso] = m => PsoLogger.Instance.Write(m),
                [LoggerType.InnInv] = m => InnInvLogger.Instance.Write(m),
                [LoggerType.Sender] = m => SenderLogger.Instance.Write(m),
                [LoggerType.ArchiveKeeping] = m => ArchiveKeepengLogger.Instance.Write(m),
            };
            foreach (var logger in loggers)
                logger.Value(logger.Key + " " + mark);
            // The exception carries an inner exception. Only the Pso file is expected to contain
            // the inner message, which shows the inner exception is written too.
            PsoLogger.Instance.Write(new Exception("внешнее", new InvalidOperationException("причина " + mark)));
            var report = new List<string>();
            // PushInfo is expected to append the message, unchanged, to the report list it
            // receives by ref.
            PsoLogger.Instance.PushInfo("в отчет " + mark, ref report);
            // Flush makes the targets write any buffered entries before the files are read.
            NLog.LogManager.Flush();

            foreach (var type in loggers.Keys)
            {
                // ReportWindow: AppFolders.Folder_LOGS + the type's description (Windows separators), opened by File.OpenRead
                var path = (AppFolders.Folder_LOGS + type.GetDescription()).Replace('\\', Path.DirectorySeparatorChar);
                using (var stream = File.OpenRead(path))
                using (var reader = new StreamReader(stream))
                {
                    var log = reader.ReadToEnd();
                    // The expected text begins with the test method name and a colon, so the
                    // layout is expected to include the calling method.
                    Assert.Contains("EachLogger_WritesTheFileThatReportWindowReadsForItsType: " + type + " " + mark, log);
                    // Comparing two booleans makes the inner-exception text required in the Pso
                    // file and forbidden in every other file.
                    Assert.Equal(type == LoggerType.Pso, log.Contains("причина " + mark));
                }
            }
            Assert.Equal(new[] { "в отчет " + mark }, report);
            // ReportWindow's File.OpenRead is refused on Windows while a target keeps the file open for writing
            Assert.All(NLog.LogManager.Configuration.AllTargets.OfType<NLog.Targets.FileTarget>(), target => Assert.False(target.KeepFileOpen));
        }
    }
}
