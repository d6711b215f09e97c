/*
 * Modal dialog that collects parameters for forming an XML document from the selected nomenclature
 * items. The view model holds every choice and is handed back as Result once the dialog closes.
 * Accept runs its checks in order: it resolves the chosen certificate, requires name and position
 * when signing, and, for non-CLASSIC storage, confirms the chosen language, type and class still
 * exist undeleted. It then saves or deletes the user's stored settings and closes with true. The
 * picker buttons replace a selection only when the picker dialog returns true.
 */
using EdCryptoW;
using EdCryptoW.CryptAPI.Avest;
using EdExtensions;
using SolteTia.CommonUI;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Avest = EdCryptoW.CryptAPI.Avest;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using Window = System.Windows.Window;

namespace SolteTia
{
    /// <summary>
    /// Interaction logic for InnInvCreationParamsWindow.xaml
    /// </summary>
    public partial class InnInvCreationParamsWindow : Window
    {
        /// <summary>
        /// The window owns this view model; the same instance is exposed as Result so the caller
        /// reads the choices after ShowDialog returns.
        /// </summary>
        private readonly InnInvCreationParamsVM _instanceVM;

        public InnInvCreationParamsVM Result => _instanceVM;

        public InnInvCreationParamsWindow(Window ownerWindow, List<NomenclDeloModel> selectedItems)
        {
            InitializeComponent();
            // Ties the dialog to the calling window.
            Owner = ownerWindow;
            _instanceVM = new InnInvCreationParamsVM(selectedItems);
            DataContext = _instanceVM;
        }

        /// <summary>
        /// Keeps at most one INNINV_PARAMS row per user, found by CurrentUserId. When
        /// NeedSaveSettings is on, it inserts or updates that row; when off, it deletes any
        /// existing row.
        /// </summary>
        private void SaveSettings()
        {
            using (var context = new MELVILIAContextA())
            {
                if (_instanceVM.NeedSaveSettings)
                {
                    // FirstOrDefault takes the first matching row; if several exist for the user,
                    // only that one is updated.
                    var par = context.INNINV_PARAMS.FirstOrDefault(x => x.UserId
                        == DatabaseLogic.CurrentUserId);

                    if (par == null)
                    {
                        // The new row is added before its fields are filled; SaveChanges below
                        // inserts it with the values set next.
                        par = new INNINV_PARAM();
                        context.INNINV_PARAMS.Add(par);
                    }

                    // выставить значения параметров пользователя
                    par.UserId = DatabaseLogic.CurrentUserId;
                    par.FlagNumInKeep = _instanceVM.EmptyDocNumberInDeloFlag;
                    par.FlagDocLanguage = _instanceVM.EmptyDocLangInRkFlag;
                    // The null-conditional stores a null code when nothing is selected; the class
                    // and type codes below do the same.
                    par.LangStrCode = _instanceVM.SelectedLanguage?.Code;
                    par.FlagDocType = _instanceVM.EmptyDocTypeInRkFlag;
                    par.TypeCode = _instanceVM.SelectedType?.Code;
                    par.FlagDocClass = _instanceVM.EmptyDocClassInRkFlag;
                    par.ClassCode = _instanceVM.SelectedClass?.Code;
                    par.FlagDocFiles = _instanceVM.NoFilesInDocumentFlag;
                    par.CreatorFIO = _instanceVM.InnInvCreatorFio;
                    par.CreatorPosition = _instanceVM.InnInvCreatorPos;
                    par.FlagCreatorPKC = _instanceVM.UseSelectedCertForEds;
                    par.CreatorCertSerial = _instanceVM.CertSerial;
                    // -1 is stored when there is no certificate, otherwise the Kind enum as an
                    // int.
                    par.CreatorCertKind = _instanceVM.CertForSign == null ? -1
                        : (int) _instanceVM.CertForSign.Kind;
                    // Serial numbers are joined with ';', so two entries with serials A1 and B2
                    // give "A1;B2"; no list gives null.
                    par.CreatorCertACs = _instanceVM.AcsForSign == null ? null
                        : string.Join(";", _instanceVM.AcsForSign
                        ?.Select(x => x.SerialNumber));
                    par.SavedCertName = _instanceVM.CertOwner;
                    par.FlagNote = _instanceVM.PassRkNoteToAis;
                    par.FlagInInvDocx = _instanceVM.GenerateInnInvDocx;
                    par.FlagEDS = _instanceVM.SelectedOperationMultiAttr;
                    par.FlagLongNames = _instanceVM.LongNamesFlag;
                    par.FlagOnlyPDF = _instanceVM.SendOnlyPdfA1A2;
                    context.SaveChanges();
                }
                else
                {
                    var par = context.INNINV_PARAMS.FirstOrDefault(x => x.UserId == DatabaseLogic.CurrentUserId);
                    if (par != null)
                    {
                        context.INNINV_PARAMS.Remove(par);
                        context.SaveChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Every failed check returns without setting DialogResult, leaving the dialog open with
        /// the user's input intact.
        /// </summary>
        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            // перед передачей в ИНН с ВО:
            // - если выбран признак "добавить ЭП в ВО, получить сертификат"

            if (_instanceVM.UseSelectedCertForEds && !string.IsNullOrEmpty(_instanceVM.CertSerial))
            {
                // The lookup runs only when signing is on and a serial is set; the result replaces
                // any earlier CertForSign.
                _instanceVM.CertForSign = Avest.AvCertificates.FindCompleteCertBySerialNumber(_instanceVM.CertSerial);
                if (_instanceVM.CertForSign == null)
                {
                    // Shows the missing-certificate label and asks whether to continue; refusing
                    // aborts acceptance.
                    _instanceVM.CertMissingLabelVis = Visibility.Visible;
                    var agreed = "ВО подписана не будет (выбран сертификат, не найденный в личном хранилище пользователя ОС Windows).\r\n\r\n"
                        + "Продолжить формирование XML-документа для ВО?";
                    if (!EdMessageBox.IsAgree(agreed, "Предупреждение", MessageBoxIcon.Warning))
                    {
                        return;
                    }
                }
                else
                    _instanceVM.CertMissingLabelVis = Visibility.Collapsed;
            }

            // Name and position are required only when the document will be signed.
            if (_instanceVM.UseSelectedCertForEds)
            {
                if (string.IsNullOrEmpty(_instanceVM.InnInvCreatorFio))
                {
                    DialogFactory.ShowWarning(
                        "Необходимо заполнить поле \"ФИО\".",
                        "Предупреждение");
                    return;
                }
                if (string.IsNullOrEmpty(_instanceVM.InnInvCreatorPos))
                {
                    DialogFactory.ShowWarning(
                        "Необходимо заполнить поле \"Должность\".",
                        "Предупреждение");
                    return;
                }
            }

            // The context is used here only to read the dictionaries for validation.
            using (var context = new MELVILIAContextA())
            {
                // The dictionary checks apply only to non-CLASSIC storage, and each runs only when
                // its flag is 0 and an item is selected.
                if (_instanceVM.SelectedStorageType != StoreAttributeKind.CLASSIC)
                {

                    if (_instanceVM.EmptyDocLangInRkFlag == 0 && _instanceVM.SelectedLanguage != null)
                    {
                        // Re-reads the item by ID, because the dictionary may have changed since
                        // it was picked; deletion is seen through the IsDeleted flag.
                        var selectedLang = context.DOC_LANGUAGE_CL_ITEMS.Where
                            (x => x.Id == _instanceVM.SelectedLanguage.ID).FirstOrDefault();

                        if (selectedLang == null || selectedLang.IsDeleted)
                        {
                            DialogFactory.ShowWarning
                                ("Выбранный для передачи язык документа удален из справочников. Пожалуйста выберите " +
                                "другой язык документа.", "Предупреждение");
                            return;
                        }
                    }

                    if (_instanceVM.EmptyDocTypeInRkFlag == 0 && _instanceVM.SelectedType != null)
                    {
                        var selectedType = context.DOC_TYPE_CL_ITEMS.Where
                            (x => x.Id == _instanceVM.SelectedType.ID).FirstOrDefault();
                        if (selectedType == null || selectedType.IsDeleted)
                        {
                            DialogFactory.ShowWarning
                                ("Выбранный для передачи вид документа удален из справочников. Пожалуйста выберите " +
                                "другой вид документа.", "Предупреждение");
                            return;
                        }
                    }

                    if (_instanceVM.EmptyDocClassInRkFlag == 0 && _instanceVM.SelectedClass != null)
                    {
                        var selectedClass = context.DOC_CLASS_CL_ITEMS.Where
                            (x => x.Id == _instanceVM.SelectedClass.ID).FirstOrDefault();
                        if (selectedClass == null || selectedClass.IsDeleted)
                        {
                            DialogFactory.ShowWarning("Выбранный для передачи класс документа удален из справочников. " +
                                "Пожалуйста выберите другой класс документа.", "Предупреждение");
                            return;
                        }
                    }
                }
            }

            // This also covers the case of an empty CertSerial, where the lookup above was skipped
            // and CertForSign may still be null.
            if (_instanceVM.UseSelectedCertForEds && _instanceVM.CertForSign == null)
            {
                DialogFactory.ShowWarning(
                    "Необходимо выбрать сертификат.",
                    "Предупреждение");

                return;
            }
            // Settings are written only after every check has passed; setting DialogResult then
            // closes the window.
            SaveSettings();
            DialogResult = true;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult to false closes the window without touching the saved settings.
            DialogResult = false;
        }

        private void selectLangButton_Click(object sender, RoutedEventArgs e)
        {
            SelectLanguage();
        }

        private void selectTypeButton_Click(object sender, RoutedEventArgs e)
        {
            SelectType();
        }

        private void selectClassButton_Click(object sender, RoutedEventArgs e)
        {
            SelectClass();
        }

        private void SelectLanguage()
        {
            // The cast below assumes the picker opened for this dictionary kind returns a
            // DictionaryLangVM; the type and class pickers rely on the same pairing.
            var wnd = new SelectDictItemWindow((int)DictionaryEnum.DocumentLanguages);
            if (wnd.ShowDialog().GetValueOrDefault())
                _instanceVM.SelectedLanguage = (DictionaryLangVM)wnd.SelectedItem;
        }

        private void SelectType()
        {
            var wnd = new SelectDictItemWindow((int)DictionaryEnum.DocumentTypes);
            if (wnd.ShowDialog().GetValueOrDefault())
                _instanceVM.SelectedType = (DictionaryTypeVM)wnd.SelectedItem;
        }

        private void SelectClass()
        {
            var wnd = new SelectDictItemWindow((int)DictionaryEnum.DocumentClasses);
            if (wnd.ShowDialog().GetValueOrDefault())
                _instanceVM.SelectedClass = (DictionaryClassVM)wnd.SelectedItem;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The native handle exists only once the window has been shown, so it is read on
            // Loaded rather than in the constructor.
            var handle = new WindowInteropHelper(this).Handle;
            _instanceVM.WinHandle = handle;
        }

        private void acItemLink_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when no entry is selected.
            if (_instanceVM.SelectedAcForSign != null)
                UiInformer.ShowInfo(_instanceVM.SelectedAcForSign.Handle);
        }
    }
}
