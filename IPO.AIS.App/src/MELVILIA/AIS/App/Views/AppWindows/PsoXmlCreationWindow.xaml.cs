/*
 * Collects the settings for building a PSO document in XML: who compiled it and who approved it,
 * the numbering choice, an optional signing certificate, and the note and DOCX flags. On load it
 * fills the controls from the current user's saved PSO_PARAMS row, or from the PSO list item when
 * no row exists. On accept it checks the signing fields, then either stores the controls back into
 * that row or deletes it, depending on the "save all" box. The caller reads the dialog result and
 * SelectedCert after the window closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolteTia.CommonUI;
using EdCryptoW.CryptAPI.Avest;
using SolteTia.Constants;
using SolteTia.Database;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public partial class PsoXmlCreationWindow : Window
    {
        /// <summary>
        /// Key of the PSO_LIST_ITEMS row whose compiler and approver names serve as defaults when
        /// the user has no saved settings.
        /// </summary>
        private readonly int _psoId;

        public PsoXmlCreationWindow(int psoId)
        {
            InitializeComponent();
            _psoId = psoId;
        }

        /// <summary>
        /// Set only by the certificate picker during this session; settings restored on load fill
        /// the certificate box but leave this null.
        /// </summary>
        public StdCert SelectedCert { get; private set; }

        private void TryLoadParameters()
        {
            using (var context = new IPOContext())
            {
                // At most one settings row is read per user, and the user id comes from the shared
                // AppVariables.
                var psoParam = context.PSO_PARAMS.FirstOrDefault(x => x.UserId == AppVariables.CurrentUserId);
                if (psoParam != null)
                {
                    noNumComboBox.SelectedIndex = psoParam.FlagNumInKeep;
                    sostFioTextBox.Text = psoParam.SostavilFIO;
                    sostPosTextBox.Text = psoParam.SostavilPos;
                    // The sign flag and certificate are restored together, and only when a serial
                    // was stored; the empty-string serial saved after a cancelled pick counts as
                    // none.
                    if (!string.IsNullOrEmpty(psoParam.CreatorCertSerial))
                    {
                        doSignComboBox.IsChecked = psoParam.FlagCreatorPKC;
                        certTextBox.Tag = psoParam.CreatorCertSerial;
                        certTextBox.Text = psoParam.SavedCertName;
                    }
                    utvrFioTextBox.Text = psoParam.UtverdilFIO;
                    utvrPosTextBox.Text = psoParam.UtverdilPos;
                    passNoteInAisCheckBox.IsChecked = psoParam.FlagNote;
                    createDocxCheckBox.IsChecked = psoParam.FlagPSODocx; 
                    // A saved row exists, so the box starts ticked and saving stays on by default.
                    saveAllThisCheckBox.IsChecked = true;
                }
                else
                {
                    // First requires a list item with this id to exist.
                    var psoListItem = context.PSO_LIST_ITEMS.First(x => x.Id == _psoId);
                    sostFioTextBox.Text = psoListItem.SostavilFIO;
                    sostPosTextBox.Text = psoListItem.SostavilPos;
                    utvrFioTextBox.Text = psoListItem.UtverdilFIO;
                    utvrPosTextBox.Text = psoListItem.UtverdilPos;
                }
            }
        }

        private void TrySaveParameters()
        {
            // IsChecked is nullable, so the indeterminate state goes to the delete branch, the
            // same as unchecked.
            if (saveAllThisCheckBox.IsChecked==true)
            {
                using (var context = new IPOContext())
                {
                    var psoParam =
                        context.PSO_PARAMS.FirstOrDefault(x => x.UserId == AppVariables.CurrentUserId);
                    if (psoParam == null)
                    {
                        // A row is inserted when the user has none yet; the fields below are then
                        // set on either the new or the tracked existing entity and written by a
                        // single SaveChanges.
                        psoParam = new PSO_PARAM {UserId = AppVariables.CurrentUserId};
                        context.PSO_PARAMS.Add(psoParam);
                    }
                    psoParam.FlagNumInKeep = noNumComboBox.SelectedIndex;
                    psoParam.SostavilFIO = sostFioTextBox.Text;
                    psoParam.SostavilPos = sostPosTextBox.Text;
                    psoParam.FlagCreatorPKC = doSignComboBox.IsChecked.GetValueOrDefault();
                    // The Tag carries the certificate serial, while the Text holds only its
                    // display name.
                    psoParam.CreatorCertSerial = certTextBox.Tag?.ToString();
                    psoParam.SavedCertName = certTextBox.Text;
                    psoParam.UtverdilFIO = utvrFioTextBox.Text;
                    psoParam.UtverdilPos = utvrPosTextBox.Text;
                    psoParam.FlagNote = passNoteInAisCheckBox.IsChecked.GetValueOrDefault();
                    psoParam.FlagPSODocx = createDocxCheckBox.IsChecked.GetValueOrDefault();    
                    context.SaveChanges();
                }
            }
            else
            {
                // Unticking the box removes the stored settings, so the next opening falls back to
                // the list item defaults.
                using (var context = new IPOContext())
                {
                    var psoParam = context.PSO_PARAMS.FirstOrDefault(x => x.UserId == AppVariables.CurrentUserId);
                    if (psoParam != null)
                    {
                        context.PSO_PARAMS.Remove(psoParam);
                        context.SaveChanges();
                    }
                }
            }
        }

        private bool CheckInParams()
        {
            // When signing is requested, the compiler's name and position and a chosen certificate
            // are all required; without signing nothing is checked.
            if(doSignComboBox.IsChecked.Value)
                if (!(!string.IsNullOrEmpty(sostFioTextBox.Text) && !string.IsNullOrEmpty(sostPosTextBox.Text)) ||
                    string.IsNullOrEmpty(certTextBox.Text))
                {
                    DialogFactory.ShowWarning($"Следующие поля должны быть заполнены:\r\n- ФИО составителя;\r\n- Должность составителя;\r\n- Сертификат для создания ЭЦП.", "Предупреждение");
                    return false;
                }

            return true;
        }

        #region GUI_Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            TryLoadParameters();
        }

        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            if (CheckInParams())
            {
                // Settings are written only after validation passes, and before DialogResult
                // closes the window.
                TrySaveParameters();
                DialogResult = true;
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void seleCertButton_Click(object sender, RoutedEventArgs e)
        {
            IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SelectedCert = AvCertificates.SelectCertificate(hwnd);
            // A cancelled pick yields null, which clears the name and leaves an empty-string
            // serial in the Tag.
            certTextBox.Text = SelectedCert?.FioAndUntilStr ?? "";
            certTextBox.Tag = SelectedCert?.SerialNumber ?? "";
        }

        private void deleCertButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedCert = null;
            certTextBox.Text = null;
            certTextBox.Tag = null;
        }
        #endregion
    }
}
