/*
 * Picks an icon for the result of sending a package. A plain Resolution shows success and
 * Resolution_WithNotes the error-marked image, while both download failures, session and crypto,
 * share the deny image.
 */
using System;
using System.Globalization;
using SolteTia.Enums;

namespace SolteTia
{
    /// <summary>Преобразует состояние слоя доставки</summary>
    internal class SentResultToImageConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is SentPackageResultKind)
            {
                var val = (SentPackageResultKind)value;
                switch (val)
                {
                    case SentPackageResultKind.Resolution:
                        return "/Images/success16.png";
                    case SentPackageResultKind.Resolution_WithNotes:
                        return "/Images/withErr16.png";
                    case SentPackageResultKind.DownloadingFailedSession:
                        return "/Images/deny16.png";
                    case SentPackageResultKind.DownloadingFailedCrypto:
                        return "/Images/deny16.png";
                }
            }
            // Other result kinds and non-enum values return null here, whereas some sibling
            // converters return an empty string.
            return null;
        }
    }

}
