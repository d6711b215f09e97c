/*
 * Operations with captions: producing РКК.pdf, converting to PDF/A1, and signing PDF/A1 or A2
 * files.
 */
using System.ComponentModel;

namespace SolteTia.Enums
{
    public enum PCOperationKind
    {
        [Description("Формирование файла РКК.pdf")]ПечатьРКК,
        [Description("Конвертация в формат PDF/A1")]Преобразование,
        [Description("Подписание файлов формата PDF/A1,А2")]Подписание
    }
}
