/*
 * Maps a SentPackageResultKind value to a result icon path for a one-way binding. Accepted without
 * errors gets the success icon and accepted with errors the with-errors icon, while rejected by
 * the system and not sent both share the deny icon.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using SolteTia.Enums;

namespace MELVILIA.AIS.App.Converters
{
    internal class SentResultToImageConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null and other types skip the switch entirely.
            if (value is SentPackageResultKind)
            {
                var val = (SentPackageResultKind)value;
                switch (val)
                {
                    case SentPackageResultKind.Принят_без_ошибок:
                        return "/Images/success16.png";

                    case SentPackageResultKind.Принят_с_ошибками:
                        return "/Images/withErr16.png";

                    case SentPackageResultKind.Отклонён_системой:
                        return "/Images/deny16.png";

                    case SentPackageResultKind.Пакет_не_отправлен:
                        return "/Images/deny16.png";
                }
            }

            // Enum values without a case and non-enum input both give null.
            return null;
        }
    }
}
