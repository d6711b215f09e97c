/*
 * Colours a progress message by kind, returning an ARGB hex string: one colour for Error and one
 * shared colour for every other kind.
 */
using System;
using System.Globalization;
using SolteTia.Enums;


namespace SolteTia
{
    internal class MessageKindToColorConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var val = (ProgressMessageKind)value;
            return val == ProgressMessageKind.Error ? "#FF8B0000" : "#FF00008B";
        }
    }
}
