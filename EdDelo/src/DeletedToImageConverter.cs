/*
 * Binding converter that turns a true boolean into the pack URI of the deleted-item icon; false or
 * non-boolean values give null, so no image shows.
 */
using System;
using System.Globalization;
using EdWpfPack;

namespace EdDelo
{
    public sealed class DeletedToImageConverter : EdBaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isDeleted = false;
            if (value is bool)
            {
                isDeleted = (bool)value;
                return isDeleted ? "pack://application:,,,/EdDelo;component/Images/Deleted16.png" : null;
            }
            return null;
        }
    }
}
