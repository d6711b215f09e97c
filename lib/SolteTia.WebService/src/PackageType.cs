using System.ComponentModel;
using System.Xml.Serialization;

namespace SolteTia.WebService.IntegraService
{
    /// <summary>
    /// Вид пакета обмена с АИС (в пакетах передается имя из XmlEnum, где код программы его показывает, иначе имя значения)
    /// </summary>
    public enum PackageType
    {
        [Description("Регистрация")]
        ПакетРегистрации,
        [Description("ПСО")]
        saveAcceptanceInventory,
        [Description("Внутренняя опись")]
        saveInnerInventory,
        [Description("Электронный объект"), XmlEnum("ELECTRONIC_OBJECT")]
        eo,
        [Description("Передача завершена")]
        inventoryTransferCompleted,
        [Description("Запрос статуса")]
        КодСоответствиеПФ
    }
}
