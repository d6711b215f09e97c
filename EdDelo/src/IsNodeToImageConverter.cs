/*
 * Maps a node flag to an icon pack URI: false gives the folder image and true gives the file
 * image.
 */
using System;
using System.Globalization;

namespace EdDelo
{
    public sealed class IsNodeToImageConverter : EdWpfPack.EdBaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool isnode)
            {
                if (!isnode)
                {
                    return "pack://application:,,,/EdDelo;component/Images/Folder16.png";
                }
                else
                {
                    return "pack://application:,,,/EdDelo;component/Images/File16.png";
                }
            }
            // Any value that is not a bool, including null, ends in an exception rather than a
            // default icon.
            throw new Exception();
        }
    }
}
