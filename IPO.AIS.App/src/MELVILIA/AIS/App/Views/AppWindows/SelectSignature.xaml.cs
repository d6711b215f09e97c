/*
 * Dialog for choosing the signature kind, certificate, signer name and position before an XML
 * document is signed; the title differs between the PSO and VO modes. The view model signals a
 * successful sign through SetDialogToTrue and then closes the window through CloseWindow.
 * Window_Closing copies the view model's values into public fields and sets DialogResult from the
 * flag, so callers read those fields after ShowDialog returns. A close by any other route still
 * copies the values, but DialogResult stays false.
 */
namespace MELVILIA.AIS.App.Views.AppWindows
{
    using EdCryptoW.CryptAPI.Avest;
    using SolteTia.Enums;
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Interop;

    public partial class SelectSignature : Window
    {
        SelectSignatureVM instance;

        public EdsTypeKind EdsType;
        public StdCert CertForEds;
        public string SignerFio;
        public string SignerPosition;

        private bool result = false;
        public SelectSignature(bool isForPsoSelect, string sostavilFio, string sostavilPos, string utverdilFio = null, string utverdilPos = null)
        {
            // The owner is always the application's main window, whatever window opened the
            // dialog.
            Owner = System.Windows.Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            
            // The view model is created before InitializeComponent but assigned as DataContext
            // only after the handlers are wired.
            instance = new SelectSignatureVM(isForPsoSelect, sostavilFio, sostavilPos, utverdilFio, utverdilPos);
            InitializeComponent();

            instance.SetDialogToTrue += () =>
            {
                result = true;
            };

            instance.CloseWindow += () =>
            {
                this.Close();
            };

            this.DataContext = instance;
            if (isForPsoSelect)
                Title = "Подписание ЭЦП XML-документа для ПСО";
            else
                Title = "Подписание ЭЦП XML-документа для ВО";
        }
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            EdsType = instance.SelectedEdsType;
            CertForEds = instance.CertForEds;
            SignerFio = instance.SignerFio;
            SignerPosition = instance.SignerPosition;

            this.DialogResult = result;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            IntPtr windowHandle = new WindowInteropHelper(this).Handle;
            // The native handle exists only once the window has been shown, so it is handed over
            // in Loaded. The view model passes it as the parent for the certificate picker.
            instance.SetWindowHandle(windowHandle);
        }

        /// <summary>
        /// This button closes without signing, so result stays false.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
