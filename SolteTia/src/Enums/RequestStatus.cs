/*
 * States of a queued web request in steps of ten: waiting, taken, paused by the service or by the
 * user, and pause requested.
 */
using System.Xml.Serialization;

namespace SolteTia.Enums
{
    public enum RequestStatus
    {
        _10_ОжидаетОтправки = 10,

        _20_ВзятВРаботу = 20,

        _30_ПриостановленСлужбой = 30,

        _40_ПриостановленПользователем = 40,

        _50_ЗапросНаПриостановку = 50
    }
}
