using System;
using System.Globalization;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Конвертер для отображения иконки в 16х16 px в столбце сообщений диалогового окна проверки
    /// </summary>
    class CheckMessageBoolToImageConverter : BaseConverter
    {
        #region Методы

        /// <summary>
        /// Конвертирует bool в Uri к Ресурсу
        /// </summary>
        /// <param name="value">значения true или false</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Параметр</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or non-bool input returns null, so no icon is shown.
            bool boolvalue;
            if (value != null && value is Boolean)
            {
                boolvalue = (bool)value;
                switch (boolvalue)
                {
                    case true:
                        return "/Images/success16.png";
                    case false:
                        return "/Images/withErr16.png";
                    default:
                        break;
                }
            }
            return null;
        }

        /// <summary>
        /// ConvertBack returns null instead of throwing, so a two-way binding will not fail here.
        /// </summary>
        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
        #endregion
    }
}
