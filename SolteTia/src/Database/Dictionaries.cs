/*
 * Entities for the document directories kept in the program's database: document types, classes
 * and languages. DOC_LANGUAGE adds a link between a language code and an inner-inventory record.
 * The three directory entities share one shape: a required code and name, a note, an ExistInSED
 * value and an IsDeleted mark. The language directory also has Code_Num.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    /// <summary>
    /// Язык документа (связь документа с кодом языка)
    /// </summary>
    [Table("DOC_LANGUAGES")]
    public class DOC_LANGUAGE : BaseEntity
    {
        /// <summary>
        /// Required, so Entity Framework validation rejects a language link whose code is null or
        /// empty.
        /// </summary>
        [Required]
        public string Code { get; set; }
        public int IDInnInv { get; set; }
    }

    /// <summary>
    /// Справочник "Виды документов"
    /// </summary>
    [Table("DOC_TYPE_CL")]
    public class DOC_TYPE_CL_ITEM : BaseEntity
    {
        [Required]
        public string Code { get; set; }
        [Required]
        public string Name { get; set; }
        public string Note { get; set; }
        public int ExistInSED { get; set; }
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// Справочник "Классы документов"
    /// </summary>
    [Table("DOC_CLASS_CL")]
    public class DOC_CLASS_CL_ITEM : BaseEntity
    {
        [Required]
        public string Code { get; set; }
        [Required]
        public string Name { get; set; }
        public string Note { get; set; }
        public int ExistInSED { get; set; }
        public bool IsDeleted { get; set; }
    }

    /// <summary>
    /// Справочник "Языки документов"
    /// </summary>
    [Table("DOC_LANGUAGE_CL")]
    public class DOC_LANGUAGE_CL_ITEM : BaseEntity
    {
        [Required]
        public string Code { get; set; }
        /// <summary>
        /// Optional second code, in addition to the required Code.
        /// </summary>
        public string Code_Num { get; set; }
        [Required]
        public string Name { get; set; }
        public string Note { get; set; }
        public int ExistInSED { get; set; }
        public bool IsDeleted { get; set; }
    }
}
