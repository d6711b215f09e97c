/*
 * View model for a parameters dialog that works on one or more selected NomenclDeloModel items.
 * The constructor chooses single or multi-select mode, fills the storage-kind descriptions and the
 * operation list from their enums, and then restores the current user's saved INNINV_PARAMS row.
 * It restores that row through the public setters, so their side effects run while loading:
 * selections are cleared, certificate warnings can appear, and the operation list is edited. The
 * IDataErrorInfo indexer records the name of each failing property in _validationErrors, and
 * IsHaveValidationErrors reports on that set. The Get* string properties build summary text from
 * the current choices.
 */
using EdCryptoW.CryptAPI.Avest;
using EdExtensions;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.CommonUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Windows;

namespace MELVILIA.AIS.App.ViewModels
{
    public sealed class InnInvCreationParamsVM : BaseViewModel, System.ComponentModel.IDataErrorInfo
    {
        /// <summary>
        /// Suffix appended to the missing-type and missing-class labels only in multi-select mode.
        /// </summary>
        private const string _templateRecord = "(кроме дел временного хранения ≤10 лет)";

        /// <summary>
        /// Null in multi-select mode, and also when the list passed in is empty; the getters that
        /// use ?. then return null.
        /// </summary>
        NomenclDeloModel selectedItem;
        public System.Collections.Generic.Dictionary<int, List<int>> numeration;   //key= rod, value=index in deloDocList;
        /// <summary>
        /// Keyed by the name of each property whose last validation failed; only the number of keys
        /// is read, by IsHaveValidationErrors.
        /// </summary>
        Dictionary<string, string> _validationErrors = new Dictionary<string, string>();
        Dictionary<StoreAttributeKind, string> storeAttributeKindWithDescriptions = new Dictionary<StoreAttributeKind, string>();
        ObservableCollection<IsHaveAtributeOperationKind> oidOperatinKind = new ObservableCollection<IsHaveAtributeOperationKind>();
        /// <summary>
        /// The flags below are read as 0 or 1. A value of 1 makes the flag's setter clear the
        /// matching selection and makes its summary string take its second branch. Type and class
        /// start at 1; language and number start at 0.
        /// </summary>
        private int _emptyDocNumberInDeloFlag = 0;
        private int _emptyDocLangInRkFlag = 0;
        private int _emptyDocTypeInRkFlag = 1;
        private int _emptyDocClassInRkFlag = 1;
        private DictionaryLangVM _selectedLanguage;
        private DictionaryTypeVM _selectedType;
        private DictionaryClassVM _selectedClass;
        private int _noFilesInDocumentFlag = 0;
        private int _longNamesFlag = 0;
        private string _innInvCreatorFio;
        private string _innInvCreatorPos;
        private bool _useSelectedCertForEds;
        /// <summary>
        /// False matches the constructor, which fills oidOperatinKind with every enum member,
        /// ПередаватьЭЦПвВидеФайла included.
        /// </summary>
        private bool _sendOnlyPdfA1A2 = false;

        private StdCert _certForEds = null;
        private bool _passRkNoteToAis;
        private bool _generateInnInvDocx;
        /// <summary>
        /// Becomes true only when a saved row for the current user was found.
        /// </summary>
        private bool _needSaveSettings = false;
        private IsHaveAtributeOperationKind _selectedOperationMultiAttr;
        private bool _isMultiSelect = false;

        public InnInvCreationParamsVM(List<NomenclDeloModel> selectedItems)
        {
            // More than one item gives multi-select mode, and selectedItem stays null. Zero items
            // gives single mode with a null selectedItem.
            if (selectedItems.Count > 1)
            {
                IsMultiSelect = true;
            }
            else
            {
                IsMultiSelect = false;
                selectedItem = selectedItems.FirstOrDefault();
                int checkSed;
                if (selectedItem != null)
                {
                    // Syncs the item's own StorageTime with a numeric SHELF_LIFE. For example,
                    // SHELF_LIFE "15" with StorageTime 10 sets StorageTime to 15. A non-numeric
                    // SHELF_LIFE leaves StorageTime unchanged. This edits the model object the
                    // caller passed in.
                    if (int.TryParse(selectedItem.SHELF_LIFE, out checkSed) && checkSed != selectedItem.StorageTime)
                        selectedItem.StorageTime = checkSed;
                }
            }

            // Maps every StoreAttributeKind value to its GetDescription text for the dialog to
            // bind to.
            foreach (var abbr in Enum.GetValues(typeof(StoreAttributeKind)))
            {
                storeAttributeKindWithDescriptions.Add((StoreAttributeKind)abbr, ((StoreAttributeKind)abbr).GetDescription());
            }
            // The list follows enum order; SendOnlyPdfA1A2 depends on this when it reinserts an
            // item at index 3.
            foreach (var cc in Enum.GetValues(typeof(IsHaveAtributeOperationKind)))
            {
                oidOperatinKind.Add((IsHaveAtributeOperationKind)cc);
            }

            // Must come last: the setters it calls, such as SendOnlyPdfA1A2, edit oidOperatinKind,
            // which has to be filled by this point.
            LoadSavedParamsFromDB();
        }

        //Словарь для биндинга в окошке
        public Dictionary<StoreAttributeKind, string> StoreAttributeKindWithDescriptions => storeAttributeKindWithDescriptions;
        //коллекция для бингинга для окела мн. выбора операций с подписанными документами с многострочным OID
        public ObservableCollection<IsHaveAtributeOperationKind> OidOperatinKind => oidOperatinKind;
        //Проверка ошибок валидации
        public bool IsHaveValidationErrors
        {
            get
            {
                // Changes only when the indexer is queried, so its value reflects the last
                // validation pass run by the bindings.
                if (_validationErrors.Count > 0)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Raw SHELF_LIFE text of the single item; null in multi-select mode.
        /// </summary>
        public string SedStorageTime => selectedItem?.SHELF_LIFE;
        public int? SelectedStorageTime
        {
            get => selectedItem?.StorageTime;
            set
            {
                selectedItem.StorageTime = value;
                OnPropertyChanged(nameof(SelectedStorageTime));
            }
        }
        public StoreAttributeKind? SelectedStorageType
        {
            get => selectedItem?.Storage;
            // Picking a kind also resets the storage time. A numeric SHELF_LIFE wins; otherwise
            // the defaults are 75 for PERMANENT, 11 for TEMPORARY and 1 for END_OF_NEED, and null
            // clears the time. For example, SHELF_LIFE "abc" followed by choosing TEMPORARY gives
            // 11.
            set
            {
                if (selectedItem != null)
                {
                    bool isShelfLifeSed = int.TryParse(selectedItem.SHELF_LIFE, out var shelfLifeSed);
                    selectedItem.Storage = value;
                    if (value == StoreAttributeKind.PERMANENT) { if (isShelfLifeSed) SelectedStorageTime = shelfLifeSed; else SelectedStorageTime = 75; }
                    if (value == StoreAttributeKind.TEMPORARY) { if (isShelfLifeSed) SelectedStorageTime = shelfLifeSed; else SelectedStorageTime = 11; }
                    if (value == StoreAttributeKind.END_OF_NEED) { if (isShelfLifeSed) SelectedStorageTime = shelfLifeSed; else SelectedStorageTime = 1; }
                    if (value == null) { SelectedStorageTime = null; }
                }
                // An empty name signals that every property changed, so IsEditableStorageTime,
                // IsTypeAndClassShown, the labels and all validations refresh. This happens even
                // in multi-select mode.
                OnPropertyChanged(String.Empty);
            }
        }
        //Свойтсво для редактирования SelectedStorageTime при выборе временного срока хранения
        public bool IsEditableStorageTime
        {
            get
            {
                // Only the TEMPORARY and END_OF_NEED times can be edited; PERMANENT and no
                // selection are read-only.
                switch (SelectedStorageType)
                {
                    case StoreAttributeKind.PERMANENT: return false;
                    case StoreAttributeKind.TEMPORARY: return true;
                    case StoreAttributeKind.END_OF_NEED: return true;
                    case null: return false;
                    default: return false;
                }
            }
        }

        public int EmptyDocNumberInDeloFlag
        {
            get => _emptyDocNumberInDeloFlag;
            set
            {
                _emptyDocNumberInDeloFlag = value;
                OnPropertyChanged(nameof(EmptyDocNumberInDeloFlag));
            }
        }

        public int EmptyDocLangInRkFlag
        {
            get => _emptyDocLangInRkFlag;
            set
            {
                // Setting 1 clears the language before the flag is stored. The second
                // SelectedLanguage notification then re-runs its validation with the new flag
                // value, because the setter's own notification fired while the old flag was still
                // set.
                if (value == 1)
                {
                    SelectedLanguage = null;
                }
                _emptyDocLangInRkFlag = value;
                OnPropertyChanged(nameof(EmptyDocLangInRkFlag));
                OnPropertyChanged(nameof(SelectedLanguage));
            }
        }

        public int EmptyDocTypeInRkFlag
        {
            get => _emptyDocTypeInRkFlag;
            set
            {
                // Same pattern as EmptyDocLangInRkFlag: clear on 1, store, then re-notify so the
                // SelectedType validation sees the new flag.
                if (value == 1)
                {
                    SelectedType = null;
                }
                _emptyDocTypeInRkFlag = value;
                OnPropertyChanged(nameof(EmptyDocTypeInRkFlag));
                OnPropertyChanged(nameof(SelectedType));
            }
        }

        public int EmptyDocClassInRkFlag
        {
            get => _emptyDocClassInRkFlag;
            set
            {
                // Same pattern for the class selection and its validation.
                if (value == 1)
                {
                    SelectedClass = null;
                }

                _emptyDocClassInRkFlag = value;
                OnPropertyChanged(nameof(EmptyDocClassInRkFlag));
                OnPropertyChanged(nameof(SelectedClass));
            }
        }

        public DictionaryLangVM SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                _selectedLanguage = value;
                OnPropertyChanged(nameof(SelectedLanguage));
            }
        }

        public DictionaryTypeVM SelectedType
        {
            get => _selectedType;
            set
            {
                _selectedType = value;
                OnPropertyChanged(nameof(SelectedType));
            }
        }

        public DictionaryClassVM SelectedClass
        {
            get => _selectedClass;
            set
            {
                _selectedClass = value;
                OnPropertyChanged(nameof(SelectedClass));
            }
        }


        public int NoFilesInDocumentFlag
        {
            get => _noFilesInDocumentFlag;
            set
            {
                _noFilesInDocumentFlag = value;
                OnPropertyChanged(nameof(NoFilesInDocumentFlag));
            }
        }

        public int LongNamesFlag
        {
            get => _longNamesFlag;
            set => this.SetPropertyCustom(ref _longNamesFlag, value);
        }

        public string InnInvCreatorFio
        {
            get => _innInvCreatorFio;
            set
            {
                _innInvCreatorFio = value;
                OnPropertyChanged(nameof(InnInvCreatorFio));
            }
        }

        public string InnInvCreatorPos
        {
            get => _innInvCreatorPos;
            set
            {
                _innInvCreatorPos = value;
                OnPropertyChanged(nameof(InnInvCreatorPos));
            }
        }

        public bool UseSelectedCertForEds
        {
            get => _useSelectedCertForEds;
            set
            {
                // Turning signing on is refused with a warning when no certificate is installed;
                // the field keeps its old value and no notifications are raised. Turning it off is
                // always accepted.
                if (value)
                {
                    if (AvCertificates.Current.Count == 0)
                    {
                        DialogFactory.ShowWarning("В данной системе нет ни одного установленного сертификата.", "Предупреждение");
                        return;
                    }
                }
                _useSelectedCertForEds = value;
                OnPropertyChanged(nameof(UseSelectedCertForEds));
                // CertOwner, InnInvCreatorFio and InnInvCreatorPos are re-notified because their
                // validation rules depend on this flag.
                OnPropertyChanged(nameof(CertOwner));
                OnPropertyChanged(nameof(InnInvCreatorFio));
                OnPropertyChanged(nameof(InnInvCreatorPos));
            }
        }
        public bool SendOnlyPdfA1A2
        {
            get => _sendOnlyPdfA1A2;
            set
            {
                // Turning this on removes ПередаватьЭЦПвВидеФайла from the offered operations. If
                // that operation was selected, the selection first falls back to НеВыбрано, which
                // then fails validation.
                if (value)
                {
                    if (oidOperatinKind.Contains(IsHaveAtributeOperationKind.ПередаватьЭЦПвВидеФайла))
                    {
                        if (SelectedOperationMultiAttr==IsHaveAtributeOperationKind.ПередаватьЭЦПвВидеФайла) SelectedOperationMultiAttr = IsHaveAtributeOperationKind.НеВыбрано;
                        oidOperatinKind.Remove(IsHaveAtributeOperationKind.ПередаватьЭЦПвВидеФайла);
                        OnPropertyChanged(nameof(OidOperatinKind));
                    }
                }
                else
                {
                    if (!oidOperatinKind.Contains(IsHaveAtributeOperationKind.ПередаватьЭЦПвВидеФайла))
                    {
                        // Turning this off puts the option back at position 3 (the fourth slot);
                        // Insert needs at least three items to remain in the list.
                        oidOperatinKind.Insert(3, IsHaveAtributeOperationKind.ПередаватьЭЦПвВидеФайла);                        
                        OnPropertyChanged(nameof(OidOperatinKind));
                    }
                }
                this.SetPropertyCustom(ref _sendOnlyPdfA1A2, value);
            }
        }


        public StdCert CertForEds
        {
            get => _certForEds;
            // Raises only CertOwner, the value the dialog shows and validates, and not CertForEds
            // itself.
            set
            {
                _certForEds = value;
                OnPropertyChanged(nameof(CertOwner));
            }
        }

        public string CertOwner
        {
            get
            {
                // With no certificate the result is an empty string, which validation treats as
                // missing while signing is on.
                if (CertForEds != null)
                {
                    return CertForEds.OriginalCertificate.Subject;
                }

                return "";
            }
        }

        public bool PassRkNoteToAis
        {
            get => _passRkNoteToAis;
            set
            {
                _passRkNoteToAis = value;
                OnPropertyChanged(nameof(PassRkNoteToAis));
            }
        }

        public bool GenerateInnInvDocx
        {
            get => _generateInnInvDocx;
            set
            {
                _generateInnInvDocx = value;
                OnPropertyChanged(nameof(GenerateInnInvDocx));
            }
        }

        public bool NeedSaveSettings
        {
            get => _needSaveSettings;
            set
            {
                _needSaveSettings = value;
                OnPropertyChanged(nameof(NeedSaveSettings));
            }
        }

        public IsHaveAtributeOperationKind SelectedOperationMultiAttr
        {
            get => _selectedOperationMultiAttr;
            set
            {
                // The value is stored only if its GetDescription text equals that of a defined
                // member; otherwise it is silently ignored. If several members share that text,
                // the store and the notification repeat once per match.
                foreach (IsHaveAtributeOperationKind _atrib in Enum.GetValues(typeof(IsHaveAtributeOperationKind)))
                {
                    if (_atrib.GetDescription() == value.GetDescription())
                    {
                        _selectedOperationMultiAttr = value;
                        OnPropertyChanged(nameof(SelectedOperationMultiAttr));
                    }
                }               
            }
        }

        public Visibility IsTypeAndClassShown
        {
            get
            {
                // Hides the type and class inputs for END_OF_NEED, matching validation, which
                // skips those two checks for that kind.
                if (SelectedStorageType.HasValue && SelectedStorageType == StoreAttributeKind.END_OF_NEED)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public string MissDocTypeLabel
        {
            get
            {
                // Multi-select adds _templateRecord; see MissDocClassLabel for the same rule.
                if (IsMultiSelect)
                {
                    return $"При отсутствии вида документа в РК{_templateRecord}:";
                }
                else
                {
                    return "При отсутствии вида документа в РК:";
                }
            }
        }

        public string MissDocClassLabel
        {
            get
            {
                if (IsMultiSelect)
                {
                    return $"При отсутствии класса документа в РК{_templateRecord}:";
                }
                else
                {
                    return "При отсутствии класса документа в РК:";
                }
            }
        }

        public bool IsMultiSelect
        {
            get => _isMultiSelect;
            set
            {
                _isMultiSelect = value;
                OnPropertyChanged(nameof(IsMultiSelect));
            }
        }

        private void LoadSavedParamsFromDB()
        {
            // Reads the first INNINV_PARAMS row for the current user without change tracking. The
            // context is also used for the dictionary lookups below and is disposed when this
            // method ends.
            using (var ic = new IPOContext())
            {
                var entity = ic.INNINV_PARAMS
                    .AsNoTracking()
                    .FirstOrDefault(x => x.UserId == DatabaseLogic.CurrentUserId);
                if (entity != null)
                {
                    // The certificate is looked up by its stored serial and may come back null if
                    // none matches.
                    var cert = AvSomeFuncs.FindCompleteCertBySerialNumber(entity?.CreatorCertSerial);
                    CertForEds = cert;
                    // With the saved flag on: no installed certificates turns signing off.
                    // Otherwise signing is turned on with the certificate found, or with none, in
                    // which case the CertOwner validation asks the user to pick one.
                    if (entity.FlagCreatorPKC)
                    {
                        if (AvCertificates.Current.Count == 0)
                        {
                            UseSelectedCertForEds = false;
                        }
                        else if (AvCertificates.Current.Count > 0)
                        {
                            if (cert == null)
                            {
                                CertForEds = null;
                                UseSelectedCertForEds = true;
                            }
                            else
                            {
                                CertForEds = cert;
                                UseSelectedCertForEds = true;
                            }
                        }
                    }
                    else
                    {
                        UseSelectedCertForEds = entity.FlagCreatorPKC;
                    }
                    // Flags are restored before the selections. Because a flag of 1 clears its
                    // selection, a saved code loaded afterwards is still applied even when its
                    // flag is 1.
                    EmptyDocNumberInDeloFlag = entity.FlagNumInKeep;
                    EmptyDocLangInRkFlag = entity.FlagDocLanguage;
                    EmptyDocTypeInRkFlag = entity.FlagDocType;
                    EmptyDocClassInRkFlag = entity.FlagDocClass;
                    if (!string.IsNullOrEmpty(entity.LangStrCode)) SelectedLanguage = GetDocLang(ic, entity.LangStrCode);
                    if (!string.IsNullOrEmpty(entity.TypeCode)) SelectedType = GetDocType(ic, entity.TypeCode);
                    if (!string.IsNullOrEmpty(entity.ClassCode)) SelectedClass = GetDocClass(ic, entity.ClassCode);
                    NoFilesInDocumentFlag = entity.FlagDocFiles;
                    InnInvCreatorFio = entity.CreatorFIO;
                    InnInvCreatorPos = entity.CreatorPosition;
                    PassRkNoteToAis = entity.FlagNote;
                    GenerateInnInvDocx = entity.FlagInInvDocx;
                    // Passes through the description check in the SelectedOperationMultiAttr
                    // setter.
                    SelectedOperationMultiAttr = entity.FlagEDS;
                    LongNamesFlag = entity.FlagLongNames;
                    // Runs after the operation is restored. If the saved flag is true and the
                    // saved operation is ПередаватьЭЦПвВидеФайла, the operation drops back to
                    // НеВыбрано.
                    SendOnlyPdfA1A2 = entity.FlagOnlyPDF;

                    NeedSaveSettings = true;
                }
                // Runs whether or not a saved row existed. It defaults the language to the code
                // "рус" when none was loaded and the flag asks for one.
                if (SelectedLanguage == null && EmptyDocLangInRkFlag == 0) SelectedLanguage = GetDocLang(ic, "рус");
            }
        }

        #region Commands

        private RelayCommand _clearCertificate;
        private RelayCommand _selectCertificate;

        public RelayCommand ClearCertificate
        {
            get
            {
                // Created on first access and cached, so every binding gets the same command
                // instance.
                return _clearCertificate ?? (_clearCertificate = new RelayCommand(() =>
                {
                    CertForEds = null;
                }, null));
            }
        }

        /// <summary>
        /// Must be set by the owning window before SelectCertificate runs; it is passed to
        /// AvCertificates.SelectCertificate.
        /// </summary>
        public IntPtr WinHandle { get; set; }

        public RelayCommand SelectCertificate
        {
            get
            {
                return _selectCertificate ?? (_selectCertificate = new RelayCommand(() =>
                {
                    var cert = AvCertificates.SelectCertificate(WinHandle);
                    // A null result, such as a cancelled choice, keeps the previous certificate.
                    if (cert != null)
                        CertForEds = cert;
                }, null));
            }
        }
        #endregion

        /// <summary>
        /// Summary lines: any value other than 1 takes the first branch.
        /// </summary>
        public string GetEmptyDocNumberInDeloString => $"Порядковый номер документа в деле: {( EmptyDocNumberInDeloFlag != 1 ? "присвоить.": "завершить формирование.")}";

        /// <summary>
        /// With no selection, the null Name concatenates as empty text and leaves only the prefix.
        /// </summary>
        public string GetEmptyDocLangInRkString => $"Язык документа: { (EmptyDocLangInRkFlag != 1 ? "присвоить выбранное значение - " + SelectedLanguage?.Name : "завершить формирование.")}";
        public string GetEmptyDocTypeInRkString => $"Вид документа: {(EmptyDocTypeInRkFlag != 1 ? "присвоить выбранное значение - " + SelectedType?.Name : "завершить формирование.")}";
        public string GetEmptyDocClassInRkString => $"Класс документа: {(EmptyDocClassInRkFlag != 1 ? "присвоить выбранное значение - " + SelectedClass?.Name : "завершить формирование.")}";
        public string GetNoFilesInDocumentString => $"Отсутствие файлов в документе: {(NoFilesInDocumentFlag != 1 ? "не включать документ." : "завершить формирование.")}";
        /// <summary>
        /// The subject is read through ?., so signing with no certificate shows only the prefix
        /// text.
        /// </summary>
        public string GetUseSelectedCertForEdsString => UseSelectedCertForEds ? "ЭЦП: подписать, СОК: " + CertForEds?.OriginalCertificate?.Subject : "ЭЦП: не подписывать.";

        public string GetPassRkNoteToAisString => $"Передавать в АИС Примечание РК: " + (PassRkNoteToAis ? "да." : "нет.");
        public string GetGenerateInnInvDocxString => $"Формировать .docx: {(GenerateInnInvDocx ? "да." : "нет.")}";
        public string GetOperationMultiAttr => $"ЭЦП с многострочным OID …171: {SelectedOperationMultiAttr.GetDescription()}";

        /// <summary>
        /// Unlike the other flags, this tests == 0, so any nonzero value takes the second branch.
        /// </summary>
        public string GetLongRecordsString => $"Превышение количества символов, разрешенных для передачи в АИС: {(LongNamesFlag == 0 ? "завершить формирование" : "сократить значения реквизитов")}";

        public string GetSendonlyPdfA => $"Передавать только док-ты формата PdfA1A2: {(SendOnlyPdfA1A2 ? "да." : "нет.")}";      
        /// <summary>
        /// IDataErrorInfo entry point, called by the bindings for each validated property. Each
        /// call records or clears that property's name, raises IsHaveValidationErrors and returns
        /// the message, or null when valid. An unhandled name throws, so any newly validated
        /// property needs a case here.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                string result = null;
                switch (columnName)
                {
                    case nameof(SelectedStorageTime):
                        // Skipped in multi-select mode. TEMPORARY must be 11–99 and END_OF_NEED
                        // 1–10. A null time compares false on both sides and passes.
                        if (selectedItem != null)
                        {
                            if (SelectedStorageType == StoreAttributeKind.TEMPORARY &&
                            (SelectedStorageTime < 11 || SelectedStorageTime > 99))
                            {
                                result = @"Число должно быть в диапазоне от 11 до 99.";
                                AddValidationError(columnName, result);
                            }
                            else if (SelectedStorageType == StoreAttributeKind.END_OF_NEED &&
                                (SelectedStorageTime < 1 || SelectedStorageTime > 10))
                            {
                                result = @"Число должно быть в диапазоне от 1 до 9.";
                                AddValidationError(columnName, result);
                            }
                            else
                            {
                                RemoveValidationError(columnName);
                            }
                        }
                        break;
                    case nameof(SelectedLanguage):
                        if (EmptyDocLangInRkFlag == 0 && SelectedLanguage == null)
                        {
                            result = "Заполните язык документа который должен быть передан в АИС";
                            AddValidationError(columnName, result);
                        }
                        else
                        {
                            RemoveValidationError(columnName);
                        }
                        break;
                    case nameof(SelectedType):
                        // Type, and likewise class below, is required only when its flag is 0 and
                        // the storage kind is not END_OF_NEED.
                        if (EmptyDocTypeInRkFlag == 0 && SelectedType == null && SelectedStorageType != StoreAttributeKind.END_OF_NEED)
                        {
                            result = "Заполните вид документа который должен быть передан в АИС";
                            AddValidationError(columnName, result);
                        }
                        else
                        {
                            RemoveValidationError(columnName);
                        }
                        break;
                    case nameof(SelectedClass):
                        if (EmptyDocClassInRkFlag == 0 && SelectedClass == null && SelectedStorageType != StoreAttributeKind.END_OF_NEED)
                        {
                            result = "Заполните класс документа который должен быть передан в АИС";
                            AddValidationError(columnName, result);
                        }
                        else
                        {
                            RemoveValidationError(columnName);
                        }
                        break;

                    case nameof(SelectedStorageType):
                        // A storage kind is required only in single-selection mode.
                        if (IsMultiSelect == false && SelectedStorageType == null)
                        {
                            result = "Заполните тип хранения";
                            AddValidationError(columnName, result);
                        }
                        else
                        {
                            RemoveValidationError(columnName);
                        }
                        break;

                    case nameof(CertOwner):
                        // Certificate, name and position are required only while signing is on.
                        if (string.IsNullOrEmpty(CertOwner) && UseSelectedCertForEds)
                        {
                            result = "Выберите сертификат";
                            AddValidationError(columnName, result);
                        }
                        else
                        {
                            RemoveValidationError(columnName);
                        }
                        break;
                    case nameof(InnInvCreatorFio):
                        if (UseSelectedCertForEds && string.IsNullOrEmpty(InnInvCreatorFio))
                        {
                            result = "Введите ФИО";
                            AddValidationError(columnName, result);
                        }
                        else
                        {
                            RemoveValidationError(columnName);
                        }
                        break;
                    case nameof(InnInvCreatorPos):
                        if (UseSelectedCertForEds && string.IsNullOrEmpty(InnInvCreatorPos))
                        {
                            result = "Введите должность";
                            AddValidationError(columnName, result);
                        }
                        else
                        {
                            RemoveValidationError(columnName);
                        }
                        break;
                    case nameof(SelectedOperationMultiAttr):
                        // НеВыбрано is always an error, in either mode.
                        if (SelectedOperationMultiAttr==IsHaveAtributeOperationKind.НеВыбрано)
                        {
                            result = "Выберите действие при эцп с многострочным OID";
                            AddValidationError(columnName, result);
                        }
                        else
                        {
                            RemoveValidationError(columnName);
                        }

                        break;
                    default:
                        throw new System.ArgumentException("Unrecognized property: " + columnName);
                }
                // Raised on every query, since each case may have changed the error set.
                OnPropertyChanged("IsHaveValidationErrors");
                return result;
            }
        }

        private void AddValidationError(string name, string message)
        {
            // Adding a name that is already present does nothing.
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

        /// <summary>
        /// No object-level error is ever reported; all errors are per property.
        /// </summary>
        public string Error => null;

        /// <summary>
        /// Both sides are lower-cased, so codes match regardless of case. Returns the first match
        /// wrapped in a view model, or null when nothing matches.
        /// </summary>
        private DictionaryLangVM GetDocLang(IPOContext ic, string codeStr)
        {
            DictionaryLangVM result = null;
            var docLanguageClItem =
                ic.DOC_LANGUAGE_CL_ITEMS
                    .FirstOrDefault(x => x.Code.ToLower() == codeStr.ToLower());

            if (docLanguageClItem != null)
            {
                result = new DictionaryLangVM(docLanguageClItem);
            }

            return result;
        }
        /// <summary>
        /// Same lookup as GetDocLang, against the document type table.
        /// </summary>
        private DictionaryTypeVM GetDocType(IPOContext ic, string code)
        {
            DictionaryTypeVM result = null;
            var docTypeClItem =
                ic.DOC_TYPE_CL_ITEMS
                    .FirstOrDefault(x => x.Code.ToLower() == code.ToLower());

            if (docTypeClItem != null)
            {
                result = new DictionaryTypeVM(docTypeClItem);
            }

            return result;
        }
        /// <summary>
        /// Same lookup as GetDocLang, against the document class table.
        /// </summary>
        private DictionaryClassVM GetDocClass(IPOContext ic, string code)
        {
            DictionaryClassVM result = null;
            var docClassClItem =
                ic.DOC_CLASS_CL_ITEMS
                    .FirstOrDefault(x => x.Code.ToLower() == code.ToLower());

            if (docClassClItem != null)
            {
                result = new DictionaryClassVM(docClassClItem);
            }

            return result;
        }
    }
}
