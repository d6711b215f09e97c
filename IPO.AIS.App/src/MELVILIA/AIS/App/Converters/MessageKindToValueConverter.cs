using SolteTia.Enums;
using System;
using System.Globalization;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Конвертирует тип сообщения в значение (в int)
    /// </summary>
    class MessageKindToValueConverter : BaseConverter
    {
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
            // The value is returned as the enum's underlying number. Null throws on the cast.
            ProgressMessageKind progressMessageKind = (ProgressMessageKind)value;
            return (int)progressMessageKind;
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
            // The value must be a boxed int. Unboxing a long, double or string throws here.
            int revIntValue = (int)value;
            return (ProgressMessageKind)revIntValue;
        }
    }
}
