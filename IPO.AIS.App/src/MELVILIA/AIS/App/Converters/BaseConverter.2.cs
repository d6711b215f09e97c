using System;
using System.Windows.Data;
namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Обеспечивает базовый функционал для конвертеров
    /// </summary>
    public abstract class BaseConverter : IValueConverter
    {
        //реализуем только ConvertBack, т.к. для Convert свои графические форматы
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Conversions are one-way; any two-way binding that writes back through a converter
            // throws here.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Each converter returns an image path, text or flag for its own column.
        /// </summary>
        public abstract object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);
    }
}
