/*
 * Entity for a case's inner inventory, stored in table INNINV_XML. It holds document counts, the
 * date range, the creator and signing date, the owning case and the documents it lists. It also
 * points to two IPO_FILE outputs: the XML document and the .docx report. The constructor creates
 * the document list so that items can be added before saving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    /// <summary>
    /// Внутренняя опись дела (XML и отчет .docx)
    /// </summary>
    [Table("INNINV_XML")]
    public class INNINV_XML_ITEM : BaseAuditableEntityLevel2, IProtected
    {
        public INNINV_XML_ITEM()
        {
            DocXmls = new List<DOC_XML_ITEM>();
        }

        /// <summary>ISN дела в СЭД</summary>
        [Required]
        public int IsnDeloSed { get; set; }
        /// <summary>Порядковый номер описи в деле</summary>
        [Required]
        public int IndexInDelo { get; set; }
        /// <summary>
        /// Plain integer; it is not declared as a foreign key here.
        /// </summary>
        public int IdXmlDelo { get; set; }

        public int CountDoc { get; set; }
        public int CountFile { get; set; }
        public long CountVolumeDoc { get; set; }
        public DateTime? BeginAkDocsTs { get; set; }
        public DateTime? EndAkDocsTs { get; set; }

        public string CreatorFio { get; set; }
        public string CreatorPos { get; set; }
        public DateTime? SignDate { get; set; }

        [Required]
        public bool IsDeleted { get; set; }
        [Required]
        public bool IsProtected { get; set; }

        /// <summary>
        /// Nullable foreign key named by the ForeignKey attribute, so an inventory can exist
        /// without a case.
        /// </summary>
        public int? DELO_LIST_ITEMID { get; set; }
        [ForeignKey(nameof(DELO_LIST_ITEMID))]
        public virtual DELO_LIST_ITEM DELO_LIST_ITEM { get; set; }

        /// <summary>
        /// Pairs with DOC_XML_ITEM.LinkedInnInvXml, so the documents in this list are those whose
        /// LinkedInnInvXml points to this inventory.
        /// </summary>
        [InverseProperty(nameof(DOC_XML_ITEM.LinkedInnInvXml))]
        public virtual List<DOC_XML_ITEM> DocXmls { get; set; }

        /// <summary>XML-документ описи</summary>
        public virtual IPO_FILE GeneratedIpoFile { get; set; }
        /// <summary>Опись в формате .docx</summary>
        public virtual IPO_FILE DocxReport { get; set; }
    }
}
