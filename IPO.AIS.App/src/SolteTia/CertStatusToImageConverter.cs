/*
 * Turns a bool certificate status into an icon path: true gives the OK image and false gives the
 * EX image.
 */
using System;
using System.Globalization;

namespace SolteTia
{
    /// <summary>
    /// Статус сертификата - иконка зеленая галочка или красный крестик
    /// </summary>
    internal class CertStatusToImageConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                var val = (bool)value;
                return val ? "/Images/CertOK_24.png" : "/Images/CertEX_24.png";
            }

            // Any non-bool value, null included, yields an empty string instead of a path.
            return "";
        }
    }
}
