/*
 * Sender states Wait, Work and Fail, with implicit values 0, 1 and 2.
 */
namespace SolteTia.Enums
{
    public enum SenderStateKind
    {
        Wait,
        Work,
        Fail
    }
}
