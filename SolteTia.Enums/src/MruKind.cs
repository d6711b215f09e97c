/*
 * Kinds of Mru list; IPO_SERVER_LIST, with value 0, is the only member.
 */
namespace SolteTia.Enums
{
    public enum MruKind
    {
        IPO_SERVER_LIST,
    }
}
