namespace MELVILIA.AIS.App.WpfCustomControls
{
    /// ------------------------------------------------------------------------------------
    /// <summary>
    /// Наследует класс Image и дает возможность автоматически устанавливать перечеркнутую 
    /// версию изображения, при установке  IsEnabled = false. Для правильной работы стили 
    /// для кнопки, отключающие кнопку, НЕ ДОЛЖНЫ быть установлены для класса AutoGreyableImage!
    /// </summary>
    /// ------------------------------------------------------------------------------------
    public class AutoGreyableImage : System.Windows.Controls.Image
    {
        public AutoGreyableImage()
        {
        }

        /// ------------------------------------------------------------------------------------
        static AutoGreyableImage()
        {
            // This replaces the IsEnabled default for this type so that every enable change
            // re-renders the image.
            System.Windows.UIElement.IsEnabledProperty.OverrideMetadata(typeof(AutoGreyableImage),
                new System.Windows.FrameworkPropertyMetadata(true,
                    new System.Windows.PropertyChangedCallback(OnAutoGreyScaleImageIsEnabledPropertyChanged)));
        }

        /// ------------------------------------------------------------------------------------
        protected override void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            // Without ShowOnDisabled, WPF hides the tooltip on a disabled element, and OffTitle
            // would never be seen.
            this.SetValue(System.Windows.Controls.ToolTipService.ShowOnDisabledProperty, true);
            this.ToolTip = IsEnabled ? OnTitle : OffTitle;
        }

        #region AutoGreyableImage Public Dependency Properties

        /// ------------------------------------------------------------------------------------
        /// <summary>
        /// Идентификатор зависимого свойства ToolTip, когда кнопка включена.
        /// </summary>
        /// ------------------------------------------------------------------------------------
        public static readonly System.Windows.DependencyProperty OnTitleProperty =
            System.Windows.DependencyProperty.Register("OnTitle", typeof(string), typeof(AutoGreyableImage));
        
        /// ------------------------------------------------------------------------------------
        /// <summary>
        /// Идентификатор зависимого свойства ToolTip, когда кнопка выключена.
        /// </summary>
        /// ------------------------------------------------------------------------------------
        public static readonly System.Windows.DependencyProperty OffTitleProperty =
            System.Windows.DependencyProperty.Register("OffTitle", typeof(string), typeof(AutoGreyableImage));

        /// ------------------------------------------------------------------------------------
        /// <summary>
        /// Получает или задает значение, определяющее подсказку, когда свойство IsEnabled
        /// равно true.
        /// </summary>
        /// ------------------------------------------------------------------------------------
        public string OnTitle
        {
            get { return (string)GetValue(OnTitleProperty); }
            set { SetValue(OnTitleProperty, value); }
        }

        /// ------------------------------------------------------------------------------------
        /// <summary>
        /// Получает или задает значение, определяющее подсказку, когда свойство IsEnabled
        /// равно false.
        /// </summary>
        /// ------------------------------------------------------------------------------------
        public string OffTitle
        {
            get { return (string)GetValue(OffTitleProperty); }
            set { SetValue(OffTitleProperty, value); }
        }
        #endregion

        #region AutoGreyScal Methods

        /// ------------------------------------------------------------------------------------
        /// <summary>
        /// Метод определяет режим отображения для неактивного состояния элемента. 
        /// </summary>
        /// <param name="source">Элемент, вызывающий отображение.</param>
        /// <param name="args">Аргументы обработчика событий, содержащие информацию о событии.</param>
        /// ------------------------------------------------------------------------------------
        private static void OnAutoGreyScaleImageIsEnabledPropertyChanged(
            System.Windows.DependencyObject source, System.Windows.DependencyPropertyChangedEventArgs args)
        {
            var src = source as AutoGreyableImage;
            // With no Source yet, the toggle is skipped, so an image disabled before it gets its
            // Source stays in colour.
            if (src == null || src.Source == null)
            {
                return;
            }

            bool isEnabled = System.Convert.ToBoolean(args.NewValue);
            var autoGreyScaleImg = source as AutoGreyableImage;
            if (autoGreyScaleImg != null)
            {
                if (!isEnabled)
                {
                    autoGreyScaleImg.ToolTip = autoGreyScaleImg.OffTitle;
                    // The bitmap is loaded again from the Source URI, so Source must come from a
                    // URI-based image.
                    var bi = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(autoGreyScaleImg.Source.ToString()));
                    autoGreyScaleImg.Source = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                        bi, System.Windows.Media.PixelFormats.Gray32Float, null, 0);
                    autoGreyScaleImg.OpacityMask = new System.Windows.Media.ImageBrush(bi);
                }
                else
                {
                    autoGreyScaleImg.ToolTip = autoGreyScaleImg.OnTitle;
                    // Only the grey bitmap built above is unwrapped; any other Source is kept as is.
                    var grey = autoGreyScaleImg.Source as System.Windows.Media.Imaging.FormatConvertedBitmap;
                    if (grey != null)
                    {
                        autoGreyScaleImg.Source = grey.Source;
                    }
                    autoGreyScaleImg.OpacityMask = null;
                }
            }
        }
        #endregion
    }
}
