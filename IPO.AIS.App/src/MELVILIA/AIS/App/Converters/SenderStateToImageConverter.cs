/*
 * Picks an icon path for three SenderStateKind values, Work, Wait and Fail, for a one-way binding.
 */
using System;
using System.Globalization;
using SolteTia.Enums;

namespace MELVILIA.AIS.App.Converters
{
    internal sealed class SenderStateToImageConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is SenderStateKind)
            {
                var val = (SenderStateKind)value;
                if (val == SenderStateKind.Work)
                    return "/Images/SenderWork_16.png";

                if (val == SenderStateKind.Wait)
                    return "/Images/SenderWait_16.png";

                if (val == SenderStateKind.Fail)
                    return "/Images/SenderFail_16.png";
            }

            // Other states and non-enum input give an empty string, where the other converters
            // here return null.
            return "";
        }
    }
}
