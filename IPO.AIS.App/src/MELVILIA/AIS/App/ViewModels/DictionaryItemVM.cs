using SolteTia.Database;
using System.Threading.Tasks;
using SolteTia.Enums;
using SolteTia.TelleNor;
using SolteTia.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MELVILIA.AIS.App.ViewModels
{
    /// <summary>
    /// Common base for the language, document type and document class view models; each subclass
    /// supplies persistence and SED-checking logic, while the static helpers choose the subclass by
    /// dictionary index.
    /// </summary>
    public abstract class DictionaryItemVM : BaseViewModel
    {
        /// <summary>
        /// Идентификатор строки в справочнике в <see cref="MELVILIA.AIS.Database"/>.
        /// </summary>
        private int _id;
        /// <summary> 
        /// Значение поля Code_Num
        /// На данный момент имеет значения 1 - Язык, 2 - Тип документа, 3 - Класс документа.
        /// </summary>
        private string _code_Num;
        /// <summary> 
        /// Значение поля Code
        /// Язык - LangCode; Тип документа - TypeCode; Класс документа - ClassCode.
        /// </summary>
        protected string _code;
        /// <summary>
        /// Значение поля Name
        /// Язык - Lang; Тип документа - Type; Класс документа - Class.
        /// </summary>
        private string _name;
        /// <summary>
        /// Значение поля Note
        /// Язык - Notes; Тип документа - Notes; Класс документа - Notes.
        /// </summary>
        private string _note;
        /// <summary>
        /// Значение поля IsDeleted
        /// Язык - IsDeleted; Тип документа - IsDeleted; Класс документа - IsDeleted.
        /// </summary>
        private bool _isDeleted;
        /// <summary>
        /// Наличие элемента в СЭД "Дело" (в соответствующем справочнике) (0 - не применяется, 1 - есть, 2 - рассинхронизация имени, 3 - нет)
        /// </summary>
        private int _existInSED;
        /// <summary>
        /// Флаг, что выбран элемент справочника в интерфейсе
        /// </summary>
        private bool _isSelected;
        /// <summary> 
        /// Префикс кода в СЭД 
        /// </summary>
        private string _sedCodePrefix;
        /// <summary> 
        /// Код в СЭД "Дело" 
        /// </summary>
        private string _sedCode;

        /// <summary>
        /// Идентификатор строки в справочнике в БД.
        /// </summary>
        public int ID
        {
            get => _id;
            set
            {
                SetPropertyCustom(ref _id, value);
            }
        }
        /// <summary>
        /// Значение поля Code_Num
        /// На данный момент имеет значения 1 - Язык, 2 - Тип документа, 3 - Класс документа.
        /// </summary>
        public string Code_Num
        {
            get => _code_Num;
            set
            {
                SetPropertyCustom(ref _code_Num, value);
            }
        }
        /// <summary>
        /// Значение поля Code
        /// Язык - LangCode; Тип документа - TypeCode; Класс документа - ClassCode.
        /// </summary>
        public string Code
        {
            get => _code;
            set
            {
                SetPropertyCustom(ref _code, value);
            }
        }
        /// <summary>
        /// Значение поля Name
        /// Язык - Lang; Тип документа - Type; Класс документа - Class.
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                SetPropertyCustom(ref _name, value);
            }
        }
        /// <summary>
        /// Значение поля Note
        /// Язык - Notes; Тип документа - Notes; Класс документа - Notes.
        /// </summary>
        public string Note
        {
            get => _note;
            set
            {
                SetPropertyCustom(ref _note, value);
            }
        }
        /// <summary>
        /// Значение поля IsDeleted
        /// Язык - IsDeleted; Тип документа - IsDeleted; Класс документа - IsDeleted.
        /// </summary>
        public bool IsDeleted
        {
            get => _isDeleted;
            set
            {
                SetPropertyCustom(ref _isDeleted, value);
            }
        }
        /// <summary>
        /// Наличие элемента в СЭД "Дело" (в соответствующем справочнике) (0 - не применяется, 1 - есть, 2 - рассинхронизация имени, 3 - нет)
        /// </summary>
        public int ExistInSED
        {
            get => _existInSED;
            set { SetPropertyCustom(ref _existInSED, value); }
        }
        /// <summary>
        /// Флаг, что выбран элемент справочника в интерфейсе
        /// </summary>
        public bool IsSelected
        { get => _isSelected; set => SetPropertyCustom(ref _isSelected, value); }
        /// <summary> 
        /// Префикс кода в СЭД 
        /// </summary>
        public string SedCodePrefix
        {
            get => _sedCodePrefix;
            set
            {
                SetPropertyCustom(ref _sedCodePrefix, value);
            }
        }
        /// <summary> 
        /// Код в СЭД "Дело" 
        /// </summary>
        public string SEDCode
        {
            get => _sedCode;
            set
            {
                SetPropertyCustom(ref _sedCode, value);
            }
        }
        /// <summary>
        /// Редакция элемента из интерфейса.
        /// </summary>
        public abstract void Edit();
        /// <summary>
        /// Удаление элемента из интерфейса. 
        /// </summary>
        /// <returns>Успешность удаления.</returns>
        public abstract bool Delete();
        /// <summary>
        /// Восстановление элемента из интерфейса.
        /// </summary>
        /// <returns>Успешность восстановления.</returns>
        public abstract bool Restore();
        /// <summary>
        /// Добавление или редактирование элемента (новый или существующий) справочника в БД
        /// </summary>
        /// <param name="code">Код элемента</param>
        /// <param name="codeNum">Код для индексации</param>
        /// <param name="name">Наименование</param>
        /// <param name="note">Описание</param>
        /// <returns>Возможность добавления есть?</returns>
        public abstract bool AddToDataBase(string code, string codeNum, string name, string note);
        /// <summary>
        /// Добавление/актуализация элемента справочника из СЭД "Дело"
        /// </summary>
        /// <param name="code">Код</param>
        /// <param name="codeNum">Код для индексации</param>
        /// <param name="name">Короткое наименование</param>
        /// <param name="note">Полное наименование</param>
        /// <returns>Возможность добавления есть?</returns>
        public abstract bool AddOrActualizeToDataBase(string code, string codeNum, string name, string note);
        /// <summary>
        /// Проверить существует ли данный код в БД
        /// </summary>
        /// <param name="code">Код</param>
        /// <param name="isAddNew">Добавление новой записи?</param>
        public abstract bool CheckCodeInDB(string code, bool isAddNew);
        /// <summary>
        /// Проверить существует ли данное имя в БД
        /// </summary>
        /// <param name="name">Наименование</param>
        /// <param name="isAddNews">Добавление новой записи?</param>
        public abstract bool CheckNameInDB(string name, bool isAddNews);
        /// <summary>
        /// Dispatches on the numeric index of the selected dictionary; an index that matches no
        /// DictionariesEnum value does nothing.
        /// </summary>
        public static void CreateNewDictionaryItem(int selectedDictIndex)
        {
            // The integer is compared against enum casts, so the UI index order must stay aligned
            // with DictionariesEnum values.
            switch (selectedDictIndex)
            {
                case (int)DictTypeEnum.Language:
                    { DictionaryLangVM.CreateNewDictionaryItem(); } break;
                case (int)DictTypeEnum.DocType:
                    { DictionaryTypeVM.CreateNewDictionaryItem(); } break;
                case (int)DictTypeEnum.DocClass:
                    { DictionaryClassVM.CreateNewDictionaryItem(); } break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Вернуть коллекцию элементов справочника на основе индекса выбранного справочника
        /// </summary>
        /// <param name="dictionaryIndex">Индекс выбранного справочника</param>
        public static List<DictionaryItemVM> GetAllRecords(int dictionaryIndex)
        {
            // The context lives only for this call; the rows are materialised with ToList before
            // it is disposed, so the wrappers hold loaded entities.
            using (IPOContext context = new IPOContext())
            {
                switch (dictionaryIndex)
                {
                    case (int)DictTypeEnum.Language:
                        {
                            List<DictionaryItemVM> list = new List<DictionaryItemVM>();
                            // Loads the whole table, including rows marked IsDeleted; filtering is
                            // left to the caller.
                            var tableDictionaryItems = context.DOC_LANGUAGE_CL_ITEMS.ToList();
                            foreach (var item in tableDictionaryItems)
                            {
                                DictionaryLangVM dictItemVM = new DictionaryLangVM(item);
                                list.Add(dictItemVM);
                            }
                            return list;
                        }
                    case (int)DictTypeEnum.DocType:
                        {
                            List<DictionaryItemVM> list = new List<DictionaryItemVM>();
                            var tableDictionaryItems = context.DOC_TYPE_CL_ITEMS.ToList();
                            foreach (var item in tableDictionaryItems)
                            {
                                DictionaryTypeVM dictItemVM = new DictionaryTypeVM(item);
                                list.Add(dictItemVM);
                            }
                            return list;
                        }
                    case (int)DictTypeEnum.DocClass:
                        {
                            List<DictionaryItemVM> list = new List<DictionaryItemVM>();
                            var tableDictionaryItems = context.DOC_CLASS_CL_ITEMS.ToList();
                            foreach (var item in tableDictionaryItems)
                            {
                                DictionaryClassVM dictItemVM = new DictionaryClassVM(item);
                                list.Add(dictItemVM);
                            }
                            return list;
                        }
                    default:
                        // An unknown dictionary index yields null rather than an empty list, so
                        // callers must check for null.
                        return null;
                }
            }
        }
        /// <summary>
        /// Получить наличие лементов в СЭД "Дело" (в соответствующем справочнике) (0 - не применяется, 1 - есть, 2 - рассинхронизация имени, 3 - нет)
        /// </summary>
        public static void RefreshExistInSED<T>(List<T> list) where T : DictionaryItemVM
        {
            if (list.Count == 0) return;
            // The SED prefix is taken from the first element only, so every element of the list is
            // assumed to belong to the same dictionary and share one prefix; an empty list returns
            // before list[0] is read.
            var rubsList = Task.Run(() => SqlQueriesCustom.GetRubricsByPrefixAsync(list[0].SedCodePrefix)).GetAwaiter().GetResult();
            foreach (var dictItem in list)
            {
                // Each element starts as 3 (absent) and keeps that value unless a rubric code
                // matches; if several rubrics match, the last match in rubsList wins.
                dictItem.ExistInSED = 3;
                foreach (var rub in rubsList)
                {
                    // Codes are compared case-insensitively via ToLower on both sides; a null
                    // SEDCode or rubric Code throws here.
                    if (dictItem.SEDCode.ToLower() == rub.Code.ToLower())
                    {
                        // The status comes from the rubric itself, so it can be 1 (present) or 2
                        // (name out of sync), not a fixed value.
                        dictItem.ExistInSED = rub.Value;
                    }
                }
            }
        }
    }
}
