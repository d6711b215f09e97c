using SolteTia.Enums;
using System;
using System.Globalization;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Конвертирует тип сообщения в цвет: 
    /// Ошибка - красный
    /// Сообщение - синий
    /// </summary>
    class MessageKindToColorConverter : BaseConverter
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
            // Only Error maps to dark red. Every other kind maps to dark blue. A null value throws
            // on the unboxing cast.
            if ((ProgressMessageKind)value == ProgressMessageKind.Error)
            {
                return "#FF8B0000";
            }
            else
            {
                return "#FF00008B";
            }
        }
    }
}
