/*
 * Shows the messages of a signature check in a window bound to a CheckSignatureResultVM, which
 * closes the window through its CloseWindow event; the button opens a report window for the logger
 * type passed to the constructor.
 */
using SolteTia.Enums;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Interaction logic for CheckSignatureResultWindow.xaml
    /// </summary>
    public partial class CheckSignatureResultWindow : Window
    {
        CheckSignatureResult.CheckSignatureResultVM instance = null;
        LoggerType loggerType;

        public CheckSignatureResultWindow(List<CheckSignatureMessage> checkSignatureMessages, string title, LoggerType loggerType)
        {
            InitializeComponent();

            instance = new CheckSignatureResult.CheckSignatureResultVM(checkSignatureMessages);
            instance.CloseWindow += () => { Close(); };
            DataContext = instance;
            Title = title;
            this.loggerType = loggerType;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Opened without blocking this window, then activated so it comes to the front.
            var rw = new ReportWindow(loggerType);
            rw.Show();
            rw.Activate();
        }
    }
}
