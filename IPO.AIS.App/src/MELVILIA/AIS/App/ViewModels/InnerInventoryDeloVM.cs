using System;
using System.Runtime.CompilerServices;
using SolteTia.Enums;
using SolteTia.Extensions;

namespace MELVILIA.AIS.App.ViewModels
{
    /// <summary>
    /// особая ВьюМодель для отображения дел в акте внутриведомственной описи дела для ПРОВЕРКИ его дальнейших действий
    /// </summary>
    public class InnerInventoryDeloVM : BaseViewModel
    {
        /// <summary>
        /// Copies a snapshot of the case row; later changes to the entity are not reflected, and
        /// DepName and IsSelected are not filled here.
        /// </summary>
        public InnerInventoryDeloVM(SolteTia.Database.DELO_LIST_ITEM delo)
        {
            Id = delo.Id;
            ISN = delo.ISN;
            // ActualInnInv can be null, so the date stays null for a case without an actual
            // internal inventory.
            ActualInnInvDate = delo.ActualInnInv?.CREATE_DATE;
            DeloIndex = delo.NumberIndex;
            DeloTitle = delo.Title;
            StorageType = delo.StoreAttribute;
            StorageTime = delo.StorageTime;
            DeloStatus = delo.Status;
            StatusChangeDate = delo.StatusDate;
            DocsCount = delo.AmountED;
            FilesCount = delo.AmountFile;
            FilesVolume = delo.VolumeED;
            InnInvCreatorName = delo.CreatorFio;
            InnInvCreatorPosition = delo.CreatorPos;
            SignDate = delo.SignDate;
            // True only when an actual internal inventory exists and it has a DOCX report; a
            // missing inventory gives false, not an exception.
            IsInnInvHaveDocx = (delo.ActualInnInv?.DocxReport == null) ? false : true;
            IdInAis = delo.AIS_akIndex;
            // Only the year of the open and close timestamps is kept, for display.
            OpenYear = delo.OpenTs.Year;
            ClosedYear = delo.ClosedTs.Year;
            IdXmlInnInv = delo.IDXmlInInv;
        }
        /// <summary>
        /// ключ дела в нашей БДЕ
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// ключ дела в его БД
        /// </summary>
        public int ISN { get; set; }
        /// <summary>
        /// дата создания актуальной внутренней описи дела
        /// </summary>
        public DateTime? ActualInnInvDate { get; set; }
        /// <summary>
        /// индекс дела на исполнении
        /// </summary>
        public string DeloIndex { get; set; }
        /// <summary>
        /// заголовок дела на исполнении
        /// </summary>
        public string DeloTitle { get; set; }
        /// <summary>
        /// тип хранения дела
        /// </summary>
        public StoreAttributeKind StorageType { get; set; }
        /// <summary>
        /// срок хранения дела в рамках типа (если не "временно")
        /// </summary>
        public int? StorageTime { get; set; }
        /// <summary>
        /// текущий статус дела в БД
        /// </summary>
        public SolteTia.Enums.DeloItemStatusKind DeloStatus { get; set; }
        /// <summary>
        /// дата, зафиксированная в БД, смены статуса дела
        /// </summary>
        public DateTime StatusChangeDate { get; set; }
        /// <summary>
        /// количество документов в деле
        /// </summary>
        public int DocsCount { get; set; }
        /// <summary>
        /// количество файлов в деле
        /// </summary>
        public int FilesCount { get; set; }
        /// <summary>
        /// информационный объём дела
        /// </summary>
        public long FilesVolume { get; set; }
        /// <summary>
        /// ФИО пользователя, составившего внутреннюю опись дела, при помощи данного АИС «Комплектование ЭА»
        /// </summary>
        public string InnInvCreatorName { get; set; }
        /// <summary>
        /// должность пользователя, составившего внутреннюю опись дела, при помощи данного АИС «Комплектование ЭА»
        /// </summary>
        public string InnInvCreatorPosition { get; set; }
        /// <summary>
        /// момент подписи при помощи данного АИС «Комплектование ЭА»
        /// </summary>
        public DateTime? SignDate { get; set; }
        /// <summary>
        /// наличие у актуальной внутренней описи дела отчёта в формате DOCX
        /// </summary>
        public bool IsInnInvHaveDocx { get; set; }
        /// <summary>
        /// идентификатор в нашем АИСе
        /// </summary>
        public string IdInAis { get; set; }
        /// <summary>
        /// год открытия дела
        /// </summary>
        public int OpenYear { get; set; }
        /// <summary>
        /// год закрытия дела
        /// </summary>
        public int ClosedYear { get; set; }
        /// <summary>
        /// Код подразделения, закрывшего дело
        /// </summary>
        public string DepName { get; set; }
        /// <summary>
        /// привязка к XML-документам (пакеты и описи)
        /// </summary>
        public int? IdXmlInnInv { get; set; }
        /// <summary>
        /// выбранный элемент
        /// </summary>
        public bool IsSelected { get; set; }
        /// <summary>
        /// для отображения в списках
        /// </summary>
        public string StorageString => StorageType.GetStorageCodeV2();
    }
}
