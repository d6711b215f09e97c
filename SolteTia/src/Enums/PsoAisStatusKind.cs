/*
 * Inventory status in AIS (formed 0, rejected 1, accepted 2), each with a Russian Description
 * attribute.
 */
using System.ComponentModel;

namespace SolteTia.Enums
{
    /// <summary>
    /// Статус описи в АИС
    /// </summary>
    public enum PsoAisStatusKind
    {
        [Description("Сформирована")]
        FORMED = 0,

        [Description("Отклонена")]
        REJECTED = 1,

        [Description("Принята")]
        ACCEPTED = 2
    }
}
