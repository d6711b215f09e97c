using System;
using System.Globalization;
using System.Windows.Data;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Базовый класс конвертеров значений
    /// </summary>
    abstract class BaseConverter : IValueConverter
    {
        /// <summary>
        /// Конвертирует данные для вывода
        /// </summary>
        /// <param name="value">Значение</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Параметр</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public virtual object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Subclasses override only the direction they support. Any direction that is not
            // overridden throws when WPF calls it.
            throw new NotImplementedException("Метод Convert в BaseConverter не реализован.");
        }

        /// <summary>
        /// Конвертирует данные для установки
        /// </summary>
        /// <param name="value">Значение</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Параметр</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public virtual object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A two-way binding that uses a Convert-only converter will fail here when the target
            // changes.
            throw new NotImplementedException("Метод ConvertBack в BaseConverter не реализован."); ;
        }

    }
}
