/*
 * View model of the case-preparation settings dialog. It holds switches for printing RKK,
 * converting to PDF and signing, plus the certificate chosen for signing. One checkbox per
 * convertible format adds or removes that format's flag in a ConvertibleFormates bit set. The
 * prepare command passes a true result and every choice, including the certificate's serial number
 * and owner name, to SetDialogResult, which the dialog window subscribes to. Validation through
 * IDataErrorInfo covers only CertOwner and records failures in a dictionary behind
 * IsHaveValidationErrors.
 */
using EdCryptoW.CryptAPI.Avest;
using MELVILIA.AIS.App.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using SolteTia.Enums;

namespace MELVILIA.AIS.App.Views.AppWindows.PreparingCasesSettings
{
    public class PreparingCasesSettings_VM : BaseViewModel, IDataErrorInfo
    {
        /// <summary>
        /// Arguments in order: result, print RKK, convert to PDF, sign, certificate serial number,
        /// certificate owner, format flags.
        /// </summary>
        public Action<bool, bool, bool, bool, string, string, ConvertibleFormates> SetDialogResult;
        private IntPtr _parWinHandle;
        #region Controls
        /// <summary>
        /// Словарь для валидации контролов
        /// </summary>
        Dictionary<string, string> _validationErrors = new Dictionary<string, string>();


        /// <summary>
        /// Кнопка загрузки информации
        /// </summary>
        public ICommand PrepareCasesCommand { get; }
        public ICommand ClearCertificateCommand { get; set; }
        public ICommand SelectCertificateCommand { get; set; }

        #endregion


        #region Fields
        private bool _printRkk = true;
        private bool _convertToPdf = true;
        private bool _signPdfFiles = true;

        private ConvertibleFormates _convertibleFormates = ConvertibleFormates.None;
        #endregion

        #region ctor
        public PreparingCasesSettings_VM()
        {
            // Prepare is enabled unless PrintRkk, ConvertToPdf and SignPdfFiles are all off. With
            // all three false the test is false || false, while signing alone gives !(true) ||
            // true, which is true.
            PrepareCasesCommand = new RelayCommand(PrepareCases, x => !(!PrintRkk && !ConvertToPdf) || SignPdfFiles);
            // The certificate buttons are enabled only while signing is switched on.
            ClearCertificateCommand = new RelayCommand(ClearCertificate, (x) => SignPdfFiles == true);
            SelectCertificateCommand = new RelayCommand(SelectCertificate, (x) => SignPdfFiles == true);
            SetDialogResult?.Invoke(false, PrintRkk, ConvertToPdf, SignPdfFiles, CertForEds?.SerialNumber, string.IsNullOrWhiteSpace(CertForEds?.OwnerPersonInfo) ? CertForEds?.OwnerLegalInfo : CertForEds?.OwnerPersonInfo, ConvertibleFormates);
            // Going through the setters builds the flag set from None: pdf, docx, odt, txt and rtf
            // are added, and xls stays out because clearing an absent flag changes nothing.
            ConvertPdf = true;
            ConvertDocx = true;
            ConvertOdt = true;
            ConvertTxt = true;
            ConvertRtf = true;
            ConvertExcel = false;
        }
        #endregion

        #region Binding Properties
        public bool PrintRkk
        {
            get => _printRkk;
            set
            {
                SetPropertyCustom(ref _printRkk, value);
            }
        }

        public bool ConvertToPdf
        {
            get => _convertToPdf;
            set
            {
                SetPropertyCustom(ref _convertToPdf, value);
            }
        }

        /// <summary>
        /// Read-only; it is changed only by the Convert setters, and no change notification is
        /// raised for it.
        /// </summary>
        public ConvertibleFormates ConvertibleFormates => _convertibleFormates;

        private bool _convertPdf ;
        public bool ConvertPdf
        { 
            get => _convertPdf; 
            set
            {
                // The guards keep the flag in step with the checkbox: |= adds it only when absent
                // and ^= removes it only when present, since XOR on an absent flag would set it.
                // For example, with flags pdf|docx, setting ConvertPdf to false leaves docx.
                if (value && !_convertibleFormates.HasFlag(ConvertibleFormates.pdf)) _convertibleFormates |= ConvertibleFormates.pdf;
                else if (!value && _convertibleFormates.HasFlag(ConvertibleFormates.pdf)) _convertibleFormates ^= ConvertibleFormates.pdf;
                SetPropertyCustom(ref _convertPdf, value);
            } 
        }

        private bool _convertOdt;
        public bool ConvertOdt
        {
            get => _convertOdt;
            set
            {
                
                if (value && !_convertibleFormates.HasFlag(ConvertibleFormates.odt)) _convertibleFormates |= ConvertibleFormates.odt;
                else if (!value && _convertibleFormates.HasFlag(ConvertibleFormates.odt)) _convertibleFormates ^= ConvertibleFormates.odt;
                SetPropertyCustom(ref _convertOdt, value);
            }
        }

        private bool _convertRtf;
        public bool ConvertRtf
        {
            get => _convertRtf;
            set
            {
                if (value && !_convertibleFormates.HasFlag(ConvertibleFormates.rtf)) _convertibleFormates |= ConvertibleFormates.rtf;
                else if (!value && _convertibleFormates.HasFlag(ConvertibleFormates.rtf)) _convertibleFormates ^= ConvertibleFormates.rtf;
                SetPropertyCustom(ref _convertRtf, value);
            }
        }

        private bool _convertDocx;
        public bool ConvertDocx
        {
            get => _convertDocx;
            set
            {
                if (value && !_convertibleFormates.HasFlag(ConvertibleFormates.docx)) _convertibleFormates |= ConvertibleFormates.docx;
                else if (!value && _convertibleFormates.HasFlag(ConvertibleFormates.docx)) _convertibleFormates ^= ConvertibleFormates.docx;
                SetPropertyCustom(ref _convertDocx, value);
            }
        }

        private bool _convertTxt;
        public bool ConvertTxt
        {
            get => _convertTxt;
            set
            {
                if (value && !_convertibleFormates.HasFlag(ConvertibleFormates.txt)) _convertibleFormates |= ConvertibleFormates.txt;
                else if (!value && _convertibleFormates.HasFlag(ConvertibleFormates.txt)) _convertibleFormates ^= ConvertibleFormates.txt;
                SetPropertyCustom(ref _convertTxt, value);
            }
        }

        private bool _convertExcel;
        public bool ConvertExcel
        {
            get => _convertExcel;
            set
            {
                if (value && !_convertibleFormates.HasFlag(ConvertibleFormates.xls)) _convertibleFormates |= ConvertibleFormates.xls;
                else if (!value && _convertibleFormates.HasFlag(ConvertibleFormates.xls)) _convertibleFormates ^= ConvertibleFormates.xls;
                SetPropertyCustom(ref _convertExcel, value);
            }
        }

        public bool SignPdfFiles
        {
            get => _signPdfFiles;
            set
            {
                SetPropertyCustom(ref _signPdfFiles, value);
                // Raising CertOwner makes its binding read the value and its validation error
                // again, because the error depends on this switch.
                OnPropertyChanged("CertOwner");
            }
        }

        /// <summary>
        /// True while the dictionary has any entry; only the CertOwner key is ever added.
        /// </summary>
        public bool IsHaveValidationErrors
        {
            get
            {
                if (_validationErrors.Count > 0)
                {
                    return true;
                }
                else return false;
            }
        }

        private StdCert _certForEds = null;

        public StdCert CertForEds
        {
            get => _certForEds;
            // There is no equality check: every assignment, even of the same certificate, raises
            // both notifications.
            set
            {
                _certForEds = value;
                OnPropertyChanged("CertOwner");
                OnPropertyChanged("IsCertSelected");
            }
        }

        public string CertOwner
        {
            get
            {
                // The certificate subject, or an empty string when there is no certificate or no
                // underlying certificate. This is what validation checks, not the owner name
                // passed to SetDialogResult.
                return CertForEds?.OriginalCertificate?.Subject ?? "";
            }
        }


        public bool IsCertSelected
        {
            get
            {
                return CertForEds != null;
            }
        }
        #endregion


        #region Methods

        private void PrepareCases()
        {
            // The owner name is OwnerPersonInfo unless that is null or whitespace, in which case
            // OwnerLegalInfo is used; with no certificate, the serial number and owner are null.
            SetDialogResult?.Invoke(true, PrintRkk, ConvertToPdf, SignPdfFiles, CertForEds?.SerialNumber, string.IsNullOrWhiteSpace(CertForEds?.OwnerPersonInfo) ? CertForEds?.OwnerLegalInfo : CertForEds?.OwnerPersonInfo, ConvertibleFormates);
        }

        private void SelectCertificate()
        {
            // A null result from the picker keeps the previously chosen certificate.
            var cert = AvCertificates.SelectCertificate(_parWinHandle);
            if (cert != null)
                CertForEds = cert;
        }
        private void ClearCertificate()
        {
            CertForEds = null;
        }
        #endregion




        

        #region IDataErrorInfo

        /// <summary>
        /// Помощь в валидации полей
        /// </summary>
        public string Error => null;

        public string this[string columnName]
        {
            get
            {
                string result = null;
                
                // Only CertOwner is handled; a validated binding on any other property makes this
                // indexer throw ArgumentException.
                switch (columnName)
                {
                   
                case "CertOwner":
                        {
                            // Example: with SignPdfFiles true and CertForEds null, CertOwner is
                            // empty, so the error text is returned and the key recorded; turning
                            // signing off clears it.
                            if (SignPdfFiles && string.IsNullOrEmpty(CertOwner))
                            {
                                result = $"Выберите сертификат";
                                AddValidationError(columnName, result);
                            }
                            else
                                RemoveValidationError(columnName);
                            break;
                        }
                       
                    default:
                        throw new ArgumentException("Unrecognized property: " + columnName);
                }
                // Raised on every indexer read so IsHaveValidationErrors is re-read after each
                // validation.
                OnPropertyChanged("IsHaveValidationErrors");
                return result;
            }
        }

        /// <summary>
        /// Добавление поля с ошибкой в коллекцию
        /// </summary>
        /// <param name="name">Имя контрола</param>
        /// <param name="message">Сообщение об ошибке</param>
        private void AddValidationError(string name, string message)
        {
            // The check avoids the exception Dictionary.Add throws on a duplicate key; only the
            // name is stored, as both key and value.
            if (!_validationErrors.ContainsKey(name))
            {
                _validationErrors.Add(name, name);
            }
        }
        /// <summary>
        /// Удаление поля из коллекции
        /// </summary>
        /// <param name="name">Имя контрола</param>
        private void RemoveValidationError(string name)
        {
            if (_validationErrors.ContainsKey(name))
            {
                _validationErrors.Remove(name);
            }
        }
        #endregion
    }
}
