using System;
using System.Globalization;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Конвертирует Nullable тип даты в строковый
    /// </summary>
    class NullableDateToStringConverter : BaseConverter
    {
        /// <summary>
        /// This text is shown in place of a missing date.
        /// </summary>
        private string text = "-";

        /// <summary>
        /// Конвертер
        /// </summary>
        /// <param name="value">Значение</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Параметр</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                return text;
            }
            else
            {
                // Non-null values are passed through unchanged. WPF then formats them for display.
                return value;
            }
        }

        /// <summary>
        /// Конвертер
        /// </summary>
        /// <param name="value">Значение</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Параметр</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack always returns null, so edits made in the UI never write a date back.
            return null;
        }
    }
}
