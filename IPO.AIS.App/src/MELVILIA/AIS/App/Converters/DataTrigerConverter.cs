using System;
using System.Globalization;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Возвращает true, если целое значение превышает порог, заданный параметром (1500 или 500)
    /// </summary>
    class DataTrigerConverter : BaseConverter
    {
        /// <summary>
        /// Конвертер
        /// </summary>
        /// <param name="value">Целое значение</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Порог ("1500" или "500")</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the parameters "1500" and "500" are recognised. The comparison is strict
            // (greater than), and any value that is not boxed as an int yields false.
            switch (parameter as string)
            {
                case "1500":
                    if (value == null)
                        return false;
                    if (value.GetType() == typeof(int))
                        return ((int)value > 1500);
                    return false;
                case "500":
                    if (value == null)
                        return false;
                    if (value.GetType() == typeof(int))
                        return ((int)value > 500);
                    return false;
            }

            return false;
        }

    }
}
