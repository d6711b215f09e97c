/*
 * PSO lifecycle values; the number in each name equals its value. 0–20 cover building and signing
 * the xml, and PSO_XML_ITEM.FillBy starts a new item at 20. 100–160 cover the send request and
 * automatic sending. In the 130–151 pairs, the value ending in 0 is the request and the one ending
 * in 1 is the state the user reached. 190–220 cover the status check in AIS and its result.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace SolteTia.Enums
{
    public enum PsoStatusKind
    {
        [Description("ПСОСоздана")]
        _000_ПСОСоздана = 0,

        [Description("ИдетФормXmlДляПСО")]
        _001_ИдетФормXmlДляПСО = 1,

        [Description("СформXmlДляПСО")]
        _010_СформXmlДляПСО = 10,

        [Description("XmlДляПСОПодпЭЦП")]
        _020_XmlДляПСОПодпЭЦП = 20,

        /// <summary>
        /// The Description text differs from the member name here, so text looked up through
        /// Description will not match the name.
        /// </summary>
        [Description("СформЗаявкаНаОтпрПСО")]
        _100_ЗаявленаОтправка = 100,

        [Description("ИдетАвтОтпрПакетов")]
        _110_ИдетАвтОтпрПакетов = 110,

        [Description("АвтОтпрПриостСлужбой")]
        _120_АвтОтпрПриостСлужбой = 120,

        [Description("СформЗаявкаНаПриостАвтОтпр")]
        _130_СформЗаявкаНаПриостАвтОтпр = 130,

        [Description("АвтОтпрПриостПольз")]
        _131_АвтОтпрПриостПольз = 131,

        [Description("СформЗаявкаНаПродолжАвтОтпр")]
        _140_СформЗаявкаНаПродолжАвтОтпр = 140,

        [Description("АвтОтпрПродолжПольз")]
        _141_АвтОтпрПродолжПольз = 141,

        [Description("СформЗаявкаНаПрерывАвтОтпр")]
        _150_СформЗаявкаНаПрерывАвтОтпр = 150,

        [Description("АвтОтпрПрервПольз")]
        _151_АвтОтпрПрервПольз = 151,

        [Description("АвтОтпрУспешЗавершСлужбой")]
        _160_АвтОтпрУспешЗавершСлужбой = 160,

        [Description("СформЗаявкаНаПроверСтатусаПСО")]
        _190_СформЗаявкаНаПроверСтатусаПСО = 190,

        [Description("СтатусПСОвАИССформирована")]
        _200_СтатусПСОвАИССформирована = 200,

        [Description("СтатусПСОвАИСОтклонена")]
        _210_СтатусПСОвАИСОтклонена = 210,

        [Description("СтатусПСОвАИСПринята")]
        _220_СтатусПСОвАИСПринята = 220,
    }
}
