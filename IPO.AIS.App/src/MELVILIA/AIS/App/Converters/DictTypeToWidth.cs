using System;
using System.Globalization;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Конвертирует тип доступа к фонду в Размер столбца
    /// </summary>
    class DictTypeToWidth : BaseConverter
    {
        /// <summary>
        /// Конвертирует тип доступа к фонду в Размер столбца
        /// </summary>
        /// <param name="value">доступ к фонду в Размер столбца</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Параметр</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must be a boxed int. Only 1 gives width 100. Every other value collapses
            // the column to 0.
            if ((int)value == 1)
                return 100;
            else
                return 0;
        }
    }
}
