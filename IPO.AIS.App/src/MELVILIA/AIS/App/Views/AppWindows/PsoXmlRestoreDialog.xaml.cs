/*
 * Shows the given text and closes with true from the report button or false from cancel, so the
 * caller can decide whether to continue.
 */
using System.Windows;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Логика взаимодействия для PsoXmlRestoreDialog.xaml
    /// </summary>
    public partial class PsoXmlRestoreDialog : Window
    {
        public PsoXmlRestoreDialog(string text)
        {
            InitializeComponent();
            tb.Text = text;
        }

        private void reportButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
