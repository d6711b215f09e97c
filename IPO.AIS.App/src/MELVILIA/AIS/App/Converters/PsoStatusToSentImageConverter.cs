/*
 * Maps a PsoStatusKind value to the path of a sending-action icon for a one-way binding, since
 * BaseConverter makes ConvertBack throw. Several status codes share one icon: the two
 * automatic-sending codes and the resume-request code get the resume icon, and pause, stop and
 * status-check requests each get their own.
 */
using System;
using System.Globalization;
using SolteTia.Enums;

namespace MELVILIA.AIS.App.Converters
{
    internal class PsoStatusToSentImageConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or any other boxed type fails this test and falls through to the null result.
            if (value is PsoStatusKind)
            {
                var val = (PsoStatusKind)value;
                switch (val)
                {
                    case PsoStatusKind._110_ИдетАвтОтпрПакетов:
                    case PsoStatusKind._100_ЗаявленаОтправка:
                    case PsoStatusKind._140_СформЗаявкаНаПродолжАвтОтпр:
                        return "/Images/16/ResumeSending16.png";

                    case PsoStatusKind._120_АвтОтпрПриостСлужбой:
                    case PsoStatusKind._131_АвтОтпрПриостПольз:
                    case PsoStatusKind._130_СформЗаявкаНаПриостАвтОтпр:
                        return "/Images/16/PauseSending16.png";

                    case PsoStatusKind._150_СформЗаявкаНаПрерывАвтОтпр:
                    case PsoStatusKind._151_АвтОтпрПрервПольз:
                        return "/Images/16/StopSending16.png";

                    case PsoStatusKind._190_СформЗаявкаНаПроверСтатусаПСО:
                        return "/Images/16/GetPsoStatus16.png";
                }
            }
            // Status codes with no case above also end here, so the binding receives null rather
            // than an image path.
            return null;
        }
    }
}
