/*
 * Singleton logger whose Trace entries go to NLog logger ArchiveKeepengLogger.
 */
namespace SolteTia.Loggers
{
    public sealed class ArchiveKeepengLogger : LoggerBase<ArchiveKeepengLogger>
    {
        public ArchiveKeepengLogger()
        {
        }
    }
}
