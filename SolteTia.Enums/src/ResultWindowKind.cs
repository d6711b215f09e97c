/*
 * Result-window kinds for signing, checking and removing ЭЦП on ПСО and ВО XML, and for creating,
 * deleting and exporting their files; implicit values are 0 to 13.
 */
namespace SolteTia.Enums
{
    public enum ResultWindowKind
    {
        ПодписаниеЭЦПXmlПСО,
        ПроверкаЭЦПXmlПСО,
        УдалениеЭЦПXmlПСО,
        ПодписаниеЭЦПXmlВО,
        ПроверкаЭЦПXmlВО,
        УдалениеЭЦПXmlВО,
        СозданиеDocxВО,
        СозданиеDocxПСО,
        УдалениеXmlПСО,
        УдалениеXmlВО,
        СозданиеXMLПСО,
        УдалениеПСО,
        ВыгрузкаФайловПСО,
        ВыгрузкаФайловВО
    }
}
