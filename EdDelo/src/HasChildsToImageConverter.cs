/*
 * Maps a tree item's has-children flag to an icon: true yields the folder image's pack URI, and
 * false or any non-bool value yields null, so no image shows.
 */
using System;
using System.Globalization;

namespace EdDelo
{
    public sealed class HasChildsToImageConverter : EdWpfPack.EdBaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool hasChilds && hasChilds)
            {
                return "pack://application:,,,/EdDelo;component/Images/Folder16.png";
            }
            return null;
        }
    }
}
