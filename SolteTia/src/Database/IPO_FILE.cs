/*
 * Describes the stored form of a file the program generates: an IPO_FILE row with its metadata,
 * its bytes in a separate IPO_FILE_CONTENT row reached through FileContent, and any number of
 * IPO_FILE_EDS signature rows in Edses. The computed properties are not mapped to columns. IsXML
 * treats every file type except InnInvDocx and PsoDocx as XML, and DocumentType and
 * DocumentTypeForImage both derive from it.
 */
using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    /// <summary>
    /// Файл, сформированный программой (XML-документы и отчеты .docx)
    /// </summary>
    [Table("IPO_FILES")]
    public class IPO_FILE : BaseAuditableEntityLevel1
    {
        public IPO_FILE()
        {
            // Starts with an empty list, so signatures can be added to a new entity before it is
            // saved without a null check.
            Edses = new List<IPO_FILE_EDS>();
        }

        [Required]
        public string FullFileName { get; set; }
        [Required]
        public IpoFileTypeKind FileType { get; set; }
        public long FileSize { get; set; }
        public string Hash { get; set; }
        public int EdsCount { get; set; }
        [Required]
        public bool IsDeleted { get; set; }

        [Required]
        public virtual IPO_FILE_CONTENT FileContent { get; set; }
        public virtual List<IPO_FILE_EDS> Edses { get; set; }

        /// <summary>XML-документ (иначе - отчет .docx)</summary>
        [NotMapped]
        public bool IsXML => FileType != IpoFileTypeKind.InnInvDocx && FileType != IpoFileTypeKind.PsoDocx;

        /// <summary>Вид документа для отображения</summary>
        [NotMapped]
        public string DocumentType => IsXML ? "XML" : "DOCX";

        /// <summary>Признак значка отчета .docx</summary>
        [NotMapped]
        public bool DocumentTypeForImage => !IsXML;
    }

    /// <summary>
    /// Содержимое файла
    /// </summary>
    [Table("IPO_FILES_CONTENTS")]
    public class IPO_FILE_CONTENT : BaseEntity
    {
        [Required]
        public byte[] Content { get; set; }
    }

    /// <summary>
    /// ЭЦП файла
    /// </summary>
    [Table("IPO_FILES_EDSES")]
    public class IPO_FILE_EDS : BaseAuditableEntityLevel1
    {
        /// <summary>
        /// Raw signature bytes. EdsDate and EdsType are required alongside them, while the owner
        /// and signer fields may stay null.
        /// </summary>
        [Required]
        public byte[] EdsContent { get; set; }
        [Required]
        public DateTime EdsDate { get; set; }
        public string EdsOwner { get; set; }
        [Required]
        public EdsTypeKind EdsType { get; set; }
        public string SignerFIO { get; set; }
        public string SignerPosition { get; set; }
    }
}
