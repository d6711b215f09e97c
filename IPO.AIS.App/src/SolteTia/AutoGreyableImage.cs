/*
 * Greys out an image and switches its tooltip whenever the image is disabled. A static constructor
 * attaches a callback to IsEnabled changes. On disable, the callback replaces Source with a
 * grayscale conversion, masked by the colour bitmap, and shows OffTitle. On enable, it unwraps
 * that conversion and shows OnTitle. OnInitialized sets the first tooltip because the callback
 * only runs on a change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolteTia
{
    public class AutoGreyableImage : Image
    {
        static AutoGreyableImage()
        {
            // The default stays true, and the callback fires for later IsEnabled changes on this
            // type.
            IsEnabledProperty.OverrideMetadata(typeof(AutoGreyableImage),
                new FrameworkPropertyMetadata(true, OnAutoGreyScaleImageIsEnabledPropertyChanged));
        }

        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            SetValue(ToolTipService.ShowOnDisabledProperty, true);//alow to show tooltip for disabled element
            // This covers the starting state, since the change callback has not run yet.
            ToolTip = IsEnabled ? OnTitle : OffTitle;
        }

        public static readonly DependencyProperty OnTitleProperty = DependencyProperty.Register("OnTitle", typeof(string), typeof(AutoGreyableImage));
        public string OnTitle
        {
            get { return (string)GetValue(OnTitleProperty); }
            set { SetValue(OnTitleProperty, value); }
        }

        public static readonly DependencyProperty OffTitleProperty = DependencyProperty.Register("OffTitle", typeof(string), typeof(AutoGreyableImage));
        public string OffTitle
        {
            get { return (string)GetValue(OffTitleProperty); }
            set { SetValue(OffTitleProperty, value); }
        }

        static void OnAutoGreyScaleImageIsEnabledPropertyChanged(DependencyObject source,
                                                                 DependencyPropertyChangedEventArgs args)
        {
            var img = source as AutoGreyableImage;
            // With no source there is nothing to convert, so the tooltip is also left unchanged.
            if (img?.Source == null)
                return;
            var newValue = Convert.ToBoolean(args.NewValue);
            if (img == null)
                return;
            if (!newValue)
            {
                img.ToolTip = img.OffTitle;
                // The bitmap is reloaded from the source's string form as a URI, so this expects
                // Source to have been set from a URI.
                var bitmapSource = new BitmapImage(new Uri(img.Source.ToString()));
                FormatConvertedBitmap grayBitmapSource = new FormatConvertedBitmap();
                grayBitmapSource.BeginInit();
                grayBitmapSource.Source = bitmapSource;
                // Gray32Float has no alpha channel, so transparent areas would become solid; the
                // mask below restores them from the colour bitmap's alpha.
                grayBitmapSource.DestinationFormat = PixelFormats.Gray32Float;
                grayBitmapSource.EndInit();
                img.Source = grayBitmapSource;
                img.OpacityMask = new ImageBrush(bitmapSource);
            }
            else
            {
                img.ToolTip = img.OnTitle;
                // Only a converted source is unwrapped; its inner Source is the bitmap reloaded on
                // disabling.
                var greyBitmapSource = img.Source as FormatConvertedBitmap;
                if (greyBitmapSource != null)
                    img.Source = greyBitmapSource.Source;
                img.OpacityMask = null;
            }
        }
    }
}
