/*
 * Dialog that collects case-preparation options. Its view model reports the choice through
 * SetDialogResult, and the handler stores the result in DialogResult and copies the options into
 * properties the caller reads after the dialog returns. Their setters are private, so only that
 * handler fills them.
 */
using MELVILIA.AIS.App.ViewModels;

namespace MELVILIA.AIS.App.Views.AppWindows.PreparingCasesSettings
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for PreparingCasesSettings.xaml
    /// </summary>
    public partial class PreparingCasesSettings : Window
    {
        public bool PrintRkk { get; private set; }

        public bool ConvertToPdf { get; private set; }

        public bool SignPdfFiles { get; private set; }

        public string CertSerialNumber { get; private set; }
        public string CertOwner { get; private set; }

        public SolteTia.Enums.ConvertibleFormates ConvertibleFormates { get; private set; }

        public PreparingCasesSettings()
        {
            InitializeComponent();
            DataContext = new PreparingCasesSettings_VM();
            ((PreparingCasesSettings_VM)this.DataContext).SetDialogResult += SetDialogResult;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Parameter order must match the view model's SetDialogResult delegate; a false result
        /// still records the options passed with it.
        /// </summary>
        private void SetDialogResult(bool result, bool printRKK, bool convertToPdf, bool signPdf, string certSerialNumber, string certOwner, SolteTia.Enums.ConvertibleFormates formates)
        {
            this.DialogResult = result;
            this.PrintRkk = printRKK;
            this.ConvertToPdf = convertToPdf;
            this.SignPdfFiles = signPdf;
            this.CertSerialNumber = certSerialNumber;
            this.CertOwner = certOwner;
            this.ConvertibleFormates = formates;
        }
    }
}
