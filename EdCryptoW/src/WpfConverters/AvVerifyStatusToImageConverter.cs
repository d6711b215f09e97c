/*
 * WPF converter that picks a status image pack URI from a bool: true gives the ok icon and false
 * the error icon.
 */
using EdWpfPack;
using System;
using System.Globalization;

namespace EdCryptoW.WpfConverters
{
    sealed class AvVerifyStatusToImageConverter : EdBaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                var iv = (bool)value;

                if (!iv)
                    return "pack://application:,,,/EdCryptoW;component/Images/obj_statuses/status_er.png";
                else
                    return "pack://application:,,,/EdCryptoW;component/Images/obj_statuses/status_ok.png";
            }
            
            // Null or any value that is not a bool falls through to the warning icon.
            return "pack://application:,,,/EdCryptoW;component/Images/obj_statuses/status_wr.png";
        }
    }
}
