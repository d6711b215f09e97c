/*
 * Singleton logger with no extra members, writing under NLog name SenderLogger.
 */
namespace SolteTia.Loggers
{
    public sealed class SenderLogger : LoggerBase<SenderLogger>
    {
        public SenderLogger()
        {
        }
    }
}
