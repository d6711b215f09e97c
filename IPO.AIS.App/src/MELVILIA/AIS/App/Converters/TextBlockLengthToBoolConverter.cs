/*
 * Gives true only for an int above 10, so 11 gives true and 10 gives false; non-int input throws
 * on the cast.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MELVILIA.AIS.App.Converters
{
    class TextBlockLengthToBoolConverter:BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if((int)value >10)return true;
            else return false;
        }
    }
}
