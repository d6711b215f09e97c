using System.ComponentModel;

namespace SolteTia.WebService.IntegraService
{
    /// <summary>
    /// Вид пакета обмена с АИС
    /// </summary>
    public enum PackageType
    {
        [Description("Регистрация")]
        Registration,
        [Description("ПСО")]
        PSO,
        [Description("Внутренняя опись")]
        VO,
        [Description("Электронный объект")]
        EO,
        [Description("Передача завершена")]
        PTC,
        [Description("Запрос статуса")]
        STS
    }
}
