/*
 * Defines the exception types that the service and inventory-forming code throw to signal specific
 * stop conditions. Most carry data instead of a message. StopFormingException turns its error kind
 * and the stored document or case details into a ready-made user message.
 */
namespace SolteTia
{
    using EosDelo;
    using System;

    #region Сервис
    internal sealed class MismatchAppVerException : Exception
    {
        public MismatchAppVerException(string msg) : base(msg) { }
    }

    /// <summary>
    /// The message names the expected type T and the actual type. A null data context gives an
    /// empty name between the quotes.
    /// </summary>
    internal sealed class MismatchDataContextTypeException<T> : Exception
    {
        public MismatchDataContextTypeException(object currentDataContext)
            : base($"Ожидается тип DataContext: \'{typeof(T).Name}\', " +
                  $"Присвоен: \'{currentDataContext?.GetType()?.Name}\'.")
        { }
    }

    /// <summary>
    /// The user text lives in ErrorText and is not passed to the base class, so Message keeps the
    /// default exception text.
    /// </summary>
    internal sealed class NotFoundInDBException : Exception
    {
        public NotFoundInDBException() { }
        
        public string ErrorText = "Данные по данному делу не найдены в базе данных. Пожалуйста обновите таблицу.";
    }

    /// <summary>
    /// Only ExceptionType is set by the constructor. FileName, FileDate and EdsIsn must be filled
    /// in by object initializers where the exception is thrown.
    /// </summary>
    internal sealed class CheckFilesSkipFileException : Exception
    {
        public CheckFilesSkipFileException(Enums.CheckFilesExceptionType filesExceptionType)
            => this.ExceptionType = filesExceptionType;

        public string FileName { get; set; }
        public DateTime FileDate { get; set; }
        public int EdsIsn { get; set; }
        public Enums.CheckFilesExceptionType ExceptionType { get; set; }
    }
    internal sealed class NoDocumentsInDeloException : Exception
    {
        public NoDocumentsInDeloException() { }
    }
    internal sealed class NoFilesInDocumentException : Exception
    {
        public NoFilesInDocumentException() { }
    }
    
    /// <summary>
    /// The string details are optional and default to "", while docDate is required because the
    /// document-level messages print it.
    /// </summary>
    internal sealed class StopFormingException : Exception
    {
        public StopFormingException(Enums.StopFormingErrorKind stopFormingErrorKind, DateTime docDate,
            string deloIndex = "", string deloName = "", string docNum = "", string num1 = "", string num2 = "")
        {
            StopFormingErrorKind = stopFormingErrorKind;
            DeloIndex = deloIndex;
            DeloName = deloName;
            DocNumber = docNum;
            DocDate = docDate;
            Number1 = num1;
            Number2 = num2;
        }

        public Enums.StopFormingErrorKind StopFormingErrorKind { get; }
         
        /// <summary>
        /// The constructor assigns every property, so these initializers, including DocDate =
        /// DateTime.Now, never remain in effect.
        /// </summary>
        public string DeloIndex { get; } = string.Empty;
        public string DeloName { get; } = string.Empty;
        public string DocNumber { get; } = string.Empty;
        public DateTime DocDate { get; } = DateTime.Now;
        public string Number1 { get; } = string.Empty;
        public string Number2 { get; } = string.Empty;

        /// <summary>
        /// Each kind uses only the fields it needs. The three missing-attribute kinds and
        /// RKZeroOrderNo use DocNumber and DocDate. RKSomeOrderNo uses Number1 and Number2,
        /// RKOrderNosRepeated uses Number1, and ErrorOnExportFromEdsDelo uses none. Any other kind
        /// returns "".
        /// </summary>
        public string GetErrorText() 
        {
            switch (StopFormingErrorKind)
            {
                case Enums.StopFormingErrorKind.NoLanguageInDoc:
                    return "В документе № " + DocNumber + " от " + DocDate.ToShortDateString() + " не указан язык документа, " +
                           "дальнейшее формирование описи невозможно.";
                case Enums.StopFormingErrorKind.NoDocKindInDoc:
                    return "В документе № " + DocNumber + " от " + DocDate.ToShortDateString() + " не указан вид документа, " +
                           "дальнейшее формирование описи невозможно.";
                case Enums.StopFormingErrorKind.NoDocClassInDoc:
                    return "В документе № " + DocNumber + " от " + DocDate.ToShortDateString() + " не указан класс документа, " +
                           "дальнейшее формирование описи невозможно.";
                case Enums.StopFormingErrorKind.RKZeroOrderNo:
                    return "В деле есть РК № " + DocNumber + " от "+ DocDate.ToShortDateString() + " с порядковым номером = 0. " +
                           "Дальнейшее формирование описи невозможно.";
                // Number1 and Number2 are the pair of card order numbers found out of sequence,
                // for example 4 followed by 6.
                case Enums.StopFormingErrorKind.RKSomeOrderNo:
                    return "В деле порядковые номера РК (" + Number1 + ", " + Number2 + ") " +
                           "сформированы не по порядку. Возможно наличие документов, не включенных в опись на этапе ее формирования. " +
                           "Дальнейшее формирование описи невозможно.";
                case Enums.StopFormingErrorKind.RKOrderNosRepeated:
                    return "В деле есть несколько РК с одинаковым порядковым номером = " + Number1 + ". " +
                           "Дальнейшее формирование описи невозможно.";
                case Enums.StopFormingErrorKind.ErrorOnExportFromEdsDelo:
                    return "Ошибка при выгрузке файла из СЭД Дело, возможно у вас недостаточно прав.";
                default:
                    return "";
            }
        }
    }

    internal sealed class PsoPhysicallyDeletedException : Exception
    {
        public PsoPhysicallyDeletedException(string msg) : base(msg) { }
    }
    #endregion Сервис
}
