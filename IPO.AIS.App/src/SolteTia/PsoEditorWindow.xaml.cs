/*
 * Edits one PSO record. The window uses PsoEditorWindow_ViewModel as its DataContext and calls
 * InitVM, either for a new record (department, year and no record) or for an existing record.
 * InitVM sets the mode and permission flags. In edit mode it also copies the stored row from
 * IPOContextA into the bound properties. While the user edits, the IDataErrorInfo indexer checks
 * four fields and keeps NoValidationErrors in step with a list of failing property names. On
 * accept, the window asks CanSave for blocking messages and calls SaveData only when there are
 * none. SaveData inserts a new row or updates the existing one, renumbering its cases, with a
 * single SaveChanges.
 */
using SolteTia.CommonUI;
using SolteTia.Database;
using SolteTia.TelleNor;
using SolteTia.Extensions;
using SolteTia.Loggers;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace SolteTia
{
    public partial class PsoEditorWindow
    {
        /// <summary>
        /// Set only when the DataContext is a PsoEditorWindow_ViewModel; AcceptButton_Click calls
        /// into it.
        /// </summary>
        private readonly PsoEditorWindow_ViewModel _instance;

        /// <summary>
        /// Constructor for the create title: dep supplies the department DUE and CLASSIF_NAME, and
        /// selectedDepYear supplies the year. pso may be null, which makes the view model treat the
        /// record as new.
        /// </summary>
        public PsoEditorWindow(Window ownerWindow, DepartmentModel dep, int selectedDepYear, PsoViewModel pso)
        {
            InitializeComponent();
            Owner = ownerWindow;
            Title = "Создание приёмо-сдаточной описи";

            if (DataContext is PsoEditorWindow_ViewModel vm)
            {
                _instance = vm;
                _instance.InitVM(dep.DUE, dep.CLASSIF_NAME, selectedDepYear, pso);
            }

            // With a null pso the edit panel is collapsed, so it appears only when an existing
            // record is passed in.
            EditPanel.Visibility = pso == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Constructor for the edit title: the department name and year are read from pso itself,
        /// so pso must not be null here.
        /// </summary>
        public PsoEditorWindow(Window ownerWindow, string depDue, PsoViewModel pso)
        {
            InitializeComponent();
            Owner = ownerWindow;
            Title = "Редактирование приёмо-сдаточной описи";

            if (DataContext is PsoEditorWindow_ViewModel vm)
            {
                _instance = vm;
                _instance.InitVM(depDue, pso.DepName, pso.Year, pso);
            }

            EditPanel.Visibility = pso == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Saves only when CanSave reports no messages; otherwise the dialog stays open and the
        /// messages are shown.
        /// </summary>
        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            var errors = _instance.CanSave();
            if (!errors.Any())
            {
                _instance.SaveData();
                // Writes the current user's FIO, the window title and the record's NumberIndex to
                // the trace log once SaveData has returned.
                TraceLogger.Instance.Write(DatabaseLogic.CurrentUser.FIO + ": " + Title + ": " + _instance.NumberIndex);
                // Setting DialogResult closes a window opened with ShowDialog and hands true back
                // to the caller.
                DialogResult = true;
            }
            else
            {
                // Messages are joined with a semicolon and a line break, and the last one gets a
                // closing period, e.g. messages A and B become "A;" then a new line with "B.".
                DialogFactory.ShowWarning(string.Join(";\r\n", errors) + ".", "Предупреждение");
            }
        }

        private void TitleLabel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Limited to the left button because WPF's DragMove throws when the left button is not
            // pressed.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
    #region ViewModel

    /// <summary>
    /// View model behind the editor. Bound properties raise change notifications through
    /// SetPropertyCustom, and IDataErrorInfo validation feeds NoValidationErrors.
    /// </summary>
    public sealed class PsoEditorWindow_ViewModel : EdWpfPack.EdBaseViewModel, System.ComponentModel.IDataErrorInfo
    {
        #region ~

        /// <summary>
        /// Record being edited; null means a new record. This decides both InEditMode and which
        /// branch SaveData takes.
        /// </summary>
        private PsoViewModel _pso;

        private bool _noXml;
        private bool _inEditMode;
        private bool _noValidationErrors;

        private string _depDue;
        private string _depName;
        private int _depYear;
        /// <summary>
        /// Defaults to "1" so a new record starts with a value that already passes the BeginNumber
        /// check of at least 1.
        /// </summary>
        private string _beginNumber = "1";

        private string _selectedStorageKindStr;

        private string _numberIndex;
        private string _title;
        private string _comment;

        private string _sostavilFio;
        private string _sostavilPos;
        private string _utverdilFio;
        private string _utverdilPos;

        private bool _epkMark;
        private string _epkProtNum;
        /// <summary>
        /// Starts at today; the EpkProtDate setter never lets it move past today.
        /// </summary>
        private DateTime _epkProtDate = DateTime.Today;
        private string _epkProtDep;

        private string _aisSenderFio;
        private string _aisSenderPos;
        private DateTime? _aisSenderDate;

        private string _aisReceiverFio;
        private string _aisReceiverPos;
        private DateTime? _aisReceiverDate;

        private bool _canEditEPK;
        public bool _canEditSostUtv;
        #endregion

        /// <summary>
        /// The list must exist before the binding layer first queries the indexer, which adds to
        /// and removes from it.
        /// </summary>
        public PsoEditorWindow_ViewModel()
        {
            _validateErrorsProperties = new System.Collections.Generic.List<string>();
        }

        #region Properties

        public bool NoXml
        {
            get
            {
                return _noXml;
            }
            set
            {
                SetPropertyCustom(ref _noXml, value, nameof(NoXml));
            }
        }

        public bool InEditMode
        {
            get
            {
                return _inEditMode;
            }
            set
            {
                SetPropertyCustom(ref _inEditMode, value, nameof(InEditMode));
            }
        }

        /// <summary>
        /// Computed from InEditMode with no notification of its own, so InitVM raises its change by
        /// hand.
        /// </summary>
        public bool AllowInEdit => !InEditMode;

        /// <summary>
        /// True when _validateErrorsProperties is empty; it is recomputed on every indexer call.
        /// </summary>
        public bool NoValidationErrors
        {
            get
            {
                return _noValidationErrors;
            }
            set
            {
                SetPropertyCustom(ref _noValidationErrors, value, nameof(NoValidationErrors));
            }
        }

        public string DepDue
        {
            get
            {
                return _depDue;
            }
            set
            {
                SetPropertyCustom(ref _depDue, value, nameof(DepDue));
            }
        }

        public string DepName
        {
            get
            {
                return _depName;
            }
            set
            {
                SetPropertyCustom(ref _depName, value, nameof(DepName));
            }
        }

        public int DepYear
        {
            get
            {
                return _depYear;
            }
            set
            {
                SetPropertyCustom(ref _depYear, value, nameof(DepYear));
            }
        }


        public string SelectedStorageKindStr
        {
            get
            {
                return _selectedStorageKindStr;
            }
            set
            {
                SetPropertyCustom(ref _selectedStorageKindStr, value, nameof(SelectedStorageKindStr));
            }
        }

        public string NumberIndex
        {
            get
            {
                return _numberIndex;
            }
            set
            {
                SetPropertyCustom(ref _numberIndex, value, nameof(NumberIndex));
            }
        }

        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                SetPropertyCustom(ref _title, value, nameof(Title));
            }
        }

        public string Comment
        {
            get
            {
                return _comment;
            }
            set
            {
                SetPropertyCustom(ref _comment, value, nameof(Comment));
            }
        }

        public string BeginNumber
        {
            get
            {
                return _beginNumber;
            }
            set
            {
                SetPropertyCustom(ref _beginNumber, value, nameof(BeginNumber));
            }
        }




        public string SostavilFio
        {
            get
            {
                return _sostavilFio;
            }
            set
            {
                SetPropertyCustom(ref _sostavilFio, value, nameof(SostavilFio));
            }
        }

        public string SostavilPos
        {
            get
            {
                return _sostavilPos;
            }
            set
            {
                SetPropertyCustom(ref _sostavilPos, value, nameof(SostavilPos));
            }
        }

        public string UtverdilFio
        {
            get
            {
                return _utverdilFio;
            }
            set
            {
                SetPropertyCustom(ref _utverdilFio, value, nameof(UtverdilFio));
            }
        }

        public string UtverdilPos
        {
            get
            {
                return _utverdilPos;
            }
            set
            {
                SetPropertyCustom(ref _utverdilPos, value, nameof(UtverdilPos));
            }
        }




        public bool EpkMark
        {
            get
            {
                return _epkMark;
            }
            set
            {
                SetPropertyCustom(ref _epkMark, value, nameof(EpkMark));

                // Clearing the mark wipes the protocol number and department and resets the date;
                // setting the mark leaves them as they are.
                if (!_epkMark)
                {
                    EpkProtNum = string.Empty;
                    EpkProtDep = string.Empty;
                    // DateTime.Now is later than today's midnight, so the EpkProtDate setter
                    // clamps it back to DateTime.Today, e.g. 14:30 today becomes 00:00 today.
                    EpkProtDate = DateTime.Now;
                }
            }
        }

        public string EpkProtNum
        {
            get
            {
                return _epkProtNum;
            }
            set
            {
                SetPropertyCustom(ref _epkProtNum, value, nameof(EpkProtNum));
            }
        }

        public DateTime EpkProtDate
        {
            get
            {
                return _epkProtDate;
            }
            set
            {
                // Future dates are replaced by today, so the protocol date is never ahead of the
                // current day.
                if (value > DateTime.Today) value = DateTime.Today;
                SetPropertyCustom(ref _epkProtDate, value, nameof(EpkProtDate));
            }
        }

        public string EpkProtDep
        {
            get
            {
                return _epkProtDep;
            }
            set
            {
                SetPropertyCustom(ref _epkProtDep, value, nameof(EpkProtDep));
            }
        }

        public string AisSenderFio
        {
            get
            {
                return _aisSenderFio;
            }
            set
            {
                SetPropertyCustom(ref _aisSenderFio, value, nameof(AisSenderFio));
            }
        }

        public string AisSenderPos
        {
            get
            {
                return _aisSenderPos;
            }
            set
            {
                SetPropertyCustom(ref _aisSenderPos, value, nameof(AisSenderPos));
            }
        }

        public DateTime? AisSenderDate
        {
            get
            {
                return _aisSenderDate;
            }
            set
            {
                // Same clamp for a nullable date. A null value does not compare as greater than
                // today, so clearing the date passes through unchanged.
                if (value > DateTime.Today) value = DateTime.Today;
                SetPropertyCustom(ref _aisSenderDate, value, nameof(AisSenderDate));
            }
        }

        public string AisReceiverFio
        {
            get
            {
                return _aisReceiverFio;
            }
            set
            {
                SetPropertyCustom(ref _aisReceiverFio, value, nameof(AisReceiverFio));
            }
        }

        public string AisReceiverPos
        {
            get
            {
                return _aisReceiverPos;
            }
            set
            {
                SetPropertyCustom(ref _aisReceiverPos, value, nameof(AisReceiverPos));
            }
        }

        public DateTime? AisReceiverDate
        {
            get
            {
                return _aisReceiverDate;
            }
            set
            {
                if (value > DateTime.Today) value = DateTime.Today;
                SetPropertyCustom(ref _aisReceiverDate, value, nameof(AisReceiverDate));
            }
        }

        public bool CanEditEPK
        {
            get
            {
                return _canEditEPK;
            }
            set
            {
                SetPropertyCustom(ref _canEditEPK, value, nameof(CanEditEPK));
            }
        }

        public bool CanEditSostUtv
        {
            get
            {
                return _canEditSostUtv;
            }
            set
            {
                SetPropertyCustom(ref _canEditSostUtv, value, nameof(CanEditSostUtv));
            }
        }

        /// <summary>
        /// Plain auto-property without change notification, so InitVM raises PropertyChanged after
        /// filling it.
        /// </summary>
        public string[] StorageKinds { get; set; }

        #endregion

        #region IDataErorInfo

        /// <summary>
        /// No object-level error is ever reported; validation works per property only.
        /// </summary>
        public string Error => null;
        /// <summary>
        /// Names of properties whose last check failed, each held at most once through
        /// AddValidateItemToList. A name leaves the list when its property next passes.
        /// </summary>
        private System.Collections.Generic.List<string> _validateErrorsProperties;

        /// <summary>
        /// Queried per property name. Returns the message for that field or null. Any name outside
        /// the four checked cases yields null but still refreshes NoValidationErrors.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                int tmpInt;

                string res = null;

                switch (columnName)
                {
                    case nameof(SelectedStorageKindStr):
                        if (string.IsNullOrEmpty(SelectedStorageKindStr))
                        {
                            AddValidateItemToList(columnName);
                            res = "Обязательно для заполнения";
                        }
                        else
                        {
                            _validateErrorsProperties.Remove(columnName);
                        }
                        break;

                    case nameof(NumberIndex):
                        if (string.IsNullOrEmpty(NumberIndex))
                        {
                            AddValidateItemToList(columnName);
                            res = "Обязательно для заполнения";
                        }
                        else
                        {
                            // A non-empty index is rejected if it holds any character not allowed
                            // in a file name on this system, e.g. '/'.
                            char[] invalid = System.IO.Path.GetInvalidFileNameChars();
                            foreach (var item in invalid)
                            {
                                if (NumberIndex.Contains(item))
                                {
                                    AddValidateItemToList(columnName);
                                    res = "Недопустимые символы в строке";
                                    // This early return skips the shared update at the end, so
                                    // NoValidationErrors is refreshed here first.
                                    NoValidationErrors = _validateErrorsProperties.Count == 0;
                                    return res;
                                }
                            }

                            _validateErrorsProperties.Remove(columnName);
                        }
                        break;

                    case nameof(Title):
                        if (string.IsNullOrEmpty(Title))
                        {
                            AddValidateItemToList(columnName);
                            res = "Обязательно для заполнения";
                        }
                        else
                        {
                            _validateErrorsProperties.Remove(columnName);
                        }
                        break;

                    case nameof(BeginNumber):
                        // Only an integer string counts as filled. Empty, non-numeric or
                        // out-of-range text such as "abc" or "99999999999" fails TryParse and gets
                        // the required-field message.
                        if (!string.IsNullOrEmpty(BeginNumber) && int.TryParse(BeginNumber, out tmpInt))
                        {
                            // "0" or "-3" parse but are rejected; "1" is the smallest accepted
                            // start number.
                            if (tmpInt < 1)
                            {
                                AddValidateItemToList(columnName);
                                res = "Значение должно быть больше 0";
                            }
                            else
                            {
                                _validateErrorsProperties.Remove(columnName);
                            }
                        }
                        else
                        {
                            AddValidateItemToList(columnName);
                            res = "Обязательно для заполнения";
                        }
                        break;
                }

                NoValidationErrors = _validateErrorsProperties.Count == 0;
                return res;
            }
        }

        private void AddValidateItemToList(string propName)
        {
            if (!_validateErrorsProperties.Contains(propName)) _validateErrorsProperties.Add(propName);
        }
        #endregion

        /// <summary>
        /// Runs once after construction. It fixes the mode from pso (null means new) and sets the
        /// permission flags. Then, for an existing record, it loads the stored values.
        /// </summary>
        public void InitVM(string depDue, string depName, int depYear, PsoViewModel pso)
        {
            DepDue = depDue;
            DepName = depName;
            DepYear = depYear;
            _pso = pso;
            InEditMode = pso != null;
            OnPropertyChanged(nameof(AllowInEdit));

            // Signer fields stay editable for a new or unprotected record. The EPK fields and
            // NoXml depend on whether the record already has XML, e.g. an existing record with
            // HasXml true gets CanEditEPK and NoXml both false.
            CanEditSostUtv = pso == null || !pso.IsProtected;
            CanEditEPK = pso == null || !pso.HasXml;
            NoXml = pso == null || !pso.HasXml;

            StorageKinds = StoreAttributeKindConverter.GetCaptions();
            OnPropertyChanged(nameof(StorageKinds));

            TryLoadFromExistedObject();
        }

        /// <summary>
        /// Does nothing for a new record. For an existing one it reads the row by Id in a
        /// short-lived context, and First throws InvalidOperationException if that row is not
        /// found.
        /// </summary>
        private void TryLoadFromExistedObject()
        {
            if (_pso != null)
            {
                using (var db = new IPOContextA())
                {
                    var psoItem = db.PSO_LIST_ITEMS.First(x => x.Id == _pso.Id);
                    NumberIndex = psoItem.NumberIndex;
                    Title = psoItem.Title;
                    Comment = psoItem.InDescription;
                    SelectedStorageKindStr = psoItem.StoreAttribute.GetCaption();
                    // The stored integer becomes text here, since BeginNumber is validated and
                    // bound as a string.
                    BeginNumber = psoItem.BeginDeloNumber.ToString();

                    SostavilFio = psoItem.SostavilFIO;
                    SostavilPos = psoItem.SostavilPos;
                    UtverdilFio = psoItem.UtverdilFIO;
                    UtverdilPos = psoItem.UtverdilPos;

                    // EpkMark is set before the protocol fields because clearing it wipes them.
                    // Assigning the stored number, date and department afterwards keeps their
                    // saved values even when the mark is false.
                    EpkMark = psoItem.EPK;
                    EpkProtNum = psoItem.EK_Number;
                    // A missing protocol date is shown as today.
                    EpkProtDate = psoItem.EK_Date ?? DateTime.Today;
                    EpkProtDep = psoItem.EK_Department;

                    AisSenderFio = psoItem.Send_FIO;
                    AisSenderPos = psoItem.Send_Post;
                    AisSenderDate = psoItem.Send_Date;

                    AisReceiverFio = psoItem.Accept_FIO;
                    AisReceiverPos = psoItem.Accept_Post;
                    AisReceiverDate = psoItem.Accept_Date;
                }
            }
        }

        /// <summary>
        /// Returns blocking messages, and an empty array when saving may go ahead; field validation
        /// is not repeated here.
        /// </summary>
        public string[] CanSave()
        {
            System.Collections.Generic.List<string> res = new System.Collections.Generic.List<string>();

            // The duplicate check runs only for a new record, so in edit mode the result is always
            // empty.
            if (!InEditMode)
            {
                using (var db = new IPOContextA())
                {
                    var kind = StoreAttributeKindConverter.GetByCaption(SelectedStorageKindStr);

                    // A duplicate is another record with the same department DUE and index, both
                    // compared ignoring case, plus the same year and storage kind. For example,
                    // index "a-1" clashes with an existing "A-1" for that department, year and
                    // kind.
                    var psoCount = db.PSO_LIST_ITEMS.Count(x =>
                        x.DepDue.Equals(DepDue, StringComparison.OrdinalIgnoreCase)
                        && x.Year == DepYear
                        && x.NumberIndex.Equals(NumberIndex, StringComparison.OrdinalIgnoreCase)
                        && x.StoreAttribute == kind);
                    if (psoCount > 0)
                        res.Add($"Для подразделения '{DepName}' за {DepYear} год ПСО с индексом '{NumberIndex}' и признаком хранения '{SelectedStorageKindStr}' уже существует.\r\n" +
                        "Измените индекс ПСО.");
                }
            }

            return res.ToArray();
        }

        /// <summary>
        /// Writes the form back in one context. It inserts when _pso is null; otherwise it loads
        /// the row by Id and updates it. BeginNumber must hold an integer, because Convert.ToInt32
        /// throws on non-numeric text.
        /// </summary>
        public void SaveData()
        {
            using (var db = new IPOContextA())
            {
                if (_pso == null)
                {
                    // A new record starts with no end number and no signature dates. Only the
                    // fields in this initializer are set before the NotReady status is applied.
                    var newPso = new PSO_LIST_ITEM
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
                    newPso.SetStatus(Enums.PsoStatusKind.NotReady);
                    db.PSO_LIST_ITEMS.Add(newPso);
                }
                else
                {
                    var upPso = db.PSO_LIST_ITEMS.First(x => x.Id == _pso.Id);
                    upPso.NumberIndex = NumberIndex;
                    upPso.Title = Title;
                    upPso.InDescription = Comment;

                    // With cases attached, a changed start number also shifts the indexes of the
                    // numbered cases. Without cases, only the start number is stored and the end
                    // number is cleared.
                    if (upPso.Delos != null && upPso.Delos.Any())
                    {
                        upPso.BeginDeloNumber = Convert.ToInt32(BeginNumber);

                        var nextIndex = upPso.BeginDeloNumber;

                        var actualDelosInPso = upPso.Delos
                            .Where(x => x.IndexInInventory != null)
                            .OrderBy(x => x.IndexInInventory)
                            .ToList();
                        // Numbered cases are renumbered consecutively from the new start, in their
                        // current order. For example, a start of 5 with three
                        // numbered cases gives 5, 6 and 7. Unnumbered cases are skipped and keep
                        // null.
                        foreach (var item in actualDelosInPso)
                        {
                            item.IndexInInventory = nextIndex++;
                        }

                        // The end number is the largest index only when every case is numbered.
                        // After renumbering to 5, 6 and 7 it is 7, but a single case with a null
                        // index makes it null.
                        upPso.EndDeloNumber = upPso.Delos.Any(x => x.IndexInInventory == null)
                            ? null
                            : upPso.Delos.Max(x => x.IndexInInventory);
                    }
                    else
                    {
                        upPso.BeginDeloNumber = Convert.ToInt32(BeginNumber);
                        upPso.EndDeloNumber = null;
                    }

                    upPso.SostavilFIO = SostavilFio;
                    upPso.SostavilPos = SostavilPos;
                    // Every edit save clears both signature dates, whatever fields changed.
                    upPso.SostavilEdsDat = null;
                    upPso.UtverdilFIO = UtverdilFio;
                    upPso.UtverdilPos = UtverdilPos;
                    upPso.UtverdilEdsDat = null;

                    upPso.EPK = EpkMark;
                    upPso.EK_Number = EpkProtNum;
                    // The protocol date is stored only while the mark is set; otherwise it is
                    // null.
                    upPso.EK_Date = EpkMark ? EpkProtDate : (DateTime?)null;
                    upPso.EK_Department = EpkProtDep;

                    upPso.Send_FIO = AisSenderFio;
                    upPso.Send_Post = AisSenderPos;
                    upPso.Send_Date = AisSenderDate;
                    upPso.Accept_FIO = AisReceiverFio;
                    upPso.Accept_Post = AisReceiverPos;
                    upPso.Accept_Date = AisReceiverDate;

                    // When an XML record is attached, the transfer and EPK values are copied into
                    // it too, so both hold the same values after this save.
                    if (upPso.ActualXml != null)
                    {
                        upPso.ActualXml.Send_FIO = AisSenderFio;
                        upPso.ActualXml.Send_Post = AisSenderPos;
                        upPso.ActualXml.Send_Date = AisSenderDate;
                        upPso.ActualXml.Accept_FIO = AisReceiverFio;
                        upPso.ActualXml.Accept_Post = AisReceiverPos;
                        upPso.ActualXml.Accept_Date = AisReceiverDate;

                        upPso.ActualXml.EPK = EpkMark;
                        upPso.ActualXml.EK_Number = EpkProtNum;
                        upPso.ActualXml.EK_Date = EpkMark ? EpkProtDate : (DateTime?)null;
                        upPso.ActualXml.EK_Department = EpkProtDep;
                    }
                }

                // сохранить изменения
                db.SaveChanges();
            }
        }
        #endregion
    }
}
