/*
 * Displays a message with an indeterminate progress bar that runs from construction, and SetText
 * replaces the message while the window is open.
 */
using System.Windows;

namespace SolteTia
{
    /// <summary>
    /// Interaction logic for WaitWindow.xaml
    /// </summary>
    public partial class WaitWindow : Window
    {
        public WaitWindow(string infoText)
        {
            InitializeComponent();
            infoTextLabel.Content = infoText;
            pb1.IsIndeterminate = true;
        }

        public void SetText(string infoText)
        {
            infoTextLabel.Content = infoText;
        }
    }
}
