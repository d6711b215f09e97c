/*
 * View model for the dialog that edits a dictionary record or adds a new one. The constructor
 * copies the item's values into bindable fields. Save and AddNew both run ValidateModel, which
 * checks required fields, then uniqueness in the database when requested, then the code format for
 * the record's type. Save writes the edited values back into the item and signals the owner
 * through DialogResultOk before closing. AddNew inserts a new database record and keeps the window
 * open. Both report problems by setting StoryMessage and pulsing StoryStart.
 */
namespace MELVILIA.AIS.App.ViewModels
{
    using MELVILIA.AIS.App.Views.AppControls.TabsViewModels;
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Windows;

    internal class DictionaryItemDetailsVM : BaseViewModel
    {
        public Action CloseWindow;
        public Action DialogResultOk;
        /// <summary>
        /// isHaveCodenum makes the numeric code required and visible. isAddNew shows the add button
        /// and is passed to the database uniqueness checks. isNeedCheckInBD turns those checks on.
        /// </summary>
        private bool isHaveCodenum;
        private bool isAddNew;
        private bool isNeedCheckInBD;

        /// <summary>
        /// Per-field format rules. "Code" is always present, while "CodeNum" is added only for
        /// language items, and ValidateModel reads that key only for language items.
        /// </summary>
        private Dictionary<string, Regex> regexDictionary = new Dictionary<string, Regex>();

        private Regex numbers = new Regex(@"^[0-9]+$");
        private Regex symbols = new Regex(@"^[А-я]+$");

        private DictionaryItemVM _item;
        private string _codeNum;
        protected string _code;
        private string _name;
        private string _note;

        private bool _storyStart = false;
        private string _storyMessage = "";

        private Visibility _codeNumVisibility = Visibility.Collapsed;
        private Visibility _addNewButtonVisibility = Visibility.Collapsed;

        private RelayCommand _close;
        private RelayCommand _save;
        private RelayCommand _addNew;

        public DictionaryItemDetailsVM(bool isHaveCodenum, bool isAddNew, DictionaryItemVM item, bool isNeedCheckInBD)
        {
            this.isNeedCheckInBD = isNeedCheckInBD;
            _item = item;
            // Edits are held in these fields. The item itself is changed only by Save, after
            // validation passes.
            Code = item.Code;
            CodeNum = item.Code_Num;
            Name = item.Name;
            Note = item.Note;
            this.isHaveCodenum = isHaveCodenum;
            this.isAddNew = isAddNew;

            if (isHaveCodenum)
            {
                CodeNumVisibility = Visibility.Visible;
            }

            if (isAddNew)
            {
                AddNewButtonVisibility = Visibility.Visible;
            }

            // Language items use a letter code plus a numeric code. Every other item type uses a
            // single code made of digits.
            if (item is DictionaryLangVM)
            {
                regexDictionary.Add("Code", symbols);
                regexDictionary.Add("CodeNum", numbers);
            }
            else
            {
                regexDictionary.Add("Code", numbers);
            }
        }

        #region Fields
        public string CodeNum
        {
            get => _codeNum;
            set
            {
                SetPropertyCustom(ref _codeNum, value, "CodeNum");
            }
        }
        /// <summary>
        /// Label text for the code field, chosen by item type, so a language item shows "letter
        /// code" and other items show just "code".
        /// </summary>
        public string LabelCodeName
        {
            get
            {
                if (_item is DictionaryLangVM)
                {
                    return "Буквенный код: ";
                }
                else
                {
                    return "Код: ";
                }
            }
        }
        public string Code
        {
            get => _code;
            set
            {
                SetPropertyCustom(ref _code, value, "Code");
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                SetPropertyCustom(ref _name, value, "Name");
            }
        }
        public string Note
        {
            get => _note;
            set
            {
                SetPropertyCustom(ref _note, value, "Note");
            }
        }

        /// <summary>
        /// Bound flag that the commands set to true to show StoryMessage and then reset to false,
        /// so every later message starts again from false.
        /// </summary>
        public bool StoryStart
        {
            get
            {
                return _storyStart;
            }
            set
            {
                SetPropertyCustom(ref _storyStart, value, "StoryStart");
            }
        }

        public string StoryMessage
        {
            get
            {
                return _storyMessage;
            }
            set
            {
                SetPropertyCustom(ref _storyMessage, value, "StoryMessage");
            }
        }

        public Visibility CodeNumVisibility
        {
            get => _codeNumVisibility;
            set
            {
                SetPropertyCustom(ref _codeNumVisibility, value, "CodeNumVisibility");
            }
        }

        public Visibility AddNewButtonVisibility
        {
            get => _addNewButtonVisibility;
            set
            {
                SetPropertyCustom(ref _addNewButtonVisibility, value, "AddNewButtonVisibility");
            }
        }
        #endregion
        #region Commands
        public RelayCommand Close => _close ?? (_close = new RelayCommand(() =>
        {
            CloseWindow?.Invoke();
        }));

        /// <summary>
        /// On success the edited values are copied into the item, the owner is told through
        /// DialogResultOk, and the window closes, in that order.
        /// </summary>
        public RelayCommand Save => _save ?? (_save = new RelayCommand(() =>
        {
            if (!ValidateModel(out string errors, isAddNew))
            {
                StoryMessage = errors;
                StoryStart = true;
            }
            else
            {
                _item.Name = Name;
                _item.Code = Code;
                _item.Code_Num = CodeNum;
                _item.Note = Note;

                DialogResultOk?.Invoke();
                CloseWindow?.Invoke();
            }

            // Reset after either branch, so the next Save can raise StoryStart again.
            StoryStart = false;
        }));

        /// <summary>
        /// Validates in the same way as Save, then inserts through AddToDataBase. The window stays
        /// open, and the result is shown through StoryMessage.
        /// </summary>
        public RelayCommand AddNew => _addNew ?? (_addNew = new RelayCommand(() =>
        {
            if (!ValidateModel(out string errors, isAddNew))
            {
                StoryMessage = errors;
                StoryStart = true;
            }
            else
            {
                var isUccessfully = CreateNewDictItem();
                if (isUccessfully)
                {
                    StoryMessage = "Добавлена новая запись!";
                }
                else
                {
                    StoryMessage = "Произошла ошибка.";
                }
                
                StoryStart = true;
            }

            // Same reset as in Save, so each AddNew press produces a fresh change from false to
            // true.
            StoryStart = false;
        }));
        #endregion

        /// <summary>
        /// Checks run in a fixed order. Missing required fields are collected into one message.
        /// Otherwise the first failed uniqueness or format check returns its own message.
        /// </summary>
        private bool ValidateModel(out string errors, bool isAddNew)
        {
            errors = "Заполните поля: ";

            var isErrors = false;

            if (string.IsNullOrWhiteSpace(Name))
            {
                isErrors = true;
                errors += "Наименование, ";
            }

            if (string.IsNullOrWhiteSpace(Code))
            {
                isErrors = true;
                errors += "Буквенный Код, ";
            }

            if (isHaveCodenum)
            {
                if (string.IsNullOrWhiteSpace(CodeNum))
                {
                    isErrors = true;
                    errors += "Цифровой код, ";
                }
            }

            if (isErrors)
            {
                // Removes the trailing ", " left by the last field name. For example, with Name
                // and Code empty, the text ends in "Наименование, Буквенный Код." with a full
                // stop.
                errors = errors.Substring(0, errors.Length - 2);
                errors += ".";
                return false;
            }
            else
            {
                // Checks the code before the name. Passing isAddNew lets the item's check tell a
                // new record apart from one being edited.
                if (isNeedCheckInBD)
                {
                    if (!_item.CheckCodeInDB(Code, isAddNew))
                    {
                        errors = "Запись с данным Буквенным кодом уже присутствует в БД. \r\n Буквенный код должен быть уникальным.";
                        return false;
                    }

                    if (!_item.CheckNameInDB(Name, isAddNew))
                    {
                        errors = "Запись с данным наименованием уже присутствует в БД. \r\n Наименование должно быть уникальным.";
                        return false;
                    }
                }

                if (_item is DictionaryLangVM)
                {
                    if (!(regexDictionary["Code"].IsMatch(Code)))
                    {
                        errors = "Букв. код должен состоять только из букв русского алфавита.";
                        return false;
                    }
                    if (!(regexDictionary["CodeNum"].IsMatch(CodeNum)))
                    {
                        errors = "Код должен состоять только из цифр.";
                        return false;
                    }
                }
                else
                {
                    if (!(regexDictionary["Code"].IsMatch(Code)))
                    {
                        errors = "Код должен состоять только из цифр.";
                        return false;
                    } 

                    // After the digits-only check, a type code must have exactly 3 digits and a
                    // class code 2 or 4. For example, a class code "123" is rejected.
                    if (_item is DictionaryTypeVM)
                    {
                        if (!(Code.Length == 3))
                        {
                            errors = "Код должен состоять из 3 цифр.";
                            return false;
                        }
                    }

                    if (_item is DictionaryClassVM)
                    {
                        if (!(Code.Length == 2 || Code.Length == 4))
                        {
                            errors = "Код должен состоять из 2 или 4 цифр.";
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Uses the edited field values rather than the item's own properties, which stay unchanged
        /// until Save.
        /// </summary>
        private bool CreateNewDictItem()
        {
            return _item.AddToDataBase(_code, _codeNum, _name, _note);
        }
    }
}
