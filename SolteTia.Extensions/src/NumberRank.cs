/*
 * Numbers the digit ranks of a number: units 1, tens 2, hundreds 3.
 */
namespace SolteTia.Extensions
{
    public enum NumberRank
    {
        еденицы=1,
        десятки=2,
        сотни=3
    }
}
