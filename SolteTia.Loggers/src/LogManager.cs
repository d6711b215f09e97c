/*
 * Toggles Trace output of the first NLog logging rule at runtime.
 */
namespace SolteTia.Loggers
{
    public static class LogManager
    {
        /// <summary>
        /// Устанавливает журналирование трассировки в файл
        /// </summary>
        /// <param name="value"></param>
        public static void SetEnableTraceLog(bool value)
        {

            // With no rules this does nothing; later rules keep their levels.
            if (NLog.LogManager.Configuration.LoggingRules.Count > 0)
            {
                var rule = NLog.LogManager.Configuration.LoggingRules[0];

                if (value)
                    rule.EnableLoggingForLevel(NLog.LogLevel.Trace);
                else
                    rule.DisableLoggingForLevel(NLog.LogLevel.Trace);
                // Already created loggers must be refreshed to pick up the changed rule.
                NLog.LogManager.ReconfigExistingLoggers();
            }
        }
    }
}
