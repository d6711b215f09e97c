using System;
using System.Globalization;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Конвертер типа bool в строковый знак '+'
    /// </summary>
    class BoolToStringPlusConverter : BaseConverter
    {
        /// <summary>
        /// Конвертирует bool в строковый знак '+'
        /// </summary>
        /// <param name="value">true или false</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Параметр</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a bool. A null or non-bool value throws on the cast.
            if ((bool)value)
            {
                return "+";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Конвертирует строковый знак '+' в bool
        /// </summary>
        /// <param name="value">Строковый знак '+' или '' из поля ввода</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Параметр</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the exact text "+" maps to true. Any other text, or null, maps to false. A
            // non-string value throws on the cast.
            if ((string)value == "+")
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        
    }
}
