/*
 * Flattens a DELO_LIST_ITEM entity and its optional related inner inventory and XML records into
 * one row for display. The constructor copies every value once. All properties except DepName and
 * IsSelected are set from the entity. The properties are plain auto-properties, so assigning them
 * after construction raises no change notification from these setters.
 */
using System;
using EdWpfPack;
using SolteTia.Database;
using SolteTia.Enums;

namespace SolteTia
{
    public  class InnerInventoryDeloVM : EdBaseViewModel
    {

         public InnerInventoryDeloVM(DELO_LIST_ITEM delo)
        {
            Id = delo.Id;
            ISN = delo.ISN;
            // ActualInnInv may be absent. The null-conditional operator then leaves
            // ActualInnInvDate null instead of throwing.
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
            // Is false both when there is no actual inner inventory and when one exists without a
            // DocxReport.
            IsInnInvHaveDocx = delo.ActualInnInv?.DocxReport!=null;
            IdInAis = delo.AIS_akIndex;
            // Only the year part of the open and close timestamps is kept.
            OpenYear = delo.OpenTs.Year;
            ClosedYear = delo.ClosedTs.Year;
            IsDeleted = delo.IsDeleted;
            IdXmlInnInv = delo.IDXmlInInv;
            // Null when the case has no related XML record.
            DeloXmlId = delo.DeloXml?.Id;
        }



        public int Id
        { get; set;
        }

        public int ISN
        { get; set;
        }

        public DateTime? ActualInnInvDate
        {
            get; set;
        }

        public string DeloIndex
        {
            get; set;
        }

        public string DeloTitle
        {
            get; set;
        }


        public StoreAttributeKind StorageType
        {
            get; set;
        }

        public string StorageString
        {
            // Computed from StorageType on every read and has no setter, so it changes only when
            // StorageType does.
            get => StorageType.GetStorageCodeV2();
        }

        public int? StorageTime
        {
            get; set;
        }

        public DeloItemStatusKind DeloStatus
        {
            get; set;
        }

        public DateTime StatusChangeDate
        {
            get; set;
        }

        public int DocsCount
        {
            get; set;
        }

        public int FilesCount
        {
            get; set;
        }

        public long FilesVolume
        {
            get; set;
        }

        public string InnInvCreatorName
        {
            get; set;
        }

        public string InnInvCreatorPosition
        {
            get; set;
        }

        public DateTime? SignDate
        {
            get; set;
        }

        public bool IsInnInvHaveDocx
        {
            get; set;
        }
        public string IdInAis
        {
            get; set;
        }
        public int OpenYear
        {
            get; set;
        }

        public int ClosedYear
        {
            get; set;
        }

        /// <summary>
        /// Not set by the constructor, so it stays null until assigned elsewhere.
        /// </summary>
        public string DepName
        {
            get; set;
        }

        public bool IsDeleted
        {
            get; set;
        }

        public int? IdXmlInnInv { get; set; }
        public int? DeloXmlId { get; set; }
        /// <summary>
        /// Starts false for every new row, because the constructor does not set it.
        /// </summary>
        public bool IsSelected
        { get; set; }
    }
}
