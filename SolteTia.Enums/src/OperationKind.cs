/*
 * Operation stages with implicit values 0 to 3 and Russian captions: case check, document
 * preparation, inventory forming, forming complete.
 */
using System.ComponentModel;

namespace SolteTia.Enums
{
    public enum OperationKind
    {
        [Description("Проверка дела")]ПроверкаДела,
        [Description("Подготовка документов")]ПодготовкаДокументов,
        [Description("Формирование описи")]ФормированиеОписи,
        [Description("Формирование завершено")]ФормированиеЗавершено
    }
}
