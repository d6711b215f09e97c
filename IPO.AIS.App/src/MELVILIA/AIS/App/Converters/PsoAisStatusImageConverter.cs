using SolteTia.Enums;
using System;
using System.Globalization;

namespace MELVILIA.AIS.App.Converters
{
    /// <summary>
    /// Конвертер статусов ПСО в АИС для проставления иконок
    /// </summary>
    class PsoAisStatusImageConverter : BaseConverter
    {
        /// <summary>
        /// Конвертирует PsoStatusKind в Uri к Ресурсу
        /// </summary>
        /// <param name="value">PsoStatusKind</param>
        /// <param name="targetType">Тип данных</param>
        /// <param name="parameter">Параметр</param>
        /// <param name="culture">Язык текущий</param>
        /// <returns></returns>
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            PsoStatusKind psoStatus;
            if (value != null && value is PsoStatusKind)
            {
                psoStatus = (PsoStatusKind)value;

                // Only FormedAisOk and FinishSend have icons. Sended, any other status, and
                // non-PsoStatusKind values all give null.
                switch (psoStatus)
                {
                    case PsoStatusKind._200_СтатусПСОвАИССформирована:
                        return "/Images/16/AisFormed_16.png";
                    case PsoStatusKind._160_АвтОтпрУспешЗавершСлужбой:
                        return null;
                    case PsoStatusKind._220_СтатусПСОвАИСПринята:
                        return "/Images/16/AisAccepted_16.png";
                }
            }

            return null;
        }
    }
}
