/*
 * Version comparison outcomes: higher, lower and equal, with implicit values 0 to 2.
 */
namespace SolteTia.Enums
{
    public enum VersionCompareResult
    {
        Выше,Ниже,Равна
    }
}
