/*
 * Holds one static, settable flag, IsRun, which starts as false.
 */
namespace SolteTia
{
    static class Prog
    {
        public static bool IsRun { get; set; } = false;
    }
}
