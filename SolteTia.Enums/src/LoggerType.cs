/*
 * Kinds of log, each with a Description that holds a log-file path fragment starting with a
 * backslash; for example, Pso carries \PSOLOG\PsoLog.txt.
 */
using System.ComponentModel;

namespace SolteTia.Enums
{
    public enum LoggerType
    {
        [Description("\\TRACELOG\\TraceLog.txt")]
        Trace = 0,

        [Description("\\PSOLOG\\PsoLog.txt")]
        Pso = 1,

        [Description("\\ININVLOG\\InnInvLog.txt")]
        InnInv = 2,

        [Description("\\SENDERLOG\\SenderLog.txt")]
        Sender = 3,

        [Description("\\ARCHIVEKEEPINGLOG\\ArchiveKeepingLog.txt")]
        ArchiveKeeping = 4
    }
}
