/*
 * Choices applied while forming an inner inventory, according to their Description texts: stop
 * forming, skip the document, omit the ЭЦП, pass it as a file, or НеВыбрано.
 */
using System.ComponentModel;

namespace SolteTia.Enums
{
    public enum IsHaveAtributeOperationKind
    {
        [Description("завершить формирование внутренней описи")]ОстановитьФормирование,
        [Description("не включать документ во внутреннюю опись")]Пропустить,
        [Description("не передавать ЭЦП")]НеПередаватьЭЦП,
        [Description("передавать ЭЦП в виде файла")]ПередаватьЭЦПвВидеФайла,
        [Description("")]НеВыбрано
    }
}
