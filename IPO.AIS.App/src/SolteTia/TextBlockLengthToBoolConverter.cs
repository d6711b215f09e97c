/*
 * Reports whether an int length exceeds 10: 11 gives true, while 10 or less gives false.
 */
using System;
using System.Globalization;

namespace SolteTia
{
    internal class TextBlockLengthToBoolConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((int)value > 10)
                return true;
            else
                return false;
        }
    }
}
