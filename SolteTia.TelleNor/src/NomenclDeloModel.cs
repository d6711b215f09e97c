/*
 * Models nomenclature entries and rubric codes. NomenclDeloModel copies database columns and
 * parses SHELF_LIFE into a storage kind and a storage term once, in the constructor. Its display
 * properties turn flags into "Да"/"Нет" style strings. RubricModel pairs a code with a deleted
 * flag and exposes that flag as a number.
 */
using EdDelo;
using SolteTia.Constants;
using SolteTia.Enums;
using SolteTia.Extensions;
using System;

namespace SolteTia.TelleNor
{
    public class RubricModel
    {
        public string Code { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Gives 1 for an active rubric and 2 for a deleted one.
        /// </summary>
        public int Value
        {
            get
            {
                int v = 1;
                if (IsDeleted)
                    v = 2;
                return v;
            }
        }
        public RubricModel(string code, bool isDeleted)
        {
            Code = code;
            IsDeleted = isDeleted;
        }
    }

    public class NomenclDeloModel
    {
        #region fileds

        /// <summary>
        /// Filled by the SHELF_LIFE parse in the constructor or by the StorageTime setter; it stays
        /// null when the parse fails.
        /// </summary>
        private int? _storageTime = null;

        #endregion

        #region ctor
        /// <summary>
        /// Leaves every property at its default, including a null Storage and StorageTime.
        /// </summary>
        public NomenclDeloModel()
        {
        }

        public NomenclDeloModel(
            int isn, 
            string classif_name, 
            int YEAR, 
            int? end_year, 
            string due, 
            string index, 
            string security,
            int? e_document,
            int arch_flag,
            string shelf_life,
            string note,
            int closed,
            string article)
        {
            ISN_LCLASSIF = isn;
            CLASSIF_NAME = classif_name;
            YEAR_NUMBER = YEAR;
            END_YEAR = end_year;
            DUE = due;
            Index = index;
            SECURITY = security;
            E_DOCUMENT = e_document;
            ARCH_FLAG = arch_flag;
            SHELF_LIFE = shelf_life;
            ARTICLE = article;

            // When TryParse fails, Storage and _storageTime stay null, so StorageStr and
            // StorageTime are null too. SHELF_LIFE keeps the raw text either way.
            if (StoreAttributeKindConverter.TryParse(SHELF_LIFE, out StoreAttributeKind? storage, out int? storageTime))
            {
                Storage = storage;
                _storageTime = storageTime;
            }
  
            NOTE = note;
            CLOSED = closed;
        }
        #endregion

        #region props

        public int ISN_LCLASSIF { get; set; }
        public int? E_DOCUMENT { get; set; }
        public string E_Symbol { get => E_DOCUMENT == 1 ? "Да" : " "; }

        public string Index { get; set; }
        public string SECURITY { get; set; }
        public int YEAR_NUMBER { get; set; }
        public int? END_YEAR { get; set; }
        public string CLASSIF_NAME { get; set; }
        public string DUE { get; set; }
        public string SHELF_LIFE { get; set; }
        public StoreAttributeKind? Storage { get; set; }
        public string StorageStr { get => Storage.HasValue ? Storage.Value.GetStorageCodeV2() : null; }
        /// <summary>Глубина хранения в л/дп</summary>
        public int? StorageTime
        { 
            // Zero is reported as null, so a stored 0 and a missing term look the same to callers.
            // The setter stores 0 as given.
            get => 
                _storageTime == null || _storageTime == 0 
                                     ? (int?)null 
                                     : _storageTime;
            set =>
                _storageTime = value;
        }

        /// <summary>
        /// True when there is no end year or it lies after the start year. An END_YEAR equal to
        /// YEAR_NUMBER gives false, and one a year later gives true.
        /// </summary>
        public bool IsTranfer { get => !END_YEAR.HasValue || END_YEAR > YEAR_NUMBER; }
        public string IsTranferStr { get => IsTranfer ? "Да" : "Нет"; }
        public bool HasXml { get; set; }
        public string HasXmlStr { get => HasXml ? "Да" : ""; }
        public int ARCH_FLAG { get; set; }
        public string NOTE { get; set; }
        public int CLOSED { get; set; }
        public bool IsSelected { get; set; }
        public string ARTICLE { get; set; }
        public string DepIndex { get; set; }
        public string DepName { get; set; }
#endregion

        #region method
        public override string ToString()
        {
            // Builds gap-separated text columns for list display. An empty SECURITY becomes 16
            // spaces so the later columns keep their place, and a missing END_YEAR shows "  --  ".
            // A null SECURITY is not equal to "" and so adds nothing.
            string str = E_Symbol +" "+Index+"    "+(SECURITY == "" ? "                " : SECURITY) 
                    +"    "+string.Format("{0}   ", YEAR_NUMBER)+(END_YEAR == null ? "  --  " : Convert.ToString(END_YEAR))
                    +"   "+CLASSIF_NAME;
            return str;
        }
#endregion

    }
}
