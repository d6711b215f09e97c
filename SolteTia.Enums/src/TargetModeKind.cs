/*
 * Program modes: mode_null at -1 has no Description, and modes 0 to 9 each carry a Russian
 * caption. The number in each tm_ prefix grows by ten per step while the value grows by one, e.g.
 * tm_050_UPLOD is 5.
 */
using System.ComponentModel;

namespace SolteTia.Enums
{
    public enum TargetModeKind
    {
        mode_null = -1,
        [Description("О программе")]
        tm_000_INFOR = 0,
        [Description("Настройки")]
        tm_010_NASTR = 1,
        [Description("Подготовка дел")]
        tm_020_DELOS = 2,
        [Description("Внутренние описи")]
        tm_030_VNOPS = 3,
        [Description("Приёмо-сдаточные описи")]
        tm_040_PSOPS = 4,
        [Description("Передача в АИС")]
        tm_050_UPLOD = 5,
        [Description("Мониторинг передачи в АИС")]
        tm_060_HISTR = 6,
        [Description("Системные параметры")]
        tm_070_SYSPR = 7,
        [Description("Управление пользователями")]
        tm_080_USERS = 8,
        [Description("Справочники")]
        tm_090_SPRAV = 9
    }
}
