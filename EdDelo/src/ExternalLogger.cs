using System.Diagnostics;

namespace EdDelo
{
    /// <summary>
    /// Журнал библиотеки: записи идут в трассировку (System.Diagnostics.Trace) программы
    /// </summary>
    public static class ExternalLogger
    {
        public static void Write(string message, string caller)
        {
            Trace.WriteLine($"{caller}: {message}", "EdDelo");
        }
    }
}
