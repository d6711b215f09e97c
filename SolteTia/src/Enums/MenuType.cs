/*
 * Menu identifiers. The second entry takes the implicit value 2, and the reference menus start at
 * 10.
 */
namespace SolteTia.Enums
{
    public enum MenuType
    {
        меню1_ПодготовкаДел = 1,
        меню2_внутренние_описи,
        меню10_ЯзыкиДокументов = 10,
        меню11_СпрВидыДокументов = 11,
        меню12_СпрКлассыДокументов = 12
    }
}
