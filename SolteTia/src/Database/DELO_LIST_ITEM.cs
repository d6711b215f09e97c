/*
 * Entity Framework entity for a case file taken from the records system, stored in table
 * DELO_LIST. It holds the case's storage terms, dates, document counts and status, plus links to
 * its Pso, its inner inventories and its XML documents. The constructor creates empty collections
 * and stamps StatusDate, so a new object is usable before saving. SetActualDeloXml keeps DeloXml
 * and DeloXmls consistent. SetStatus updates the status and its time and can pass the status on to
 * the actual XML through DELO_XML_ITEM.SetStatus.
 */
using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    /// <summary>
    /// Дело, подготовленное из СЭД "Дело"
    /// </summary>
    [Table("DELO_LIST")]
    public class DELO_LIST_ITEM : BaseAuditableEntityLevel2, IProtected, INumberIndex
    {
        public DELO_LIST_ITEM()
        {
            LinkedInnInvXml = new List<INNINV_XML_ITEM>();
            DeloXmls = new List<DELO_XML_ITEM>();
            // StatusDate is required, so a new case gets the creation time until SetStatus changes
            // it.
            StatusDate = DateTime.Now;
        }

        /// <summary>ISN дела в СЭД</summary>
        [Required]
        public int ISN { get; set; }
        public string DUE { get; set; }
        [Required]
        public string NumberIndex { get; set; }
        [Required]
        public string Title { get; set; }
        public string Description { get; set; }
        public string Note { get; set; }
        public string Security { get; set; }
        public string SubdivisionCode { get; set; }
        public string CreatorFio { get; set; }
        public string CreatorPos { get; set; }

        [Required]
        public StoreAttributeKind StoreAttribute { get; set; }
        public int? StorageTime { get; set; }
        public string StorageArticle { get; set; }
        public string StorageComment { get; set; }
        [Required]
        public bool EPK { get; set; }

        public DateTime OpenTs { get; set; }
        public DateTime ClosedTs { get; set; }
        public DateTime? BeginAkDocsTs { get; set; }
        public DateTime? EndAkDocsTs { get; set; }
        public DateTime? SignDate { get; set; }

        public int AmountED { get; set; }
        public int AmountFile { get; set; }
        public long VolumeED { get; set; }
        public int RkkCount { get; set; }
        public int InInvCount { get; set; }
        public int XmlDeloCount { get; set; }
        /// <summary>
        /// Foreign key behind ActualInnInv; null means no actual inner inventory is set.
        /// </summary>
        public int? IDXmlInInv { get; set; }
        /// <summary>Порядковый номер дела в ПСО</summary>
        public int? IndexInInventory { get; set; }

        /// <summary>Идентификатор дела в АИС</summary>
        public string AIS_akIndex { get; set; }

        [Required]
        public DeloItemStatusKind Status { get; set; }
        [Required]
        public DateTime StatusDate { get; set; }
        [Required]
        public bool IsDeleted { get; set; }
        [Required]
        public bool IsProtected { get; set; }

        /// <summary>
        /// When the referenced PSO_LIST_ITEM is deleted, IPOContext.SaveChanges sets
        /// DELO_LIST.Pso_Id to NULL for the affected cases.
        /// </summary>
        public virtual PSO_LIST_ITEM Pso { get; set; }

        /// <summary>Актуальная внутренняя опись</summary>
        [ForeignKey(nameof(IDXmlInInv))]
        public virtual INNINV_XML_ITEM ActualInnInv { get; set; }

        /// <summary>Все внутренние описи дела</summary>
        [InverseProperty(nameof(INNINV_XML_ITEM.DELO_LIST_ITEM))]
        public virtual List<INNINV_XML_ITEM> LinkedInnInvXml { get; set; }

        /// <summary>Актуальный XML-документ дела</summary>
        public virtual DELO_XML_ITEM DeloXml { get; set; }

        /// <summary>Все XML-документы дела</summary>
        public virtual List<DELO_XML_ITEM> DeloXmls { get; set; }

        /// <summary>XML актуальной внутренней описи дела (документы и их языки)</summary>
        [NotMapped]
        public INNINV_XML_ITEM CurrentActualXml => ActualInnInv;

        /// <summary>
        /// Делает XML-документ актуальным и добавляет его в список XML-документов дела
        /// </summary>
        public void SetActualDeloXml(DELO_XML_ITEM deloXml)
        {
            // The actual XML is replaced even by null. Only a non-null document that Contains does
            // not find is appended, so repeated calls with the same object add nothing to the
            // list.
            DeloXml = deloXml;
            if (deloXml != null && !DeloXmls.Contains(deloXml))
                DeloXmls.Add(deloXml);
        }

        /// <summary>
        /// Устанавливает статус дела (и, если задано, его актуального XML-документа)
        /// </summary>
        public void SetStatus(DeloItemStatusKind status, bool withDeloXml)
        {
            // StatusDate is refreshed on every call, even when the status stays the same.
            Status = status;
            StatusDate = DateTime.Now;
            // The XML document receives the status only when withDeloXml is true and an actual XML
            // is set; otherwise only the case changes.
            if (withDeloXml && DeloXml != null)
                DeloXml.SetStatus(status);
        }
    }
}
