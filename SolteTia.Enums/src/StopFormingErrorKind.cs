/*
 * Errors that stop forming, covering language, type, class, rights and numbering problems;
 * implicit values 0 to 6.
 */
namespace SolteTia.Enums
{
    public enum StopFormingErrorKind
    {
        Язык,Тип,Класс,НумерацияНоль,Права,НумерацияДубли,НумерацияПопуски
    }
}
