/*
 * WPF converter mapping a VerifyIconKind to a status image pack URI: ok, failed and childFailed
 * get the ok, error and warning icons.
 */
using EdWpfPack;
using System;
using System.Globalization;

namespace EdCryptoW.WpfConverters
{
    sealed class VerifyStatusToImageConverter : EdBaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is VerifyIconKind)
            {
                switch ((VerifyIconKind)value)
                {
                    case VerifyIconKind.ok:
                        return "pack://application:,,,/EdCryptoW;component/Images/obj_statuses/status_ok.png";
                    case VerifyIconKind.failed:
                        return "pack://application:,,,/EdCryptoW;component/Images/obj_statuses/status_er.png";
                    case VerifyIconKind.childFailed:
                        return "pack://application:,,,/EdCryptoW;component/Images/obj_statuses/status_wr.png";
                }
            }

            
            // Reached for null, a value of another type or any other enum value, which throws
            // instead of returning a default image.
            throw new Exception("not realized");
        }
    }
}
