/*
 * Backs the create and edit PSO form. It holds the form fields as notifying properties, validates
 * four of them through IDataErrorInfo, and reads and writes PSO_LIST_ITEMS through a fresh
 * IPOContext for each operation. InitVM must run first: it sets the mode from whether a record was
 * passed, sets the edit-permission flags and, in edit mode, loads the stored values. The window
 * then calls CanSave, which checks for a duplicate index only when creating, and SaveData, which
 * either inserts a new record with created status or updates the existing one and renumbers its
 * files from the new start number.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.Database;
using SolteTia.Enums;
using EdExtensions;
using SolteTia.Extensions;


namespace MELVILIA.AIS.App.Views.AppWindows
{
    /// <summary>
    /// Представление редактирования данных ПСО
    /// </summary>
    public sealed class PsoEditorWindow_ViewModel : BaseViewModel, IDataErrorInfo
    {
        #region Поля

        private PsoViewModel _pso;
        /// <summary>
        /// Names of properties that currently fail validation, each held at most once; the indexer
        /// adds and removes entries, and NoValidationErrors is true only while the list is empty.
        /// </summary>
        private List<string> _validateErrorsProperties;

        #endregion

        public PsoEditorWindow_ViewModel()
        {
            _validateErrorsProperties = new List<string>();
        }

        /// <summary>
        /// Признак отсутствия XML метаданных в ПСО, открытом для редактирования
        /// </summary>
        public bool NoXml
        {
            get => _noXml;
            set => SetPropertyCustom(ref _noXml, value, nameof(NoXml));
        }
        private bool _noXml;

        /// <summary>
        /// Признак того, что окно открыто для редактирования существующей записи ПСО
        /// </summary>
        public bool InEditMode
        {
            get => _inEditMode;
            set => SetPropertyCustom(ref _inEditMode, value, nameof(InEditMode));
        }
        private bool _inEditMode;

        /// <summary>
        /// Признак, разрешающий создание ПСО
        /// </summary>
        public bool AllowInEdit => !InEditMode;

        /// <summary>
        /// Признак, отсутствия ошибок при введении данных
        /// </summary>
        public bool NoValidationErrors
        {
            get => _noValidationErrors;
            set => SetPropertyCustom(ref _noValidationErrors, value, nameof(NoValidationErrors));
        }
        private bool _noValidationErrors;

        /// <summary>
        /// Код подразделения, для которого составляется ПСО
        /// </summary>
        public string DepDue
        {
            get => _depDue;
            set => SetPropertyCustom(ref _depDue, value, nameof(DepDue));
        }
        private string _depDue;

        /// <summary>
        /// Название подразделения, для которого составляется ПСО
        /// </summary>
        public string DepName
        {
            get => _depName;
            set => SetPropertyCustom(ref _depName, value, nameof(DepName));
        }
        private string _depName;

        /// <summary>
        /// Год подразделения, для которого составляется ПСО
        /// </summary>
        public int DepYear
        {
            get => _depYear;
            set => SetPropertyCustom(ref _depYear, value, nameof(DepYear));
        }
        private int _depYear;

        /// <summary>
        /// Текстовое представление выбранного варианта признака хранения
        /// </summary>
        public string SelectedStorageKindStr
        {
            get => _selectedStorageKindStr;
            set => SetPropertyCustom(ref _selectedStorageKindStr, value, nameof(SelectedStorageKindStr));
        }
        private string _selectedStorageKindStr;


        /// <summary>
        /// Индекс ПСО
        /// </summary>
        public string NumberIndex
        {
            get => _numberIndex;
            set => SetPropertyCustom(ref _numberIndex, value, nameof(NumberIndex));
        }
        private string _numberIndex;

        /// <summary>
        /// Заголовок ПСО
        /// </summary>
        public string Title
        {
            get => _title;
            set => SetPropertyCustom(ref _title, value, nameof(Title));
        }
        private string _title;

        /// <summary>
        /// Комментарий к ПСО
        /// </summary>
        public string Comment
        {
            get => _comment;
            set => SetPropertyCustom(ref _comment, value, nameof(Comment));
        }
        private string _comment;

        /// <summary>
        /// Стартовый номер ПСД
        /// </summary>
        public string BeginNumber
        {
            get => _beginNumber;
            set => SetPropertyCustom(ref _beginNumber, value, nameof(BeginNumber));
        }
        /// <summary>
        /// Starts at "1" so a new record numbers its files from 1 and passes the BeginNumber check
        /// without any input.
        /// </summary>
        private string _beginNumber = "1";


        /// <summary>
        /// ФИ составителя
        /// </summary>
        public string SostavilFio
        {
            get => _sostavilFio;
            set => SetPropertyCustom(ref _sostavilFio, value, nameof(SostavilFio));
        }
        private string _sostavilFio;

        /// <summary>
        /// Должность составителя
        /// </summary>
        public string SostavilPos
        {
            get => _sostavilPos;
            set => SetPropertyCustom(ref _sostavilPos, value, nameof(SostavilPos));
        }
        private string _sostavilPos;


        /// <summary>
        /// ФИО утвердившего
        /// </summary>
        public string UtverdilFio
        {
            get => _utverdilFio;
            set => SetPropertyCustom(ref _utverdilFio, value, nameof(UtverdilFio));
        }
        private string _utverdilFio;

        /// <summary>
        /// Должность утвердившего
        /// </summary>
        public string UtverdilPos
        {
            get => _utverdilPos;
            set => SetPropertyCustom(ref _utverdilPos, value, nameof(UtverdilPos));
        }
        private string _utverdilPos;


        /// <summary>
        /// Признак того, что ПСО согласовано/утверждено ЭК
        /// </summary>
        public bool EpkMark
        {
            get => _epkMark;
            set
            {
                SetPropertyCustom(ref _epkMark, value, nameof(EpkMark));
                // Clearing the mark wipes the protocol number and department and resets the date;
                // DateTime.Now is later than today's midnight, so the EpkProtDate setter stores
                // DateTime.Today, e.g. 14:30 becomes 00:00 of the same day.
                if (!_epkMark)
                {
                    EpkProtNum = string.Empty;
                    EpkProtDep = string.Empty;
                    EpkProtDate = DateTime.Now;
                }
            }
        }
        private bool _epkMark;

        /// <summary>
        /// Номер протокола согласования ЭК
        /// </summary>
        public string EpkProtNum
        {
            get => _epkProtNum;
            set => SetPropertyCustom(ref _epkProtNum, value, nameof(EpkProtNum));
        }
        private string _epkProtNum;

        /// <summary>
        /// Дата протокола согласования ЭК
        /// </summary>
        public DateTime EpkProtDate
        {
            get => _epkProtDate;
            set
            {
                // Future dates are clamped to today; past dates keep their time part.
                if (value > DateTime.Today) value = DateTime.Today;
                SetPropertyCustom(ref _epkProtDate, value, nameof(EpkProtDate));
            }
        }
        private DateTime _epkProtDate = DateTime.Today;

        /// <summary>
        /// Подразделение-согласователь ЭК
        /// </summary>
        public string EpkProtDep
        {
            get => _epkProtDep;
            set => SetPropertyCustom(ref _epkProtDep, value, nameof(EpkProtDep));
        }
        private string _epkProtDep;


        /// <summary>
        /// ФИО лица отправивщего ПСО по АИС
        /// </summary>
        public string AisSenderFio
        {
            get => _aisSenderFio;
            set => SetPropertyCustom(ref _aisSenderFio, value, nameof(AisSenderFio));
        }
        private string _aisSenderFio;

        /// <summary>
        /// Должность лица отправивщего ПСО по АИС
        /// </summary>
        public string AisSenderPos
        {
            get => _aisSenderPos;
            set => SetPropertyCustom(ref _aisSenderPos, value, nameof(AisSenderPos));
        }
        private string _aisSenderPos;

        /// <summary>
        /// Дата отправки ПСО в архив по АИС
        /// </summary>
        public DateTime? AisSenderDate
        {
            get => _aisSenderDate;
            set
            {
                // A null value never compares as greater than today, so a cleared date stays null;
                // only a future date is clamped.
                if (value > DateTime.Today) value = DateTime.Today;
                SetPropertyCustom(ref _aisSenderDate, value, nameof(AisSenderDate));
            }
        }
        private DateTime? _aisSenderDate = null;


        /// <summary>
        /// ФИО лица, принявшего ПСО по АИС
        /// </summary>
        public string AisReceiverFio
        {
            get => _aisReceiverFio;
            set => SetPropertyCustom(ref _aisReceiverFio, value, nameof(AisReceiverFio));
        }
        private string _aisReceiverFio;

        /// <summary>
        /// Должность лица, принявшего ПСО по АИС
        /// </summary>
        public string AisReceiverPos
        {
            get => _aisReceiverPos;
            set => SetPropertyCustom(ref _aisReceiverPos, value, nameof(AisReceiverPos));
        }
        private string _aisReceiverPos;

        /// <summary>
        /// Дата приема ПСО в архив по АИС
        /// </summary>
        public DateTime? AisReceiverDate
        {
            get => _aisReceiverDate;
            set
            {
                // Same clamping as the sender date; null passes through unchanged.
                if (value > DateTime.Today) value = DateTime.Today;
                SetPropertyCustom(ref _aisReceiverDate, value, nameof(AisReceiverDate));
            }
        }
        private DateTime? _aisReceiverDate = null;


        /// <summary>
        /// Признак возможности изменять настройки согласования ЭК
        /// </summary>
        public bool CanEditEPK
        {
            get => _canEditEPK;
            set => SetPropertyCustom(ref _canEditEPK, value, nameof(CanEditEPK));
        }
        private bool _canEditEPK;


        /// <summary>
        /// Признак возможности изменять настройки составителя и утверждающего
        /// </summary>
        public bool CanEditSostUtv
        {
            get => _canEditSostUtv;
            set => SetPropertyCustom(ref _canEditSostUtv, value, nameof(CanEditSostUtv));
        }
        public bool _canEditSostUtv = false;


        /// <summary>
        /// Возможные варианты признаков хранения
        /// </summary>
        public string[] StorageKinds { get; set; }


        /// <summary>
        /// Возвращает сообщение об ошибке заполнения формы
        /// </summary>
        public string Error => null;

        /// <summary>
        /// Валидация полей ввода данных ПСО
        /// </summary>
        public string this[string columnName]
        {
            // Called once for each bound property name; a null result means the field is valid.
            // Each check also updates the failing-names list and NoValidationErrors, so reading
            // the indexer changes state. Names other than the four listed fall through, leave the
            // list as it is and return null.
            get
            {
                int i;
                string result = null;
                switch (columnName)
                {
                    case nameof(SelectedStorageKindStr):
                        if (string.IsNullOrEmpty(SelectedStorageKindStr))
                        {
                            AddValidateItemToList(columnName);
                            result = @"Обязательно для заполнения";
                        }
                        else _validateErrorsProperties.Remove(columnName);
                        break;
                    case nameof(NumberIndex):
                        if (string.IsNullOrEmpty(NumberIndex))
                        {
                            AddValidateItemToList(columnName);
                            result = @"Обязательно для заполнения";
                        }
                        else
                        {
                            // Any character listed by Path.GetInvalidFileNameChars fails the
                            // index, and the first one found ends the scan.
                            char[] invalidChars = Path.GetInvalidFileNameChars();
                            foreach (char invalidChar in invalidChars)
                            {
                                if (NumberIndex.Contains(invalidChar))
                                {
                                    AddValidateItemToList(columnName);
                                    result = @"Недопустимые символы в строке";
                                    // This early return skips the common tail, so
                                    // NoValidationErrors is refreshed here as well.
                                    NoValidationErrors = _validateErrorsProperties.Count == 0;
                                    return result;
                                }
                            }

                            _validateErrorsProperties.Remove(columnName);
                        }
                        break;
                    case nameof(Title):
                        if (string.IsNullOrEmpty(Title))
                        {
                            AddValidateItemToList(columnName);
                            result = @"Обязательно для заполнения";
                        }
                        else _validateErrorsProperties.Remove(columnName);
                        break;
                    case nameof(BeginNumber):
                        // TryParse fails on empty text, non-digits and values beyond int range,
                        // such as "abc" or "99999999999", and all of these get the required
                        // message; "0" or "-3" parse but get the greater-than-zero message; "5"
                        // passes.
                        if (string.IsNullOrEmpty(BeginNumber) || !int.TryParse(BeginNumber, out i))
                        {
                            AddValidateItemToList(columnName);
                            result = @"Обязательно для заполнения";
                        }
                        else if (i < 1)
                        {
                            AddValidateItemToList(columnName);
                            result = @"Значение должно быть больше 0";
                        }
                        else _validateErrorsProperties.Remove(columnName);
                        break;
                }
                NoValidationErrors = _validateErrorsProperties.Count == 0;
                return result;
            }
        }

        /// <summary>
        /// Keeping a name at most once means a single Remove fully clears that property's entry.
        /// </summary>
        private void AddValidateItemToList(string propName)
        {
            if (!_validateErrorsProperties.Contains(propName))
                _validateErrorsProperties.Add(propName);
        }


        /// <summary>
        /// Инициализация представления
        /// </summary>
        public void InitVM(string depDue, string depName, int depYear, PsoViewModel pso)
        {
            DepDue = depDue;
            DepName = depName;
            DepYear = depYear;
            _pso = pso;
            InEditMode = pso != null;
            OnPropertyChanged(nameof(AllowInEdit));
            // Compiler and approver fields stay editable for new records and for records not
            // marked IsProtected; the EPK settings and NoXml follow HasXml the same way.
            CanEditSostUtv = pso == null || !pso.IsProtected;
            CanEditEPK = pso == null || !pso.HasXml;
            NoXml = pso == null || !pso.HasXml;

            // The choices are loaded, with a manual notification because StorageKinds raises none,
            // before TryLoadFromExistedObject assigns the stored caption.
            StorageKinds = StoreAttributeKindConverter.GetCaptions();
            OnPropertyChanged(nameof(StorageKinds));

            TryLoadFromExistedObject();
        }


        /// <summary>
        /// Загрузка данных для редактирования ПСО
        /// </summary>
        private void TryLoadFromExistedObject()
        {
            // Create mode has nothing to load and keeps the defaults.
            if (_pso == null) return;

            using (IPOContext db = new IPOContext())
            {
                // First throws InvalidOperationException when no row has this Id; the context is
                // disposed after copying, so the row is not kept.
                var record = db.PSO_LIST_ITEMS.First(x => x.Id == _pso.Id);
                NumberIndex = record.NumberIndex;
                Title = record.Title;
                Comment = record.InDescription;
                SelectedStorageKindStr = record.StoreAttribute.GetDescription();
                BeginNumber = record.BeginDeloNumber.ToString();
                SostavilFio = record.SostavilFIO;
                SostavilPos = record.SostavilPos;
                UtverdilFio = record.UtverdilFIO;
                UtverdilPos = record.UtverdilPos;
                // EpkMark is set before the protocol fields because clearing it wipes them; the
                // following lines then restore the stored values.
                EpkMark = record.EPK;
                EpkProtNum = record.EK_Number;
                // A missing protocol date is shown as today.
                EpkProtDate = (record.EK_Date ?? DateTime.Today);
                EpkProtDep = record.EK_Department;
                AisSenderFio = record.Send_FIO;
                AisSenderPos = record.Send_Post;
                AisSenderDate = record.Send_Date;
                AisReceiverFio = record.Accept_FIO;
                AisReceiverPos = record.Accept_Post;
                AisReceiverDate = record.Accept_Date;
            }
        }


        /// <summary>
        /// Возвращает список причин, по которым ПСО не может быть сохранён
        /// </summary>
        public string[] CanSave()
        {
            List<string> result = new List<string>();
            // Edit mode returns before the duplicate query, so an edited index is saved without
            // this check.
            if (InEditMode) return result.ToArray();
            using (IPOContext db = new IPOContext())
            {
                // The caption is mapped back to the enum value before the query.
                StoreAttributeKind storeKind = StoreAttributeKindConverter.GetByCaption(SelectedStorageKindStr);
                // A duplicate is a record with the same department code, year and index, both text
                // fields compared with OrdinalIgnoreCase, and the same storage kind compared as
                // int; e.g. index "a-1" clashes with a stored "A-1" for the same department, year
                // and kind.
                var counter = db.PSO_LIST_ITEMS.Count(x =>
                    x.DepDue.Equals(DepDue, StringComparison.OrdinalIgnoreCase) && x.Year == DepYear &&
                    x.NumberIndex.Equals(NumberIndex, StringComparison.OrdinalIgnoreCase) && (int) x.StoreAttribute ==
                    (int) storeKind);
                if (counter > 0)
                    result.Add(
                        $"Для подразделения '{DepName}' за {DepYear} год ПСО с индексом " +
                        "'" + NumberIndex + "' и признаком хранения '" + SelectedStorageKindStr + "' уже существует.\r\n" +
                        "Измените индекс ПСО.");
            }
            return result.ToArray();
        }


        /// <summary>
        /// Сохранение ПСО
        /// </summary>
        public void SaveData()
        {
            // Each save uses its own context, and the single SaveChanges at the end commits either
            // branch.
            using (IPOContext db = new IPOContext())
            {
                if (_pso == null)
                {
                    // Вставка новой ПСО
                    PSO_LIST_ITEM record = new PSO_LIST_ITEM
                    {
                        DepDue = _depDue,
                        DepName = _depName,
                        Year = _depYear,
                        NumberIndex = NumberIndex,
                        Title = Title,
                        InDescription = Comment,
                        StoreAttribute = StoreAttributeKindConverter.GetByCaption(SelectedStorageKindStr),
                        BeginDeloNumber = Convert.ToInt32(BeginNumber),
                        EndDeloNumber = null,
                        SostavilFIO = SostavilFio,
                        SostavilPos = SostavilPos,
                        SostavilEdsDat = null,
                        UtverdilFIO = UtverdilFio,
                        UtverdilPos = UtverdilPos,
                        UtverdilEdsDat = null,
                    };
                    // New records carry only the core fields and start in the created status;
                    // protocol and AIS fields are not set here.
                    record.SetStatus(PsoStatusKind._000_ПСОСоздана);
                    db.PSO_LIST_ITEMS.Add(record);
                }
                else
                {
                    // Изменения существующей ПСО
                    var record = db.PSO_LIST_ITEMS.First(x => x.Id == _pso.Id);
                    record.NumberIndex = NumberIndex;
                    record.Title = Title;
                    record.InDescription = Comment;
                    // Files that have a position in the inventory are renumbered consecutively
                    // from the new start number, keeping their existing inventory order.
                    // Files without a position stay unnumbered.
                    if (record.Delos != null && record.Delos.Any())
                    {
                        // Convert.ToInt32 throws on text that is not a whole number, so
                        // BeginNumber is expected to have passed the indexer check. For example, a
                        // start of "5" with files at positions 1, 2 and 4 gives them 5, 6 and 7.
                        record.BeginDeloNumber = Convert.ToInt32(BeginNumber);
                        int newIndInInv = record.BeginDeloNumber;
                        foreach (var delo in record.Delos.Where(x => x.IndexInInventory.HasValue).OrderBy(x => x.IndexInInventory))
                        {
                            delo.IndexInInventory = newIndInInv;
                            newIndInInv++;
                        }

                        // The end number is the highest position only when every file has one, 7
                        // in the example above; a single unpositioned file leaves it null.
                        record.EndDeloNumber = record.Delos.Any(x => !x.IndexInInventory.HasValue)
                            ? null
                            : record.Delos.Max(x => x.IndexInInventory);
                    }
                    else
                    {
                        // With no files, only the range is reset: the start comes from the form
                        // and there is no end.
                        record.BeginDeloNumber = Convert.ToInt32(BeginNumber);
                        record.EndDeloNumber = null;
                    }

                    record.SostavilFIO = SostavilFio;
                    record.SostavilPos = SostavilPos;
                    // Both EdsDat values are cleared on every save of an existing record.
                    record.SostavilEdsDat = null;
                    record.UtverdilFIO = UtverdilFio;
                    record.UtverdilPos = UtverdilPos;
                    record.UtverdilEdsDat = null;
                    record.EPK = EpkMark;
                    record.EK_Number = EpkProtNum;
                    // The protocol date is stored only while the mark is set.
                    record.EK_Date = EpkMark ? EpkProtDate : (DateTime?) null;
                    record.EK_Department = EpkProtDep;
                    record.Send_FIO = AisSenderFio;
                    record.Send_Post = AisSenderPos;
                    record.Send_Date = AisSenderDate;
                    record.Accept_FIO = AisReceiverFio;
                    record.Accept_Post = AisReceiverPos;
                    record.Accept_Date = AisReceiverDate;
                    // When a current XML record exists, its sender and receiver fields are kept in
                    // step with the main record.
                    if (record.ActualXml != null)
                    {
                        record.ActualXml.Send_FIO = AisSenderFio;
                        record.ActualXml.Send_Post = AisSenderPos;
                        record.ActualXml.Send_Date = AisSenderDate;
                        record.ActualXml.Accept_FIO = AisReceiverFio;
                        record.ActualXml.Accept_Post = AisReceiverPos;
                        record.ActualXml.Accept_Date = AisReceiverDate;
                    }
                }

                db.SaveChanges();
            }
        }
    }
}
