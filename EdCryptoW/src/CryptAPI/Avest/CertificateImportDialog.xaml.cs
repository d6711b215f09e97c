/*
 * Code-behind for a modal dialog that will not accept until c1 or c2 is checked. The accept button
 * sets DialogResult, which closes the window, and the Closing handler cancels that close with a
 * warning when neither is checked. Closing without accepting skips the check entirely.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using EdExtensions;

namespace EdCryptoW.CryptAPI.Avest
{
    /// <summary>
    /// Interaction logic for CertificateImportDialog.xaml
    /// </summary>
    public partial class CertificateImportDialog : Window
    {
        internal CertificateImportDialog()
        {
            InitializeComponent();
        }

        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (this.DialogResult.GetValueOrDefault())
            {
                if (this.c1.IsChecked.Value == false)
                    if (this.c2.IsChecked.Value == false)
                    {
                        EdMessageBox.ShowWarning("Выберите действие", "Внимание");
                        e.Cancel = true;
                    }
            }
        }
    }
}
