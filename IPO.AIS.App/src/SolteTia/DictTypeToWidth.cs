/*
 * Maps an int type code to a width: 1 gives 100, and every other int gives 0.
 */
using System;
using System.Globalization;

namespace SolteTia
{
    internal class DictTypeToWidth : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if       ((int)value == 1)
                return 100;
            else
                return 0;
        }
    }
}
