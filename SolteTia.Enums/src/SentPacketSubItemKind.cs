/*
 * Sub-item kinds of a sent packet: pso, vo and doc, with implicit values 0 to 2.
 */
namespace SolteTia.Enums
{
    public enum SentPacketSubItemKind
    {
        pso,
        vo,
        doc
    }
}
