using SolteTia.Enums;

namespace MELVILIA.AIS.App.Models
{
    /// <summary>
    /// Сообщение о файлах в документах, которые должны быть удалены
    /// </summary>
    public struct DeleteFileMessage
    {
        /// <summary>
        /// Структура сообщения
        /// </summary>
        /// <param name="deloName"></param>
        /// <param name="message"></param>
        /// <param name="progressMessageKind"></param>
        /// <param name="operationKind"></param>
        public DeleteFileMessage(string deloName, string message, string rcName, ProgressMessageKind progressMessageKind, string operationKind)
        {
            // Every field is assigned because a struct constructor must set all fields before it
            // returns. The assignment order has no effect. The rcName argument is not covered by
            // the parameter docs above.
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
        public string OperationKind;
    }
}
