/*
 * Value kinds of a setting stored as one byte: string 0, bool 1, int 2.
 */
namespace SolteTia
{
    internal enum SettingValueType : byte
    {
        StringValue = 0,
        BoolValue = 1,
        IntValue = 2
    }
}
