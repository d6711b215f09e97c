/*
 * Base for one-way WPF value converters: subclasses implement Convert, and converting a value back
 * from the target throws unless a subclass overrides ConvertBack.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EdWpfPack
{
    /// <summary>
    /// Базовый односторонний конвертер
    /// </summary>
    public abstract class EdBaseConverter : IValueConverter
    {
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A TwoWay or OneWayToSource binding that uses such a converter fails here when the
            // target value changes.
            throw new NotSupportedException();
        }
    }
}
