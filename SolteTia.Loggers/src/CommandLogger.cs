/*
 * Adds no members; LoggerBase's shared Instance writes under NLog name CommandLogger.
 */
namespace SolteTia.Loggers
{
    public sealed class CommandLogger : LoggerBase<CommandLogger>
    {
        public CommandLogger() { }
    }
}
