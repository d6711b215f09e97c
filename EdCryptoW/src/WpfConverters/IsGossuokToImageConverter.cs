/*
 * WPF converter returning the IsGosCert icon URI only for a boxed true; false, null and any other
 * value get the IsNotGosCert icon.
 */
using EdWpfPack;
using System;
using System.Globalization;

namespace EdCryptoW.WpfConverters
{
    sealed class IsGossuokToImageConverter : EdBaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool && (bool)value)
            {
                return "pack://application:,,,/EdCryptoW;component/Images/IsGosCert16.png";
            }
            return "pack://application:,,,/EdCryptoW;component/Images/IsNotGosCert16.png";
        }
    }
}
