/*
 * Holds two one-way converters that turn a bool into an icon path, giving an icon only for true.
 */
using System;
using System.Windows;
namespace MELVILIA.AIS.App.Converters
{
    internal class BoolToCheckImageConverter : BaseConverter

    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The type test keeps null and non-bool input from throwing, so false, null and other
            // types all give null.
            if (value is bool && (bool)value == true)
                return "/Images/MarkOk_16.png";
            else
                return null;
        }
    }
    internal class IsDeletedToImageConverter : BaseConverter

    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Same test as the converter above; only the returned path differs.
            if (value is bool && (bool)value == true)
                return "/Images/Deleted_16x.png";
            else
                return null;
        }
    }

}
