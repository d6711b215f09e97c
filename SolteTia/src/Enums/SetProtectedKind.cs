/*
 * Three named cases, 0 to 2: before sending, sending interrupted, and inventory rejected.
 */
using System.Xml.Serialization;

namespace SolteTia.Enums
{
    public enum SetProtectedKind
    {
        ПередОтправкой = 0,

        ОтправкаПрервана = 1,

        ОписьОтклонена = 2,
    }
}
