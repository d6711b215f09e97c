/*
 * Holds a persisted storage type with the last document group used for registration, plus static
 * on/off flags.
 */
using EdStorage;

namespace EdDelo
{
    internal sealed class CustomStorage : BaseEdStorage<CustomStorage>
    {
        public string LastUsedDocGroupDueForRegistration { get; set; }
    }
    public static class CustomStorageFlags
    {
        public static bool RestoreLastDocGroupForReg { get; set; }
        public static bool HideSedVersionIncompatibility { get; set; }
    }
}
