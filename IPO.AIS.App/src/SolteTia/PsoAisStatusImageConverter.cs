/*
 * Chooses an AIS status icon for a PsoStatusKind: SignedFormed and Accepted get their own images,
 * while Formed, every other status and non-enum values give null.
 */
using System;
using System.Globalization;
using SolteTia.Enums;

namespace SolteTia
{
    internal class PsoAisStatusImageConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is PsoStatusKind)
            {
                var val = (PsoStatusKind)value;

                switch (val)
                {
                    case PsoStatusKind.SignedFormed:
                        return "/Images/16/AisFormed_16.png";
                        
                    case PsoStatusKind.Formed:
                        // Formed is listed explicitly yet still returns null, the same as the
                        // fallthrough below.
                        return null;

                    case PsoStatusKind.Accepted:
                        return "/Images/16/AisAccepted_16.png";
                }

            }
            return null;
        }
    }
}
