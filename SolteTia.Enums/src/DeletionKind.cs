/*
 * Chooses between logical and physical deletion, with implicit values 0 and 1.
 */
namespace SolteTia.Enums
{
    public enum DeletionKind
    {
        Логически,
        Физически,
    }
}
