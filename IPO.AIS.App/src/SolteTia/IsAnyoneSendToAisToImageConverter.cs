/*
 * Picks the online user icon only when the value is a bool true; false, null or any other type
 * gives the offline icon.
 */
using System;
using System.Globalization;

namespace SolteTia
{
    internal sealed class IsAnyoneSendToAisToImageConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                var val = (bool)value;
                if (val)
                    return "/Images/16/user_online_16.png";
            }
            return "/Images/16/user_offline_16.png";
        }
    }
}
