/*
 * Outcomes of sending a package, stored as a byte: accepted, not accepted because of an error, not
 * accepted because of a broken structure, or not sent at all.
 */
using System.ComponentModel;

namespace SolteTia.Enums
{
    public enum SentPackageResultKind : byte
    {
        [Description("Пакет принят")]Принят_без_ошибок,
        [Description("Пакет не принят (ошибка)")]Принят_с_ошибками,
        [Description("Пакет не принят (нарушена структура)")]Отклонён_системой,
        [Description("Не удалось отправить пакет")]Пакет_не_отправлен
    }
}
