/*
 * Dialog that collects InnInv creation parameters for the selected NomenclDeloModel items and
 * hands back its view model as Result. The accept handler first requires creator name and position
 * when a certificate is to be used. It then rechecks the chosen language, type and class against
 * the dictionary tables and requires a certificate. Finally it stores or deletes the current
 * user's saved INNINV_PARAM row and closes with true. The select buttons open SelectDictItemWindow
 * for one dictionary kind, and Window_Loaded hands the native window handle to the view model.
 */
using EdCryptoW.CryptAPI.Avest;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.CommonUI;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Interaction logic for InnInvCreationParamsWindow.xaml
    /// </summary>
    public partial class InnInvCreationParamsWindow : Window
    {
        private readonly InnInvCreationParamsVM _instanceVM;

        /// <summary>
        /// The caller reads every chosen parameter from this same object after the dialog returns
        /// true.
        /// </summary>
        public InnInvCreationParamsVM Result => _instanceVM;

        public InnInvCreationParamsWindow(Window ownerWindow, List<NomenclDeloModel> selectedItems)
        {
            InitializeComponent();

            Owner = ownerWindow;
            _instanceVM = new InnInvCreationParamsVM(selectedItems);
            DataContext = _instanceVM;
        }

        /// <summary>
        /// When NeedSaveSettings is set, the current user's row is found by UserId and overwritten
        /// from the view model, or created first if absent. Otherwise that row is deleted if one
        /// exists.
        /// </summary>
        private void SaveSettings()
        {
            using (var context = new IPOContext())
            {
                if (_instanceVM.NeedSaveSettings)
                {
                    // FirstOrDefault means that if several rows match the user, only the first one
                    // is updated or removed.
                    var par = context.INNINV_PARAMS.FirstOrDefault(x => x.UserId == DatabaseLogic.CurrentUserId);
                    if (par == null)
                    {
                        par = new INNINV_PARAM();
                        context.INNINV_PARAMS.Add(par);
                    }

                    par.UserId = DatabaseLogic.CurrentUserId;
                    par.FlagNumInKeep = _instanceVM.EmptyDocNumberInDeloFlag;
                    par.FlagDocLanguage = _instanceVM.EmptyDocLangInRkFlag;
                    // With no language selected, the null-conditional stores null in LangStrCode;
                    // the type and class codes below behave the same way.
                    par.LangStrCode = _instanceVM.SelectedLanguage?.Code;
                    par.FlagDocType = _instanceVM.EmptyDocTypeInRkFlag;
                    par.TypeCode = _instanceVM.SelectedType?.Code;
                    par.FlagDocClass = _instanceVM.EmptyDocClassInRkFlag;
                    par.ClassCode = _instanceVM.SelectedClass?.Code;
                    par.FlagDocFiles = _instanceVM.NoFilesInDocumentFlag;
                    par.CreatorFIO = _instanceVM.InnInvCreatorFio;
                    par.CreatorPosition = _instanceVM.InnInvCreatorPos;
                    par.FlagCreatorPKC = _instanceVM.UseSelectedCertForEds;
                    // A null certificate gives a null serial. A non-null certificate must be a
                    // BaseCert, or the cast throws InvalidCastException.
                    par.CreatorCertSerial = ((BaseCert)_instanceVM.CertForEds)?.SerialNumber;
                    par.SavedCertName = _instanceVM.CertForEds?.Subject;
                    par.FlagNote = _instanceVM.PassRkNoteToAis;
                    par.FlagInInvDocx = _instanceVM.GenerateInnInvDocx;
                    par.FlagEDS = _instanceVM.SelectedOperationMultiAttr;
                    par.FlagLongNames = _instanceVM.LongNamesFlag;
                    par.FlagOnlyPDF = _instanceVM.SendOnlyPdfA1A2;

                    // Nothing reaches the database before SaveChanges, so an exception while
                    // filling the fields leaves the table unchanged.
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
        /// Checks run in a fixed order: creator fields, then dictionary items, then certificate
        /// presence. Any failure shows a warning and returns with the dialog still open. Settings
        /// are saved only after every check passes.
        /// </summary>
        private void acceptButton_Click(object sender, RoutedEventArgs e)
        {
            if (_instanceVM.UseSelectedCertForEds)
            {
                if (string.IsNullOrEmpty(_instanceVM.InnInvCreatorFio))
                {
                    DialogFactory.ShowWarning("Необходимо заполнить поле \"ФИО\".", "Предупреждение");
                    return;
                }
                if (string.IsNullOrEmpty(_instanceVM.InnInvCreatorPos))
                {
                    DialogFactory.ShowWarning("Необходимо заполнить поле \"Должность\".", "Предупреждение");
                    return;
                }
            }

            using (var context = new IPOContext())
            {
                // Dictionary checks are skipped for the END_OF_NEED storage type.
                if ((_instanceVM.SelectedStorageType != StoreAttributeKind.END_OF_NEED))
                {
                    // An item is reloaded by ID only when its flag is 0 and an item is selected. A
                    // missing row, or one with IsDeleted set, blocks acceptance.
                    if(_instanceVM.EmptyDocLangInRkFlag == 0 && _instanceVM.SelectedLanguage != null)
                    {
                        var lang = context.DOC_LANGUAGE_CL_ITEMS.Where(x => x.Id == _instanceVM.SelectedLanguage.ID).FirstOrDefault();
                        if(lang == null || lang.IsDeleted)
                        {
                            DialogFactory.ShowWarning("Выбранный для передачи язык документа удален из справочников. Пожалуйста выберите другой язык документа.", "Предупреждение");
                            return;
                        }
                    }
                    if (_instanceVM.EmptyDocTypeInRkFlag == 0 && _instanceVM.SelectedType != null)
                    {
                        var lang = context.DOC_TYPE_CL_ITEMS.Where(x => x.Id == _instanceVM.SelectedType.ID).FirstOrDefault();
                        if (lang == null || lang.IsDeleted)
                        {
                            DialogFactory.ShowWarning("Выбранный для передачи вид документа удален из справочников. Пожалуйста выберите другой вид документа.", "Предупреждение");
                            return;
                        }
                    }
                    if (_instanceVM.EmptyDocClassInRkFlag == 0 && _instanceVM.SelectedClass != null)
                    {
                        var lang = context.DOC_CLASS_CL_ITEMS.Where(x => x.Id == _instanceVM.SelectedClass.ID).FirstOrDefault();
                        if (lang == null || lang.IsDeleted)
                        {
                            DialogFactory.ShowWarning("Выбранный для передачи класс документа удален из справочников. Пожалуйста выберите другой класс документа.", "Предупреждение");
                            return;
                        }
                    }
                }
            }

            // Because this comes after the database lookups, a missing certificate is reported
            // only once the dictionary items have passed.
            if (_instanceVM.UseSelectedCertForEds && _instanceVM.CertForEds == null)
            {
                DialogFactory.ShowWarning("Необходимо выбрать сертификат.", "Предупреждение");
                return;
            }
            
            // Settings are written before DialogResult is set, so an exception from SaveSettings
            // propagates and the dialog result is never assigned.
            SaveSettings();
            DialogResult = true;
        }

        private void cancelButton_Click(object sender, RoutedEventArgs e)
        {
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

        /// <summary>
        /// The chosen item is cast to the matching view model type and stored only when the
        /// selection window returns true, so cancelling keeps the previous choice.
        /// </summary>
        private void SelectLanguage()
        {
            var win = new SelectDictItemWindow((int)DictTypeEnum.Language);
            if (win.ShowDialog() == true)
                _instanceVM.SelectedLanguage = (DictionaryLangVM)win.SelectedItem;
        }

        private void SelectType()
        {
            var win = new SelectDictItemWindow((int)DictTypeEnum.DocType);
            if (win.ShowDialog() == true)
                _instanceVM.SelectedType = (DictionaryTypeVM)win.SelectedItem;
        }

        private void SelectClass()
        {
            var win = new SelectDictItemWindow((int)DictTypeEnum.DocClass);
            if( win.ShowDialog() == true )
                _instanceVM.SelectedClass = (DictionaryClassVM)win.SelectedItem;
        }

        /// <summary>
        /// The handle is read in Loaded because WindowInteropHelper.Handle is zero until the native
        /// window has been created.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var winHandle = new WindowInteropHelper(this).Handle;
            _instanceVM.WinHandle = winHandle;
        }
    }
}
