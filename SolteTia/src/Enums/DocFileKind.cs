/*
 * Marks a stored file as the document itself (0) or as its signature file (1).
 */
namespace SolteTia.Enums
{
    public enum DocFileKind : byte
    {
        Файл_Документа = 0,

        Файл_Подписи = 1,
    }
}
