/*
 * Logs each pushed message and adds it to the caller's report list.
 */
using System.Collections.Generic;

namespace SolteTia.Loggers
{
    public sealed class PsoLogger : LoggerBase<PsoLogger>
    {
        public void PushInfo(string message, ref List<string> reportItems)
        {
            // The entry is tagged PushInfo, not the original caller's name.
            this.Write(message);
            reportItems.Add(message);
        }
    }
}
