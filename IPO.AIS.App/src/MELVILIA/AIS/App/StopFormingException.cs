/*
 * Exception that stops the forming process. It carries the failing document's number and date, the
 * case index and name, and up to two record numbers, and GetErrorText builds a message chosen by
 * StopFormingErrorKind.
 */
namespace MELVILIA.AIS.App;
using System;
using SolteTia.Enums;

internal sealed class StopFormingException : Exception
{
    /// <summary>
    /// The optional string parts default to empty, so any part that is not supplied shows as empty
    /// text in the message. docDate has no default and replaces the DateTime.Now initializer.
    /// </summary>
    public StopFormingException(StopFormingErrorKind stopFormingErrorKind, DateTime docDate, string deloIndex = "", string deloName = "", string docNum = "", string num1 = "", string num2 = "")
    {
        this.StopFormingErrorKind = stopFormingErrorKind;
        this.DeloIndex = deloIndex;
        this.DeloName = deloName;
        this.DocNumber = docNum;
        this.DocDate = docDate;
        this.Number1 = num1;
        this.Number2 = num2;
    }

    public string DeloIndex { get; } = string.Empty;

    public string DeloName { get; } = string.Empty;

    public string DocNumber { get; } = string.Empty;

    public DateTime DocDate { get; } = DateTime.Now;

    public string Number1 { get; } = string.Empty;

    public string Number2 { get; } = string.Empty;

    public StopFormingErrorKind StopFormingErrorKind { get; }

    public string GetErrorText()
    {
        switch (this.StopFormingErrorKind)
        {
            // The missing language, type and class cases use DocNumber and DocDate, formatted with
            // the current culture's short date pattern.
            case StopFormingErrorKind.Язык:
                return "В документе № " + this.DocNumber + " от " + this.DocDate.ToShortDateString() + " не указан язык документа, дальнейшее формирование описи невозможно.";
            case StopFormingErrorKind.Тип:
                return "В документе № " + this.DocNumber + " от " + this.DocDate.ToShortDateString() + " не указан вид документа, дальнейшее формирование описи невозможно.";
            case StopFormingErrorKind.Класс:
                return "В документе № " + this.DocNumber + " от " + this.DocDate.ToShortDateString() + " не указан класс документа, дальнейшее формирование описи невозможно.";
            case StopFormingErrorKind.НумерацияНоль:
                return "В деле есть РК № " + this.DocNumber + " от " + this.DocDate.ToShortDateString() + " с порядковым номером = 0. Дальнейшее формирование описи невозможно.";
            // The out-of-order numbering case shows Number1 and Number2, e.g. num1 "4" and num2
            // "6" give "(4, 6)".
            case StopFormingErrorKind.НумерацияПопуски:
                return "В деле порядковые номера РК (" + this.Number1 + ", " + this.Number2 + ") сформированы не по порядку. Возможно наличие документов, не включенных в опись на этапе ее формирования. Дальнейшее формирование описи невозможно.";
            // The duplicate case shows only Number1.
            case StopFormingErrorKind.НумерацияДубли:
                return "В деле есть несколько РК с одинаковым порядковым номером = " + this.Number1 + ". Дальнейшее формирование описи невозможно.";
            // The rights case uses none of the stored details.
            case StopFormingErrorKind.Права:
                return "Ошибка при выгрузке файла из СЭД Дело, возможно у вас недостаточно прав.";
            // An unlisted kind gives an empty string.
            default:
                return string.Empty;
        }
    }
}
