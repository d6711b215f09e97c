using System;
using System.Globalization;
using System.Windows;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Конвертирует bool значение (true или false) в иконку соответствующего цвета (зелёная или красная)
    /// </summary>
    class CertStatusToImageConverter : BaseConverter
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
            bool obj;
            // Null or non-bool input returns an empty string. The default case cannot be reached
            // for a bool.
            if (value != null && value is Boolean)
            {
                obj = (bool)value;
                switch (obj)
                {
                    case true:
                        return "/Images/CertOK_24.png";
                    case false:
                        return "/Images/CertEX_24.png";
                    default:
                        break;
                }
            }
            return "";
        }

    }
}
