/*
 * Maps an int existence code to a marker icon: code 1 gives the plus image, 2 the deleted image,
 * and 3, like every other int, the minus image.
 */
using System;
using System.Globalization;

namespace SolteTia
{
    internal class SedExistToImageSourceConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if ((int)value == 1) // Добавлен
            {
                return "/Images/plus_13x14.png";
            }
            else if ((int)value == 2) // Удален
            {
                return "/Images/Deleted_16x.png";
            }
            else if ((int)value == 3) // Существует
            {
                return "/Images/minus_13x14.png";
            }
            else
                return "/Images/minus_13x14.png";
        }
    }
}
