/*
 * Byte-backed DELO status values in spaced groups: 0–1 xml being built, 10–41 xml formed or
 * package sent, 200–220 AIS status.
 */
namespace SolteTia.Enums
{
    public enum DeloItemStatusKind : byte
    {
        ИдетФормXmlДляВнОписи = 0,
        /// <summary>
        /// No value is given, so this takes 1.
        /// </summary>
        ИдетФормXmlДляДела,
        СформXmlДляВнОписи = 10,
        ВДелеОтсутАктуальВнОпись = 20,
        СформXmlДляДела = 30,
        УспешнОтправПакетПСОсXmlДляДела = 40,
        ОшибкаПриОтправПакетаПСОсXmlДляДела = 41,
        СтатусДела_вАИС_Сформировано = 200,
        СтатусДела_вАИС_Отклонено = 210,
        СтатусДела_вАИС_Принято = 220,
    }
}
