using SolteTia.Constants;
using SolteTia.WebService.IntegraService;
using System;
using System.ComponentModel.DataAnnotations;

namespace SolteTia.Database
{
    /// <summary>
    /// Сущность с целочисленным ключом и уведомлением об изменении свойств
    /// </summary>
    public abstract class BaseEntity : EFBaseNotifyPropertyChangedInstance, IBaseEntity
    {
        [Key]
        public int Id { get; set; }
    }

    /// <summary>
    /// Сущность с датой и автором создания (заполняются при создании объекта)
    /// </summary>
    public abstract class BaseAuditableEntityLevel1 : BaseEntity
    {
        protected BaseAuditableEntityLevel1()
        {
            CREATE_DATE = DateTime.Now;
            CREATE_WHO = AppVariables.CurrentUserId;
        }

        [Required]
        public DateTime CREATE_DATE { get; set; }

        [Required]
        public int CREATE_WHO { get; set; }
    }

    /// <summary>
    /// Сущность с датой и автором создания и последнего изменения
    /// </summary>
    public abstract class BaseAuditableEntityLevel2 : BaseAuditableEntityLevel1
    {
        protected BaseAuditableEntityLevel2()
        {
            CHANGE_DATE = CREATE_DATE;
            CHANGE_WHO = CREATE_WHO;
        }

        [Required]
        public DateTime CHANGE_DATE { get; set; }

        [Required]
        public int CHANGE_WHO { get; set; }
    }

    /// <summary>
    /// Общая часть отправленных и полученных пакетов АИС
    /// </summary>
    public abstract class Base_WEB_PACKAGE : BaseAuditableEntityLevel1
    {
        [Required]
        public Guid PacketId { get; set; }

        [Required]
        public PackageType PackType { get; set; }

        [Required]
        public DateTime DateOfTransmission { get; set; }

        public virtual WEB_PACKAGE_CONTENT PackageBody { get; set; }
    }

    /// <summary>
    /// Общая часть ПСО и XML-документа ПСО: подразделение, ЭПК, сдал/принял
    /// </summary>
    public abstract class BASE_PSO : BaseAuditableEntityLevel2, IProtected
    {
        [Required]
        public bool IsProtected { get; set; }

        public string DepDue { get; set; }
        public string DepName { get; set; }

        /// <summary>Согласовано ЭПК</summary>
        [Required]
        public bool EPK { get; set; }
        public string EK_Number { get; set; }
        public DateTime? EK_Date { get; set; }
        public string EK_Department { get; set; }

        public string Send_FIO { get; set; }
        public string Send_Post { get; set; }
        public DateTime? Send_Date { get; set; }
        public int? Send_DeloCount { get; set; }

        public string Accept_FIO { get; set; }
        public string Accept_Post { get; set; }
        public DateTime? Accept_Date { get; set; }
        public int? Accept_DeloCount { get; set; }
    }
}
