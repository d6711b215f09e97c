/*
 * Mutable row model for one PSO, loaded by a single call to Fill, with computed strings for
 * display. Fill assigns every stored property except IsSelected, so the same instance can be
 * refilled without losing its selection. The display strings are computed on each read from the
 * stored values. No setter raises change notification.
 */
using System;
using MELVILIA.AIS.App.Properties;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.Extensions;
using EdExtensions;

namespace MELVILIA.AIS.App.ViewModels
{
    public sealed class PsoViewModel : BaseViewModel
    {
        /// <summary>
        /// Parameters map by position, and many are same-typed strings, ints and dates, so callers
        /// must keep this order exactly. packetOnSentFail goes to Note, and sentValue and sentTotal
        /// go to SentProgressValue and SentProgressTotal.
        /// </summary>
        public void Fill(int id, bool isDeleted, string number, string title, StoreAttributeKind storeAttribute, RequestStatus? requestStatus, PsoStatusKind status, DateTime statusDate, int delosCount, int numFrom, int? numTo, bool hasXml, bool hasEds, string indexFromAis, Guid? requestId, string sostavilFIO, string sostavilPos, DateTime? sostavilEdsDat, string utverdilFIO, string utverdilPos, DateTime? utverdilEdsDat, bool logicalyDeleted, bool isProtected, int sentValue, int sentTotal, string packetOnSentFail, string depDue, string depName, int year)
        {
            Id = id;
            IsDeleted = isDeleted;
            Number = number;
            Title = title;
            StoreAttribute = storeAttribute;
            RequestStatus = requestStatus;
            Status = status;
            StatusDate = statusDate;
            DelosCount = delosCount;
            NumFrom = numFrom;
            NumTo = numTo;
            HasXml = hasXml;
            HasEds = hasEds;
            IndexFromAis = indexFromAis;
            RequestId = requestId;
            SostavilFIO = sostavilFIO;
            SostavilPos = sostavilPos;
            SostavilEdsDat = sostavilEdsDat;
            UtverdilFIO = utverdilFIO;
            UtverdilPos = utverdilPos;
            UtverdilEdsDat = utverdilEdsDat;
            LogicalyDeleted = logicalyDeleted;
            IsProtected = isProtected;
            SentProgressValue = sentValue;
            SentProgressTotal = sentTotal;
            // An empty failure text becomes null, so Note is either null or holds real text.
            Note = string.IsNullOrEmpty(packetOnSentFail) ? null : packetOnSentFail;
            DepDue = depDue;
            DepName = depName;
            Year = year;
        }

        public int Id { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsProtected { get; set; }
        public string Number { get; set; }
        public string Title { get; set; }

        public StoreAttributeKind StoreAttribute { get; set; }
        public string StoreAttributeName => StoreAttribute.GetDescription();
        /// <summary>
        /// Both values are computed on each read from StoreAttribute, so they follow any later
        /// change to it.
        /// </summary>
        public string StoreAttributeCode => StoreAttribute.GetStorageCodeV2();
        public RequestStatus? RequestStatus { get; set; }
        
        public PsoStatusKind Status { get; set; }
        public string StatusStr => Status.GetDescription();
        public DateTime StatusDate { get; set; }
        public int DelosCount { get; set; }
        /// <summary>
        /// Zero shows as an empty cell instead of "0"; for example, 5 gives "5".
        /// </summary>
        public string DelosCountStr => DelosCount == 0 ? "" : DelosCount.ToString();
        public int NumFrom { get; set; }
        public int? NumTo { get; set; }
        public bool HasXml { get; set; }
        public bool HasEds { get; set; }
        /// <summary>
        /// Each flag shows as "+" when set and as an empty string otherwise.
        /// </summary>
        public string HasXmlStr => HasXml ? "+" : "";
        public string HasEdsStr => HasEds ? "+" : "";
        public string IndexFromAis { get; set; }
        public Guid? RequestId { get; set; }
        public string SostavilFIO { get; set; }
        public string SostavilPos { get; set; }
        public DateTime? SostavilEdsDat { get; set; }
        public string UtverdilFIO { get; set; }
        public string UtverdilPos { get; set; }
        public DateTime? UtverdilEdsDat { get; set; }
        public bool LogicalyDeleted { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Fill never touches IsSelected, so it keeps its value across refills and starts as false.
        /// </summary>
        public bool IsSelected { get; set; }
        public string DepDue { get; set; }
        public string DepName { get; set; }
        public int Year { get; set; }

        public override string ToString()
        {
            // For example, Number "3" and Title "Archive" give "3 - Archive"; a null part is
            // concatenated as an empty string.
            return Number + " - " + Title;
        }

        public int SentProgressValue { get; set; } = 0;
        /// <summary>
        /// Before Fill the progress reads 0 of 1. Fill copies sentTotal unchanged, so a total of 0
        /// can still arrive.
        /// </summary>
        public int SentProgressTotal { get; set; } = 1;
    }

}
