/*
 * Maps settings and service tables to the database: web service parameters, the database version
 * pair, licence data, a user's saved inner-inventory options and delivery plan rows. Only AIS_ITEM
 * adds computed logic, splitting its semicolon list of signature kinds into an array.
 * DELIVERY_PLAN_ITEM links one document of a PSO to its XML item and, once sent, to the sent
 * package.
 */
using SolteTia.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    /// <summary>
    /// Параметры взаимодействия с АИС
    /// </summary>
    [Table("AIS_ITEMS")]
    public class AIS_ITEM : BaseAuditableEntityLevel1
    {
        public string URL_WebService { get; set; }
        /// <summary>Число документов в пакете</summary>
        public int Package_Size { get; set; }
        public bool IsLimit { get; set; }
        public int Plan_FileCount { get; set; }
        public int Plan_FileSize { get; set; }
        public int IPO_FileCount { get; set; }
        public decimal IPO_FileSize { get; set; }
        /// <summary>Виды подписей, передаваемых в пакете ЭО, через ";"</summary>
        public string SignsKindsToSendInEoPackage { get; set; }

        /// <summary>
        /// Not stored in the database. A null value gives an empty array and empty entries are
        /// dropped, so "a;;b;" yields two items, "a" and "b". Spaces are not trimmed, so "a; b"
        /// keeps " b" with its leading space.
        /// </summary>
        [NotMapped]
        public string[] SignsKindsToSendInEoPackageArray =>
            (SignsKindsToSendInEoPackage ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Версия базы данных
    /// </summary>
    [Table("AIS_OWNERS")]
    public class AIS_OWNER : BaseEntity
    {
        /// <summary>
        /// The version is kept as two separate integer parts in the AIS_OWNERS table.
        /// </summary>
        public int MajorVer { get; set; }
        public int MinorVer { get; set; }
    }

    /// <summary>
    /// Лицензия
    /// </summary>
    [Table("LICENCE_ITEMS")]
    public class LICENSE_ITEM : BaseEntity
    {
        public string OrgName { get; set; }
        public string UNP { get; set; }
        public string UNPF { get; set; }
        public int MaxUsersCount { get; set; }
        public DateTime EndDate { get; set; }
        public string KeyValue { get; set; }
    }

    /// <summary>
    /// Сохраненные параметры формирования внутренних описей
    /// </summary>
    [Table("INNINV_PARAMS")]
    public class INNINV_PARAM : BaseAuditableEntityLevel2
    {
        /// <summary>
        /// The saved parameters belong to the user with this id.
        /// </summary>
        [Required]
        public int UserId { get; set; }
        public int FlagNumInKeep { get; set; }
        public int FlagDocFiles { get; set; }
        public int FlagDocType { get; set; }
        public int FlagDocClass { get; set; }
        public int FlagDocLanguage { get; set; }
        public int FlagLongNames { get; set; }
        public bool FlagOnlyPDF { get; set; }
        public bool FlagNote { get; set; }
        public bool FlagInInvDocx { get; set; }
        public bool FlagCreatorPKC { get; set; }
        public IsHaveAtributeOperationKind FlagEDS { get; set; }
        public string TypeCode { get; set; }
        public string ClassCode { get; set; }
        public string LangStrCode { get; set; }
        public string CreatorFIO { get; set; }
        public string CreatorPosition { get; set; }
        public string CreatorCertSerial { get; set; }
        public string SavedCertName { get; set; }
    }

    /// <summary>
    /// План передачи: документ ПСО и пакет, в котором он отправлен
    /// </summary>
    [Table("DELIVERY_PLAN")]
    public class DELIVERY_PLAN_ITEM : BaseEntity
    {
        [Required]
        public int PsoId { get; set; }
        public string PacketIdPSO { get; set; }
        /// <summary>
        /// PsoId and DeloId are required plain ids with no navigation properties, unlike DocXml and
        /// SentPackage below.
        /// </summary>
        [Required]
        public int DeloId { get; set; }
        /// <summary>Порядковый номер документа в ПСО</summary>
        public int NumberInPSO { get; set; }
        public int NumberInKeeping { get; set; }
        /// <summary>
        /// Stored as long, so document volumes above the int range fit.
        /// </summary>
        public long VolumeFileDocument { get; set; }

        public virtual DOC_XML_ITEM DocXml { get; set; }
        /// <summary>Пакет, в котором документ отправлен (null - еще не отправлен)</summary>
        public virtual WEB_SENT_PACKAGE SentPackage { get; set; }
    }
}
