/*
 * Extracts the Name of a DictionaryItemVM for display; a null value yields null instead of a name.
 */
using System;
using System.Globalization;

namespace SolteTia
{
    internal class DictionaryItemVmToNameConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
                return ((DictionaryItemVM)value).Name;

            return null;
        }
    }
}
