/*
 * Signing, checking and removal actions for Xml and Docx files of a ПСО or of a case; twelve
 * members, valued 0 to 11.
 */
namespace SolteTia.Enums
{
    public enum SignatureCheckType
    {
        ПодписаниеXmlПСО,
        ПроверкаXmlПСО,
        УдалениеXmlПСО,
        ПодписаниеDocxПСО,
        ПроверкаDocxПСО,
        УдалениеDocxПСО,
        ПодписаниеXmlДела,
        ПроверкаXmlДела,
        УдалениеXmlДела,
        ПодписаниеDocxДела,
        ПроверкаDocxДела,
        УдалениеDocxДела
    }
}
