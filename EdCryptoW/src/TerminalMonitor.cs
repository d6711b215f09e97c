/*
 * Start takes a terminal context handle; its body is empty, so a call has no effect.
 */
using System;

namespace EdCryptoW
{
    public static class TerminalMonitor
    {
        public static void Start(IntPtr terminalContext)
        {
        }
    }
}
