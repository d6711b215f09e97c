/*
 * Shows a dialog where the user sets the options for building a PSO XML document: compiler and
 * approver names and positions, whether to sign, the signing certificate and its attribute
 * certificates, and extra flags. On load it fills the controls from the current user's saved
 * PSO_PARAMS row, or, if that row is absent, takes the names and positions from the PSO record
 * given to the constructor. Certificate choice is kept as a serial number plus the resolved
 * StdCert and AtrCert array, which the caller reads after the dialog closes. On accept it looks
 * the certificate up again by serial, asks for confirmation if it is gone, validates the fields,
 * then either saves or deletes the user's stored parameters before closing with a true result.
 */
using EdCryptoW;
using EdCryptoW.CryptAPI.Avest;
using EdExtensions;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Database;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolteTia
{
    /// <summary>
    /// Окно отображения параметров создания файла ПСО xml
    /// </summary>
    public partial class PsoXmlCreationWindow : Window
    {
        /// <summary>
        /// Used only when the user has no saved parameters, to read default names and positions
        /// from the matching PSO_LIST_ITEMS row.
        /// </summary>
        private readonly int _psoId;
        /// <summary>
        /// Serial of the chosen certificate, and the value persisted to the database; it can be set
        /// while SelectedCert is null, when the saved certificate is no longer found.
        /// </summary>
        private string _certSerial;

        /// <summary>
        /// Certificate resolved from _certSerial; null when nothing is chosen or the serial matched
        /// no certificate.
        /// </summary>
        public StdCert SelectedCert { get; private set; }

        /// <summary>
        /// Attribute certificates picked for the signing certificate; their serials are stored as
        /// one ';'-joined string.
        /// </summary>
        public AtrCert[] SelectedAcs { get; private set; }


        /// <summary>
        /// Инициализирует новый экземпляр класса.
        /// </summary>
        /// <param name="psoId">Идентификатор ПСО в БД.</param>
        public PsoXmlCreationWindow(int psoId)
        {
            InitializeComponent();

            _psoId = psoId;
            SelectedCert = null;
            // Starts as an empty array rather than null, so saving with no choice writes an empty
            // string for CreatorCertACs.
            SelectedAcs = new AtrCert[0];
        }

        /// <summary>
        /// Попытаться загрузить ранние сохраненные параметры
        /// </summary>
        private void TryLoadParameters()
        {
            using (IPOContextA cont = new IPOContextA())
            {
                // One parameter row per user is assumed; only the first match for the current user
                // is used.
                PSO_PARAM prm = cont.PSO_PARAMS.FirstOrDefault(x => x.UserId == AppVariables.CurrentUserId);

                // если существуют параметры последнего создания ПСО
                if (prm != null)
                {
                    // переопределить параметры, введенные ранее
                    noNumComboBox.SelectedIndex = prm.FlagNumInKeep;
                    sostFioTextBox.Text = prm.SostavilFIO;
                    sostPosTextBox.Text = prm.SostavilPos;
                    doSignComboBox.IsChecked = prm.FlagCreatorPKC;
                    certTextBox.Text = prm.SavedCertName;
                    // The serial is restored even if the certificate can no longer be found, so
                    // the choice survives a later save.
                    _certSerial = prm.CreatorCertSerial;
                    // если сохранен был созд. серийный номер
                    if (!string.IsNullOrEmpty(_certSerial))
                    {
                        // искать сертификат по нашему серийному номеру
                        SelectedCert = AvCertificates.FindCompleteCertBySerialNumber(prm.CreatorCertSerial);
                        // если удалось найти сертификат
                        if (SelectedCert != null)
                        {
                            // определить выбранные АС
                            SelectedAcs = SelectedCert.AttribCertificates
                                .Where(x => prm.CreatorCertACs.ContainsIgnoreCase(x.SerialNumber))
                                .ToArray();
                            // заполнить список выбранных АС
                            acListBox.ItemsSource = SelectedAcs;
                            // скрыть метку о невыбранном сертификате
                            missingCertLabel.Visibility = Visibility.Hidden;
                        }
                    }
                    // если сертификат не указан
                    else
                        missingCertLabel.Visibility = Visibility.Hidden;
                    utvrFioTextBox.Text = prm.UtverdilFIO;
                    utvrPosTextBox.Text = prm.UtverdilPos;
                    passNoteInAisCheckBox.IsChecked = prm.FlagNote;
                    createDocxCheckBox.IsChecked = prm.FlagPSODocx;
                    // Ticked because parameters exist, so a later accept keeps saving them unless
                    // the user clears it.
                    saveAllThisCheckBox.IsChecked = true;
                }
                else
                {
                    // скрыть метку о невыбранном сертификате
                    missingCertLabel.Visibility = Visibility.Hidden;
                    // First throws if no PSO row has this id.
                    PSO_LIST_ITEM pso = cont.PSO_LIST_ITEMS.First(x => x.Id == _psoId);
                    sostFioTextBox.Text = pso.SostavilFIO;
                    sostPosTextBox.Text = pso.SostavilPos;
                    utvrFioTextBox.Text = pso.UtverdilFIO;
                    utvrPosTextBox.Text = pso.UtverdilPos;
                }
            }
        }

        /// <summary>
        /// Попытаться сохранить введенные параметры
        /// </summary>
        private void TrySaveParameters()
        {
            // если требуется сохранять параметры при смене пакета
            if (saveAllThisCheckBox.IsChecked.GetValueOrDefault())
            {
                using (IPOContextA cont = new IPOContextA())
                {
                    // Insert or update: an existing row for the user is overwritten, otherwise a
                    // new one is created and added before filling.
                    PSO_PARAM prm = cont.PSO_PARAMS.FirstOrDefault(x => x.UserId == AppVariables.CurrentUserId);

                    // если таких параметров не было, создать новые
                    if (prm == null)
                    {
                        prm = new PSO_PARAM();
                        prm.UserId = AppVariables.CurrentUserId;
                        cont.PSO_PARAMS.Add(prm);
                    }

                    // заполнить параметры
                    prm.FlagNumInKeep = noNumComboBox.SelectedIndex;
                    prm.SostavilFIO = sostFioTextBox.Text;
                    prm.SostavilPos = sostPosTextBox.Text;
                    prm.FlagCreatorPKC = doSignComboBox.IsChecked.GetValueOrDefault();
                    // Saves the serial even when SelectedCert is null, so a certificate missing
                    // from the store is still remembered.
                    prm.CreatorCertSerial = _certSerial;
                    prm.SavedCertName = certTextBox.Text;
                    // Serials are joined with ';', for example serials A1 and B2 give "A1;B2";
                    // TryLoadParameters matches against this string.
                    prm.CreatorCertACs = SelectedAcs == null
                        ? null
                        : String.Join(";", SelectedAcs.Select(x => x.SerialNumber));
                    prm.UtverdilFIO = utvrFioTextBox.Text;
                    prm.UtverdilPos = utvrPosTextBox.Text;
                    prm.FlagNote = passNoteInAisCheckBox.IsChecked.GetValueOrDefault();
                    prm.FlagPSODocx = createDocxCheckBox.IsChecked.GetValueOrDefault();

                    // сохранить все
                    cont.SaveChanges();
                }
            }
            // иначе - стереть параметры, сохраненные ранее
            else
            {
                // With the save box unticked, the user's stored row is removed, so the next
                // opening falls back to the PSO record's values.
                using (IPOContextA cont = new IPOContextA())
                {
                    PSO_PARAM prm = cont.PSO_PARAMS.FirstOrDefault(x => x.UserId == AppVariables.CurrentUserId);
                    // если они существуют, стереть их
                    if (prm != null)
                    {
                        cont.PSO_PARAMS.Remove(prm);
                        cont.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Проверить введенные параметры
        /// </summary>
        /// <returns>Результат проверки</returns>
        private bool CheckInParams()
        {
            // если подписывать надо
            if (doSignComboBox.IsChecked.Value)
            {
                // если не заполнено ФИО и должность ставившего подпись
                if (string.IsNullOrEmpty(sostFioTextBox.Text) || string.IsNullOrEmpty(sostPosTextBox.Text) ||
                    string.IsNullOrEmpty(certTextBox.Text))
                {
                    DialogFactory.ShowWarning("Следующие поля должны быть заполнены:\r\n" +
                                         "- ФИО составителя;\r\n" +
                                         "- Должность составителя;\r\n" +
                                         "- Сертификат для создания ЭЦП.", "Предупреждение");
                    return false;
                }
            }
            // Nothing is validated when signing is off.
            return true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Parameters are loaded after the controls exist, which is why this runs on Loaded
            // rather than in the constructor.
            TryLoadParameters();
        }

        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            // если нужно подписывать
            if (doSignComboBox.IsChecked.Value)
            {
                // если добавлен серийный номер (был выбран тогда сертификат)
                if (!string.IsNullOrEmpty(_certSerial))
                {
                    // найти в системе выбранный сертификат
                    SelectedCert = AvCertificates.FindCompleteCertBySerialNumber(_certSerial);
                    // если подходящий сертификат не найден 
                    if (SelectedCert == null)
                    {
                        // если пользователь не согласен с тем, что ПСО останется неподписанным, то отменить формирование
                        if (
                            !EdMessageBox.IsAgree("ПСО подписана не будет (выбран сертификат, не найденный в личном " +
                                             $"хранилище пользователя ОС Windows).{Environment.NewLine}{Environment.NewLine}Продолжить формирование XML-документа для ПСО?",
                                "Предупреждение",
                                System.Windows.Forms.MessageBoxIcon.Warning))
                            return;
                    }
                }
            }
            // если проверки входных параметров пройдены
            if (CheckInParams())
            {
                // попытаться сохранить параметры
                TrySaveParameters();
                // Setting DialogResult closes the modal dialog and returns true to the caller.
                DialogResult = true;
            }
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Closes without saving; parameters in the database stay as they were.
            DialogResult = false;
        }

        private void seleCertButton_Click(object sender, RoutedEventArgs e)
        {
            StdCert cer; AtrCert[] acs;
            // SelectCertificate fills both out values; when it returns a null certificate, the
            // fields below clear the previous choice.
            AvCertificates.SelectCertificate(out cer, out acs);

            // получить серийный номер
            _certSerial = cer?.SerialNumber;
            SelectedCert = cer;
            SelectedAcs = acs;
            certTextBox.Text = cer?.HolderName;
            acListBox.ItemsSource = acs;
            // если сертификат выбран, то скрыть информацию о невыбранном сертификате
            if (cer != null)
                missingCertLabel.Visibility = Visibility.Hidden;
        }

        private void deleCertButton_Click(object sender, RoutedEventArgs e)
        {
            // Returns the certificate state to what the constructor set, with an empty attribute
            // array rather than null.
            _certSerial = null;
            SelectedCert = null;
            SelectedAcs = new AtrCert[0];
            certTextBox.Text = null;
            acListBox.ItemsSource = null;
        }

        private void acItemLink_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // SelectedItem is the AtrCert bound through ItemsSource; nothing is shown when no item
            // is selected.
            AtrCert cert = acListBox.SelectedItem as AtrCert;
            if (cert != null)
                UiInformer.ShowInfo(cert.Handle);
        }
    }
}
