/*
 * Maps each LoggerType to its log-file path fragment through a dictionary that the static
 * constructor fills once and GetLoggerPath reads.
 */
using System.Collections.Generic;

namespace SolteTia.Enums
{
    public static class LoggerTypeExtensions
    {
        private static Dictionary<LoggerType, string> _paths;

        static LoggerTypeExtensions()
        {
            _paths = new Dictionary<LoggerType, string>(5);
            // These strings repeat the Description attributes on LoggerType as separate literals,
            // so a change to one does not carry over to the other.
            _paths.Add(LoggerType.Trace,          "\\TRACELOG\\TraceLog.txt");
            _paths.Add(LoggerType.Pso,            "\\PSOLOG\\PsoLog.txt");
            _paths.Add(LoggerType.InnInv,         "\\ININVLOG\\InnInvLog.txt");
            _paths.Add(LoggerType.Sender,         "\\SENDERLOG\\SenderLog.txt");
            _paths.Add(LoggerType.ArchiveKeeping, "\\ARCHIVEKEEPINGLOG\\ArchiveKeepingLog.txt");
        }

        public static string GetLoggerPath(this LoggerType source)
        {
            // All five members have entries; only a value cast from outside 0 to 4 throws
            // KeyNotFoundException.
            return _paths[source];
        }
    }
}
