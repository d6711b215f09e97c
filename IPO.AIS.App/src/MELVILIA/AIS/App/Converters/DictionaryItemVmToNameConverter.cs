/*
 * Shows a DictionaryItemVM's Name in a binding; a null value gives null, and any other type throws
 * InvalidCastException.
 */
using MELVILIA.AIS.App.ViewModels;
using System;
using System.Globalization;

namespace MELVILIA.AIS.App.Converters
{
    class DictionaryItemVmToNameConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value != null)
                return ((DictionaryItemVM)value).Name;

            return null;
        }
    }
}
