using SolteTia.Enums;

namespace MELVILIA.AIS.App.Models
{
    /// <summary>
    /// Сообщение о прогрессе выполнения
    /// </summary>
    public struct PCProgressMessage
    {
        /// <summary>
        /// Структура сообщения
        /// </summary>
        /// <param name="deloName"></param>
        /// <param name="message"></param>
        /// <param name="progressMessageKind"></param>
        /// <param name="operationKind"></param>
        public PCProgressMessage(string deloName, string message, string rcName, ProgressMessageKind progressMessageKind, PCOperationKind operationKind)
        {
            // As in DeleteFileMessage, every field is assigned before the constructor returns. The
            // difference is that OperationKind is typed here as PCOperationKind, not as a string.
            // The rcName argument is not documented in the parameter list above.
            DeloName = deloName;
            Message = message;
            ProgressMessageKind = progressMessageKind;
            OperationKind = operationKind;
            RcName = rcName;
        }

        /// <summary>
        /// название дела в формировании описи
        /// </summary>
        public string DeloName;

        /// <summary>
        /// Текст сообщения
        /// </summary>
        public string Message;

        /// <summary>
        /// хранилище дела в формировании описи
        /// </summary>
        public string RcName;

        /// <summary>
        /// Тип сообщения
        /// </summary>
        public ProgressMessageKind ProgressMessageKind;

        /// <summary>
        /// Тип операции
        /// </summary>
        public PCOperationKind OperationKind;
    }
}
