/*
 * Answers whether an int exceeds a threshold chosen by the string parameter, "1500" or "500"; the
 * value must be exactly an int, so null, a boxed long or any other type gives false, as does any
 * other parameter.
 */
using System;
using System.Globalization;

namespace SolteTia
{
    internal class DataTrigerConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (parameter as string)
            {
                case "1500":
                    if (value == null) return false;
                    // The comparison is strict: with parameter "1500" a value of 1500 gives false
                    // and 1501 gives true.
                    if (value.GetType() == typeof(int))
                        return (int)value > 1500;
                    return false;
                case "500":
                    if (value == null) return false;
                    if (value.GetType() == typeof(int))
                        return (int)value > 500;
                    return false;
                default:
                    return false;
            }
        }
    }
}
