/*
 * Entity for the XML document built for one case within a PSO_XML_ITEM, stored in table DELO_XML.
 * FillBy copies the case's identifiers, storage terms, dates and counts from a DELO_LIST_ITEM. It
 * adds the fund number and position that the caller passes, then links the XML to the PSO XML and
 * to the case's actual inner inventory. SetStatus is what DELO_LIST_ITEM.SetStatus calls to keep
 * both statuses in step.
 */
using SolteTia.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    /// <summary>
    /// XML-документ дела, сформированный для ПСО
    /// </summary>
    [Table("DELO_XML")]
    public class DELO_XML_ITEM : BaseAuditableEntityLevel1, INumberIndex
    {
        public DELO_XML_ITEM()
        {
            // StatusDate is required, so a new document gets the creation time until SetStatus
            // runs.
            StatusDate = DateTime.Now;
        }

        [Required]
        public int SedIsn { get; set; }
        [Required]
        public string NumberIndex { get; set; }
        [Required]
        public string Title { get; set; }
        public string Description { get; set; }
        public string Note { get; set; }
        public string SubdivisionCode { get; set; }
        [Required]
        public int FundNumber { get; set; }
        /// <summary>Порядковый номер XML-документа в ПСО</summary>
        [Required]
        public int NumberKeeping { get; set; }
        public int IndexInInventory { get; set; }

        [Required]
        public StoreAttributeKind StoreAttribute { get; set; }
        public int? StorageTime { get; set; }
        public string StorageArticle { get; set; }
        public string StorageComment { get; set; }
        [Required]
        public bool EPK { get; set; }

        public DateTime OpenTs { get; set; }
        public DateTime ClosedTs { get; set; }
        /// <summary>
        /// Unlike the case's nullable dates, these are non-nullable here; FillBy substitutes the
        /// current time when the case has none.
        /// </summary>
        public DateTime BeginAkDocsTs { get; set; }
        public DateTime EndAkDocsTs { get; set; }

        public int AmountED { get; set; }
        public int AmountFile { get; set; }
        public long VolumeED { get; set; }
        public int RkkCount { get; set; }

        public string AIS_akIndex { get; set; }
        public bool DeloRestore { get; set; }
        public bool InInvRestore { get; set; }

        [Required]
        public DeloItemStatusKind Status { get; set; }
        [Required]
        public DateTime StatusDate { get; set; }
        [Required]
        public bool IsDeleted { get; set; }

        public virtual PSO_XML_ITEM PsoXml { get; set; }
        public virtual INNINV_XML_ITEM XmlInInv { get; set; }
        public virtual IPO_FILE AssociatedIpoFile { get; set; }

        /// <summary>
        /// Заполняет XML-документ сведениями дела и связывает его с актуальной внутренней описью дела
        /// </summary>
        public void FillBy(DELO_LIST_ITEM delo, int fundNumber, int numberXmlInPso, PSO_XML_ITEM psoXml)
        {
            SedIsn = delo.ISN;
            NumberIndex = delo.NumberIndex;
            Title = delo.Title;
            Description = delo.Description;
            SubdivisionCode = delo.SubdivisionCode;
            FundNumber = fundNumber;
            // The position comes from the caller, not from the case, so the caller sets the order
            // of XML documents within the PSO.
            NumberKeeping = numberXmlInPso;
            // This property is not nullable, so a case without a position in the inventory gets 0.
            IndexInInventory = delo.IndexInInventory ?? 0;
            StoreAttribute = delo.StoreAttribute;
            StorageTime = delo.StorageTime;
            StorageArticle = delo.StorageArticle;
            StorageComment = delo.StorageComment;
            EPK = delo.EPK;
            OpenTs = delo.OpenTs;
            ClosedTs = delo.ClosedTs;
            // A missing date falls back to the moment FillBy runs. For example, a case with
            // BeginAkDocsTs null, filled at 10:00, gets 10:00 as its begin date.
            BeginAkDocsTs = delo.BeginAkDocsTs ?? DateTime.Now;
            EndAkDocsTs = delo.EndAkDocsTs ?? DateTime.Now;
            AmountED = delo.AmountED;
            AmountFile = delo.AmountFile;
            VolumeED = delo.VolumeED;
            RkkCount = delo.RkkCount;
            AIS_akIndex = delo.AIS_akIndex;
            PsoXml = psoXml;
            // The link is copied at fill time, so a later change of the case's ActualInnInv does
            // not update this XML.
            XmlInInv = delo.ActualInnInv;
        }

        public void SetStatus(DeloItemStatusKind status)
        {
            Status = status;
            StatusDate = DateTime.Now;
        }
    }
}
