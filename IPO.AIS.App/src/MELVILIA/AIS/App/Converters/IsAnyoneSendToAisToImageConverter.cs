using System;
using System.Globalization;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Конвертирует bool значения(true если есть адрес отправителя, false если нет) 
    /// в изображения (есть ли информация об адресе или нет)
    /// </summary>
    sealed class IsAnyoneSendToAisToImageConverter : BaseConverter
    {
        /// <summary>
        /// Конвертер значения переменной в соответствующую картинку
        /// </summary>
        /// <param name="value">True или False из DiskObject</param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only true gives the online icon. False, null and non-bool values all give the
            // offline icon.
            if (value != null && value is Boolean)
            {
                var boolvalue = (bool)value;
                if (boolvalue)
                    return "/Images/16/user_online_16.png";
            }
            return "/Images/16/user_offline_16.png";
        }
    }
}
