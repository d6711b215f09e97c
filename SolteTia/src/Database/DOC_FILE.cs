using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    /// <summary>
    /// Файл документа (или файл подписи), скопированный из РК СЭД
    /// </summary>
    [Table("DOC_FILES")]
    public class DOC_FILE : BaseEntity
    {
        public DOC_FILE()
        {
            Edses = new List<DOC_FILE_EDS>();
            CreateTs = DateTime.Now;
        }

        /// <summary>ISN файла в СЭД</summary>
        [Required]
        public int SedIsn { get; set; }
        [Required]
        public string Name { get; set; }
        public string LocalPath { get; set; }
        public string Encoding { get; set; }
        [Required]
        public DocFileKind FileKind { get; set; }
        public long Volume { get; set; }
        public string HashCode { get; set; }
        /// <summary>Порядковый номер хэша в документе</summary>
        public int DocumentHashNumber { get; set; }
        public int EDSCount { get; set; }
        [Required]
        public DateTime CreateTs { get; set; }

        public virtual List<DOC_FILE_EDS> Edses { get; set; }
    }

    /// <summary>
    /// ЭЦП файла документа в СЭД
    /// </summary>
    [Table("DOC_FILES_EDS")]
    public class DOC_FILE_EDS : BaseEntity
    {
        public DOC_FILE_EDS()
        {
            CreateTs = DateTime.Now;
        }

        [Required]
        public int FileIsn { get; set; }
        [Required]
        public int FileEdsIsn { get; set; }
        /// <summary>Вид подписи (наименование из справочника СЭД)</summary>
        public string SignKind { get; set; }
        [Required]
        public DateTime CreateTs { get; set; }
    }
}
