/*
 * Value type that pairs an operation and a check-in target kind with the target's integer id; the
 * constructor copies the three arguments unchanged.
 */
using SolteTia.Enums;

namespace SolteTia
{
    public struct CheckinInfo
    {
        public CheckinInfo(OperationType operation, CheckInTargetType targetType, int targetId)
        {
            Operation = operation;
            TargetType = targetType;
            TargetId = targetId;
        }

        public OperationType Operation;
        public CheckInTargetType TargetType;
        public int TargetId;
    }
}
