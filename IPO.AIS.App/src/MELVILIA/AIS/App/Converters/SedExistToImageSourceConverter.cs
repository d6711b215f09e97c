/*
 * Maps an int code to an icon path: 1 gives the plus icon, 2 the deleted icon, and any other value
 * the minus icon.
 */
using System;
using System.Globalization;
namespace MELVILIA.AIS.App.Converters
{
    internal class SedExistToImageSourceConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws InvalidCastException on null or any non-int value, such as
            // a long.
            int num = (int)value;
            if (num == 1)
            {
                return "/Images/plus_13x14.png";
            }
            else if (num == 2)
            {
                return "/Images/Deleted_16x.png";
            }
            else if (num == 3)
            {
                return "/Images/minus_13x14.png";
            }
            // Reached for 0, negative values and values above 3.
            return "/Images/minus_13x14.png";
        }
    }
}
