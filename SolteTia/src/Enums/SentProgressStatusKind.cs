/*
 * Progress of automatic sending: stopped, started, paused by the service or by the user, or
 * completed.
 */
using System.Xml.Serialization;

namespace SolteTia.Enums
{
    public enum SentProgressStatusKind
    {
        Stopped = 0,

        Started = 1,

        PauseByServise = 2,

        PauseByUser = 3,

        CompleteByService = 4,
    }
}
