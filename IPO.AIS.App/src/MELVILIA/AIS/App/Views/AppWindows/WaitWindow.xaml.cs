/*
 * A window with an indeterminate progress bar and a label; Start shows it without blocking and
 * returns it so SetText can update the label.
 */
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows 
{ 
    public partial class WaitWindow : Window
    {
        public WaitWindow(string infoText)
        {
            InitializeComponent();
            infoTextLabel.Content = infoText;
            // No progress value is reported, so the bar only animates.
            pb1.IsIndeterminate = true;
        }

        /// <summary>
        /// Показывает окно ожидания с текстом
        /// </summary>
        public static WaitWindow Start(string infoText)
        {
            var window = new WaitWindow(infoText);
            // Show, not ShowDialog, so the caller keeps running and closes the window itself.
            window.Show();
            return window;
        }

        public void SetText(string infoText)
        {
            infoTextLabel.Content = infoText;
        }
    }
}
