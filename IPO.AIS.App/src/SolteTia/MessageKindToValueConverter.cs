/*
 * Round-trips a ProgressMessageKind through its underlying int value in both directions.
 */
using System;
using System.Globalization;
using SolteTia.Enums;

namespace SolteTia
{
    internal class MessageKindToValueConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var val = (ProgressMessageKind) value;
            return (int)val;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The cast does not check that the int names a defined member, so an out-of-range
            // number becomes an unnamed kind value.
            var val = (int)value;
            var kind = (ProgressMessageKind)val;
            return kind;
        }
    }
}
