/*
 * Entity for the metadata record of one document in an inner inventory, stored in table DOC_XML.
 * It links to its files, languages, class and type directory entries, its inventory and the
 * generated IPO_FILE. The constructor creates the file and language lists and stamps the required
 * CreateTs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    /// <summary>
    /// XML-документ (метаданные) документа внутренней описи
    /// </summary>
    [Table("DOC_XML")]
    public class DOC_XML_ITEM : BaseEntity
    {
        public DOC_XML_ITEM()
        {
            // Empty lists let a new record receive files and languages before it is saved.
            DocFiles = new List<DOC_FILE>();
            DocLang = new List<DOC_LANGUAGE>();
            CreateTs = DateTime.Now;
        }

        /// <summary>ISN РК документа в СЭД</summary>
        [Required]
        public int SedIsn { get; set; }
        /// <summary>Вид РК (входящий, исходящий, ...)</summary>
        public int DocKind { get; set; }
        [Required]
        public string Title { get; set; }
        public string IdentificationCode { get; set; }
        public string OwnerName { get; set; }
        public string Keywords { get; set; }
        public string Note { get; set; }
        public string NoteED { get; set; }
        /// <summary>Порядковый номер документа в деле</summary>
        public int NumberInKeeping { get; set; }
        public DateTime SourceApproveTs { get; set; }
        [Required]
        public DateTime CreateTs { get; set; }
        public bool HasRkk { get; set; }
        public bool NeedSanction { get; set; }
        /// <summary>
        /// These are stored values and are not computed from DocFiles here.
        /// </summary>
        public int FileCount { get; set; }
        public long VolumeFileDocument { get; set; }
        public string HashED { get; set; }
        public string HashEDMetadata { get; set; }

        /// <summary>
        /// References to rows of the DOC_CLASS_CL and DOC_TYPE_CL directories.
        /// </summary>
        public virtual DOC_CLASS_CL_ITEM ClassDoc { get; set; }
        public virtual DOC_TYPE_CL_ITEM ObjectType { get; set; }
        public virtual List<DOC_FILE> DocFiles { get; set; }
        public virtual List<DOC_LANGUAGE> DocLang { get; set; }
        /// <summary>
        /// Inverse side of INNINV_XML_ITEM.DocXmls, which names this property in its
        /// InverseProperty attribute.
        /// </summary>
        public virtual INNINV_XML_ITEM LinkedInnInvXml { get; set; }
        public virtual IPO_FILE GeneratedIpoFile { get; set; }
    }
}
