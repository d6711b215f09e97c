/*
 * Base view model for one entry of a three-kind dictionary: language, document type and document
 * class. Each property stores its value in a backing field through SetPropertyCustom. The static
 * helpers map a dictionary index of 1, 2 or 3 to the matching subclass, either to start a new item
 * or to load every row from the database context. RefreshExistInSedAsync fetches the rubrics for
 * the first item's prefix and sets ExistInSED on every item in the list. Subclasses supply
 * editing, deleting, restoring, adding and the code and name checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using EdExtensions;
using EdWpfPack;
using SolteTia.Database;
using SolteTia.TelleNor;

namespace SolteTia
{
    /// <summary>
    /// Базовый класс для одной записи словаря
    /// </summary>
    public abstract class DictionaryItemVM : EdBaseViewModel
    {
        #region PRIVATE Fields

        private int _id;
        private string _code_Num;
        /// <summary>
        /// Protected rather than private, so derived classes can read or write the backing field
        /// directly and skip the SetPropertyCustom call in the Code setter.
        /// </summary>
        protected string _code;
        private string _name;
        private string _note;
        private bool _isDeleted;
        private int _existInSED;
        private bool _isSelected;
        private string _sedCodePrefix;
        private string _sedCode;

        #endregion PRIVATE Fields

        #region PROPERTIES

        public int ID
        {
            get { return _id; }

            set { this.SetPropertyCustom(ref _id, value, nameof(ID)); }
        }

        public string Code_Num
        {
            get { return _code_Num; }

            set { this.SetPropertyCustom(ref _code_Num, value, nameof(Code_Num)); }
        }

        public string Code
        {
            get { return _code; }

            set { this.SetPropertyCustom(ref _code, value, nameof(Code)); }
        }

        public string Name
        {
            get { return _name; }

            set { this.SetPropertyCustom(ref _name, value, nameof(Name)); }
        }

        public string Note
        {
            get { return _note; }

            set { this.SetPropertyCustom(ref _note, value, nameof(Note)); }
        }

        public bool IsDeleted
        {
            get { return _isDeleted; }

            set { this.SetPropertyCustom(ref _isDeleted, value, nameof(IsDeleted)); }
        }

        /// <summary>
        /// Существует ли запись в справочнике ЕОСДЕЛО
        /// 3 - такой записи нет в СЭД
        /// </summary>
        public int ExistInSED
        {
            get { return _existInSED; }

            set { this.SetPropertyCustom(ref _existInSED, value, nameof(ExistInSED)); }
        }

        public bool IsSelected
        {
            get { return _isSelected; }

            set { this.SetPropertyCustom(ref _isSelected, value, nameof(IsSelected)); }
        }

        public string SedCodePrefix
        {
            get { return _sedCodePrefix; }
            set { this.SetPropertyCustom(ref _sedCodePrefix, value, nameof(SedCodePrefix)); }
        }

        public string SEDCode
        {
            get { return _sedCode; }
            set { this.SetPropertyCustom(ref _sedCode, value, nameof(SEDCode)); }
        }

        #endregion PROPERTIES

        #region STATIC Methods

        /// <summary>
        /// Uses the same index mapping as GetAllRecords: 1 is language, 2 is type and 3 is class.
        /// Any other index falls to the default branch and does nothing.
        /// </summary>
        public static void CreateNewDictionaryItem(int selectedDictIndex)
        {
            switch (selectedDictIndex)
            {
                case 1:
                    DictionaryLangVM.CreateNewDictionaryItem();
                    break;

                case 2:
                    DictionaryTypeVM.CreateNewDictionaryItem();
                    break;

                case 3:
                    DictionaryClassVM.CreateNewDictionaryItem();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// An empty list returns before any query runs. Only the first item's SedCodePrefix is
        /// queried, so all items are expected to share one prefix. An item with a different prefix
        /// is still matched against the first item's rubrics.
        /// </summary>
        public static async Task RefreshExistInSedAsync<T>(List<T> list) where T : DictionaryItemVM
        {
            if (list.Count == 0)
                return;

            var existsList = await SqlQueriesCustom.GetRubricsByPrefixAsync(list[0].SedCodePrefix);

            foreach (var doc in list)
            {
                // Each item is reset to 3 first, so one with no matching rubric keeps 3. A later
                // case-insensitive match overwrites it. For example, SEDCode "ab1" against a
                // rubric with Code "AB1" and Value 1 gives 1. The inner loop does not stop at a
                // match, so if several rubrics match, the last one wins.
                doc.ExistInSED = 3;

                foreach (var exist in existsList)
                {
                    if (doc.SEDCode.EqualsIgnoreCase(exist.Code))
                    {
                        doc.ExistInSED = exist.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a new context for each call and wraps every entity in the subclass view model for
        /// its dictionary. Each list is typed as the base class so all three branches return the
        /// same type. An unknown index returns null rather than an empty list, so callers must
        /// check for it.
        /// </summary>
        public static List<DictionaryItemVM> GetAllRecords(int dictionaryIndex)
        {
            using (var context = new MELVILIAContextA())
            {
                switch (dictionaryIndex)
                {
                    case 1:
                        var langItems = new List<DictionaryItemVM>();
                        // ToList runs the query immediately, while the context is still open. The
                        // entities are read before the using block disposes it.
                        var langEntities = context.DOC_LANGUAGE_CL_ITEMS.ToList();

                        foreach (var ent in langEntities)
                        {
                            var vm = new DictionaryLangVM(ent);
                            langItems.Add(vm);
                        }
                        return langItems;

                    case 2:
                        var typeItems = new List<DictionaryItemVM>();
                        var typeEntities = context.DOC_TYPE_CL_ITEMS.ToList();

                        foreach (var ent in typeEntities)
                        {
                            var vm = new DictionaryTypeVM(ent);
                            typeItems.Add(vm);
                        }
                        return typeItems;

                    case 3:
                        var classItems = new List<DictionaryItemVM>();
                        var classEntities = context.DOC_CLASS_CL_ITEMS.ToList();

                        foreach (var ent in classEntities)
                        {
                            var vm = new DictionaryClassVM(ent);
                            classItems.Add(vm);
                        }
                        return classItems;

                    default:
                        return null;
                }
            }
        }

        #endregion STATIC Methods

        #region ABSTRACT Methods

        /// <summary>
        /// Each dictionary kind implements these. Nothing in this class calls them, so callers
        /// reach them through a DictionaryItemVM reference chosen by the static helpers.
        /// </summary>
        public abstract void Edit();

        public abstract bool Delete();

        public abstract bool Restore();

        public abstract bool AddToDataBase(string code, string codeNum, string name, string note);

        public abstract bool AddOrActualizeToDataBase(string code, string codeNum, string name, string note);

        public abstract bool CheckCodeInDB(string code, bool isAddNew);

        public abstract bool CheckNameInDB(string name, bool isAddNews);

        #endregion ABSTRACT Methods
    }
}
