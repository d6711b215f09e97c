/*
 * Holds the signing choices: signature kind, certificate, and signer name and position, with
 * per-property validation through IDataErrorInfo. The constructor receives two name and position
 * pairs, sostavil and utverdil. Choosing a kind copies one of these pairs into SignerFio and
 * SignerPosition. The kind can be changed only when isForPsoSelect is true. The window must call
 * SetWindowHandle before the select-certificate command runs, because that handle becomes the
 * picker's parent. Signing only raises SetDialogToTrue and then CloseWindow, in that order, so the
 * window has its result flag set before it closes.
 */
namespace MELVILIA.AIS.App.Views.AppWindows
{
    using EdCryptoW.CryptAPI.Avest;
    using SolteTia.Enums;
    using EdExtensions;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using ViewModels;

    public class SelectSignatureVM : BaseViewModel, IDataErrorInfo
    {
        /// <summary>
        /// Both actions are wired by the window and invoked with ?., so leaving one unset is not an
        /// error.
        /// </summary>
        public Action SetDialogToTrue;
        public Action CloseWindow;

        bool isForPsoSelect;
        string sostavilFio;
        string sostavilPos;
        string utverdilFio;
        string utverdilPos;
        
        private IntPtr _parWinHandle;
        private RelayCommand _signFile;
        private RelayCommand _clearCertificate;
        private RelayCommand _selectCertificate;

        /// <summary>
        /// The keys are the names of properties that failed their last check. Only the count is
        /// read, through IsHaveValidationErrors.
        /// </summary>
        private Dictionary<string, string> _validationErrors = new Dictionary<string, string>();

        public SelectSignatureVM(bool isForPsoSelect, string sostavilFio, string sostavilPos, string utverdilFio, string utverdilPos)
        {
            this.sostavilFio = sostavilFio;
            this.sostavilPos = sostavilPos;
            this.utverdilFio = utverdilFio;
            this.utverdilPos = utverdilPos;

            // The initial signer is the sostavil pair, which matches the default CreatorEds kind.
            SignerFio = sostavilFio;
            SignerPosition = sostavilPos;

            this.isForPsoSelect = isForPsoSelect;
            // Outside transfer-list mode only the compiler may sign, so the kind list has one
            // entry; in transfer-list mode the compiler and approver kinds are offered.
            if (!isForPsoSelect)//если не для пso, то только составитель
            {
                storeEdsTypeWithDescriptions.Add(EdsTypeKind.CreatorEds, "ЭЦП составителя ВО");
            }
            else
            {
                foreach (EdsTypeKind edsType in new[] { EdsTypeKind.CreatorEds, EdsTypeKind.ApproverEds })
                {
                    // In PSO mode each kind's text comes from the GetDescription extension rather
                    // than a fixed string.
                    storeEdsTypeWithDescriptions.Add(edsType, edsType.GetDescription());            
                }
            }
        }

        public void SetWindowHandle(IntPtr winHandle)
        {
            _parWinHandle = winHandle;
        }

        /// <summary>
        /// Maps each offered kind to its display text: one entry when isForPsoSelect is false, two
        /// when it is true.
        /// </summary>
        Dictionary<EdsTypeKind, string> storeEdsTypeWithDescriptions = new Dictionary<EdsTypeKind, string>();

        public Dictionary<EdsTypeKind, string> StoreEdsTypeWithDescriptions
        {
            get
            {
                return storeEdsTypeWithDescriptions;
            }
        }

        EdsTypeKind selectedEdsType = EdsTypeKind.CreatorEds;
        
        public EdsTypeKind SelectedEdsType
        {
            get => selectedEdsType;
            // Every kind other than CreatorEds takes the utverdil pair. Those values default to
            // null when the window is built without them, and the name and position checks then
            // report an error.
            set
            {
                selectedEdsType = value;
                if(selectedEdsType == EdsTypeKind.CreatorEds)
                {
                    SignerFio = sostavilFio;
                    SignerPosition = sostavilPos;
                }
                else
                {
                    SignerFio = utverdilFio;
                    SignerPosition = utverdilPos;
                }

                OnPropertyChanged(nameof(SelectedEdsType));
            }
        }

        StdCert _certForEds = null;

        public StdCert CertForEds
        {
            get => _certForEds;
            set
            {
                _certForEds = value;
                // The change is raised for CertOwner, the derived text, so bindings on the owner
                // re-read it when the certificate is set or cleared.
                OnPropertyChanged(nameof(CertOwner));
            }
        }

        public string CertOwner
        {
            // Falls back to an empty string when there is no certificate or no original
            // certificate, which the CertOwner check treats as missing.
            get => CertForEds?.OriginalCertificate?.Subject ?? "";
        }

        string _signerFio = "";

        public string SignerFio
        {
            get => _signerFio;
            set
            {
                _signerFio = value;
                OnPropertyChanged(nameof(SignerFio));
            }
        }

        string _signerPosition = "";

        public string SignerPosition
        {
            get => _signerPosition;
            set
            {
                _signerPosition = value;
                OnPropertyChanged(nameof(SignerPosition));
            }
        }

        public bool IsSelectionEdsKindEnabled
        {
            get => isForPsoSelect;
        }

        /// <summary>
        /// True while any validated property failed its latest check. It reflects only properties
        /// whose indexer entry has been queried.
        /// </summary>
        public bool IsHaveValidationErrors
        {
            get
            {
                if (_validationErrors.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }
        
        /// <summary>
        /// Each command is created on first access and cached in its backing field.
        /// </summary>
        public RelayCommand SignFile => _signFile ?? (_signFile = new RelayCommand(() =>
                                                                    {
                                                                        SetDialogToTrue?.Invoke();
                                                                        CloseWindow?.Invoke();
                                                                    }));
        public RelayCommand ClearCertificate => _clearCertificate ?? (_clearCertificate = new RelayCommand(() => { CertForEds = null; }));

        public RelayCommand SelectCertificate => _selectCertificate ?? (_selectCertificate = new RelayCommand(() =>
                                                                                        {
                                                                                            // A null result leaves any previously chosen
                                                                                            // certificate in place.
                                                                                            var cert = AvCertificates.SelectCertificate(_parWinHandle);
                                                                                            if (cert != null)
                                                                                                CertForEds = cert;
                                                                                        }));

        /// <summary>
        /// No object-level error is reported; all validation is per property.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        /// <summary>
        /// Returns the error message for the property, or null when it is valid, and updates the
        /// failure set to match. Any property name other than the three handled ones throws
        /// ArgumentException, so every binding validated through this indexer must target one of
        /// them.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string error = null;

                switch (columnName)
                {
                    case "CertOwner":
                        // The certificate check uses IsNullOrEmpty, while the name and position
                        // checks use IsNullOrWhiteSpace, so a name of only spaces also fails.
                        if (string.IsNullOrEmpty(CertOwner))
                        {
                            error = "Выберите сертификат";
                            AddValidationError(columnName, error);
                        }
                        else
                        {
                            RemoveValidationError(columnName);
                        }
                        break;

                    case "SignerPosition":
                        if (string.IsNullOrWhiteSpace(SignerPosition))
                        {
                            error = "Заполните поле Должность";
                            AddValidationError(columnName, error);
                        }
                        else
                        {
                            RemoveValidationError(columnName);
                        }
                        break;

                    case "SignerFio":
                        if (string.IsNullOrWhiteSpace(SignerFio))
                        {
                            error = "Заполните поле ФИО";
                            AddValidationError(columnName, error);
                        }
                        else
                        {
                            RemoveValidationError(columnName);
                        }
                        break;

                    default:
                        throw new ArgumentException("Unrecognized property: " + columnName);
                }

                // The change is raised on every query, even when the failure set did not change.
                OnPropertyChanged(nameof(IsHaveValidationErrors));
                return error;
            }
        }

        private void AddValidationError(string name, string message)
        {
            // The guard keeps Add from throwing when a property is checked again while it is still
            // failing.
            if (!_validationErrors.ContainsKey(name))
            {
                _validationErrors.Add(name, name);
            }
        }

        private void RemoveValidationError(string name)
        {
            if (_validationErrors.ContainsKey(name))
            {
                _validationErrors.Remove(name);
            }
        }        
    }
}
