/*
 * Local states of an acceptance inventory: created (0) and awaiting signature (1).
 */
namespace SolteTia.Enums
{
    public enum AcceptanceInventoryLocalStatusKind
    {
        Создана = 0,
        НаПодпись = 1,
    }
}
