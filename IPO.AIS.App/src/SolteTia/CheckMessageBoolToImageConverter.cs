/*
 * Maps a bool check result to an icon path, the success image for true and the error image for
 * false; non-bool input and every ConvertBack call return null, so nothing is converted back.
 */
using System;
using System.Globalization;


namespace SolteTia
{
    internal class CheckMessageBoolToImageConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                var val = (bool)value;
                return val ? "/Images/success16.png" : "/Images/withErr16.png";
            }

            return null;
        }
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
