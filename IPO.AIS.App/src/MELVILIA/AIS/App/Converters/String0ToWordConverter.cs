/*
 * Shows the Russian word for "constantly" in place of null or zero, and passes any other value
 * through unchanged.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MELVILIA.AIS.App.Converters
{
    internal class String0ToWordConverter:BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The null check comes first, because unboxing null to int would throw; a non-int
            // value still throws InvalidCastException here.
            if (value==null || (int)value==0)
            {
                return "постоянно";
            }
            else
                return value;
        }
    }
}
