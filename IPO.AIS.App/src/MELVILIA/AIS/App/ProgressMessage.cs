/*
 * Value carrying one progress report: the DeloName it concerns, the message text, and which
 * progress message kind and operation kind it belongs to.
 */
using SolteTia.Enums;

namespace MELVILIA.AIS.App
{
    public struct ProgressMessage
    {
        public string DeloName;

        public string Message;

        public ProgressMessageKind ProgressMessageKind;

        public OperationKind OperationKind;

        public ProgressMessage(string deloName, string message, ProgressMessageKind progressMessageKind, OperationKind operationKind)
        {
            DeloName = deloName;
            Message = message;
            ProgressMessageKind = progressMessageKind;
            OperationKind = operationKind;
        }
    }
}
