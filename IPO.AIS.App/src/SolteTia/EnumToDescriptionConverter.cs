/*
 * Shows an enum value as its GetDescription text and maps that text back to the enum member.
 */
using System;
using System.Globalization;
using EdExtensions;

namespace SolteTia
{
    internal class EnumToDescriptionConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((Enum)value).GetDescription();
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;

            // The enum type comes from the converter parameter. The first member whose description
            // equals the string is returned, and unmatched text gives null.
            foreach (var option in Enum.GetValues(parameter as Type))
            {
                if (value.ToString() == ((Enum) option).GetDescription())
                    return option;
            }
            return null;
        }
    }
}
