/*
 * Shows the sender's SenderStateKind as an icon, with separate images for Work, Wait and Fail.
 */
using System;
using System.Globalization;
using SolteTia.Enums;

namespace SolteTia
{
    /// <summary>Значек состояния SenderState</summary>
    internal sealed class SenderStateToImageConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is SenderStateKind)
            {
                var val = (SenderStateKind)value;
                switch (val)
                {
                    case SenderStateKind.Work:
                        return "/Images/SenderWork_16.png";
                    case SenderStateKind.Wait:
                        return "/Images/SenderWait_16.png";
                    case SenderStateKind.Fail:
                        return "/Images/SenderFail_16.png";
                }
            }
            // Any other kind, and any value that is not a SenderStateKind, null included, yields
            // an empty string instead of a path.
            return "";
        }
    }

}
