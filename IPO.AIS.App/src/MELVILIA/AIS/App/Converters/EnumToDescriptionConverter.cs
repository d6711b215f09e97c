using EdExtensions;
using System;
using System.Globalization;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Конвертирует значение перечисления в его описание
    /// </summary>
    class EnumToDescriptionConverter : BaseConverter
    {
        /// <summary>
        /// Конвертирует значение перечисления в его описание
        /// </summary>
        /// <param name="value">Значение перечисления</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Параметр</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-enum value throws here. GetDescription comes from EdExtensions.
            return ((Enum)value).GetDescription();
        }

        /// <summary>
        /// Конвертирует описание в значение перечисления
        /// </summary>
        /// <param name="value">Описание значения перечисления</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Тип перечисления</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            // The parameter must be the enum Type. The first value whose description equals the
            // text is returned, so duplicate descriptions resolve to the earliest value.
            foreach (var item in Enum. GetValues (parameter as Type))
            {
                if (value.ToString() == ((Enum)item).GetDescription())
                    return item;
            }

            return null;
        }
    }
}
