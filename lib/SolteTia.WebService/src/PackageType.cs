using System.ComponentModel;

namespace SolteTia.WebService.IntegraService
{
    /// <summary>
    /// Вид пакета обмена с АИС (имена значений передаются в пакетах)
    /// </summary>
    public enum PackageType
    {
        [Description("Регистрация")]
        ПакетРегистрации,
        [Description("ПСО")]
        saveAcceptanceInventory,
        [Description("Внутренняя опись")]
        saveInnerInventory,
        [Description("Электронный объект")]
        eo,
        [Description("Передача завершена")]
        inventoryTransferCompleted,
        [Description("Запрос статуса")]
        КодСоответствиеПФ
    }
}
