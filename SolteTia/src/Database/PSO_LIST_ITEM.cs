using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    /// <summary>
    /// ПСО (опись дел, передаваемых в архив)
    /// </summary>
    [Table("PSO_LIST")]
    public class PSO_LIST_ITEM : BASE_PSO, INumberIndex
    {
        public PSO_LIST_ITEM()
        {
            Delos = new List<DELO_LIST_ITEM>();
            ActualXmls = new List<PSO_XML_ITEM>();
            StatusDate = DateTime.Now;
        }

        [Required]
        [StringLength(500)]
        public string Title { get; set; }
        [Required]
        public int Year { get; set; }
        [Required]
        public string NumberIndex { get; set; }
        [StringLength(500)]
        public string InDescription { get; set; }
        [Required]
        public StoreAttributeKind StoreAttribute { get; set; }
        [Required]
        public int BeginDeloNumber { get; set; }
        public int? EndDeloNumber { get; set; }
        public int PSOCount { get; set; }

        public string SostavilFIO { get; set; }
        public string SostavilPos { get; set; }
        public DateTime? SostavilEdsDat { get; set; }
        public string UtverdilFIO { get; set; }
        public string UtverdilPos { get; set; }
        public DateTime? UtverdilEdsDat { get; set; }

        [Required]
        public PsoStatusKind Status { get; set; }
        [Required]
        public DateTime StatusDate { get; set; }
        [Required]
        public bool IsDeleted { get; set; }
        public string Note { get; set; }

        /// <summary>Идентификатор описи в АИС</summary>
        public string AIS_invIndex { get; set; }
        /// <summary>Заявка на отправку</summary>
        public Guid? RequestId { get; set; }
        public int SentProgressTotal { get; set; }
        public int SentProgressValue { get; set; }

        [InverseProperty(nameof(DELO_LIST_ITEM.Pso))]
        public virtual List<DELO_LIST_ITEM> Delos { get; set; }

        /// <summary>Актуальный XML-документ ПСО</summary>
        public virtual PSO_XML_ITEM ActualXml { get; set; }

        /// <summary>Все XML-документы ПСО</summary>
        public virtual List<PSO_XML_ITEM> ActualXmls { get; set; }

        /// <summary>
        /// Номер последнего дела: номер первого плюс число дел минус один; без дел - null
        /// </summary>
        public void CalculateEndNumber()
        {
            EndDeloNumber = Delos == null || Delos.Count == 0 ? (int?)null : BeginDeloNumber + Delos.Count - 1;
        }

        /// <summary>
        /// Делает XML-документ актуальным и добавляет его в список XML-документов ПСО
        /// </summary>
        public void SetActualPsoXml(PSO_XML_ITEM psoXml)
        {
            ActualXml = psoXml;
            if (psoXml != null && !ActualXmls.Contains(psoXml))
                ActualXmls.Add(psoXml);
        }

        /// <summary>
        /// Добавляет строку к примечанию
        /// </summary>
        public void AppendNote(string note)
        {
            if (string.IsNullOrEmpty(note))
                return;
            Note = string.IsNullOrEmpty(Note) ? note : Note + Environment.NewLine + note;
        }

        public void SetStatus(PsoStatusKind status)
        {
            Status = status;
            StatusDate = DateTime.Now;
        }

        /// <summary>
        /// ПСО защищена от изменений, пока она передается в АИС; прерванная отправка и отклоненная опись снимают защиту
        /// (вместе с актуальным XML-документом)
        /// </summary>
        public void UpdateIsProtected(SetProtectedKind kind)
        {
            IsProtected = kind == SetProtectedKind.ПередОтправкой;
            if (ActualXml != null)
                ActualXml.IsProtected = IsProtected;
        }
    }
}
