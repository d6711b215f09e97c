/*
 * Holds one document-list row. An instance is created empty and then filled by a single `Fill`
 * call with all stored values. Several read-only properties (`StatusStr`, `DelosCountStr`,
 * `HasXmlStr`, `HasEdsStr`) turn the stored values into display text on each read. All settable
 * properties are plain auto-properties, so changing them raises no change notification from this
 * class.
 */
using System;
using SolteTia.Enums;

namespace SolteTia
{
    public sealed class PsoViewModel : EdWpfPack.EdBaseViewModel
    {
        /// <summary>
        /// Overwrites every stored field except `IsSelected`. Calling it again on the same instance
        /// replaces the earlier values, while any selection state is kept.
        /// </summary>
        public void Fill(int id, bool isDeleted, string number, string title, StoreAttributeKind storeAttribute,
            RequestStatus? requestStatus, PsoStatusKind status, DateTime statusDate, int delosCount, int numFrom, int? numTo,
            bool hasXml, bool hasEds, string indexFromAis, Guid? requestId, string sostavilFIO, string sostavilPos,
            DateTime? sostavilEdsDat, string utverdilFIO, string utverdilPos, DateTime? utverdilEdsDat,
            bool logicalyDeleted, bool isProtected, int sentValue, int sentTotal, string packetOnSentFail,
            string depDue, string depName, int year)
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
            // An empty failure text becomes null, so a blank string never shows as a note.
            Note = string.IsNullOrEmpty(packetOnSentFail) ? null : packetOnSentFail;
            DepDue = depDue;
            DepName = depName;
            Year = year;
        }
        public PsoViewModel() { }

        public int Id { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsProtected { get; set; }
        public string Number { get; set; }
        public string Title { get; set; }
        public StoreAttributeKind StoreAttribute { get; set; }
        /// <summary>
        /// `StoreAttributeName` and `StoreAttributeCode` both read the same `GetCaption` result,
        /// computed on each access.
        /// </summary>
        public string StoreAttributeName => StoreAttribute.GetCaption();
        public string StoreAttributeCode => StoreAttribute.GetCaption();
        public RequestStatus? RequestStatus { get; set; }
        public PsoStatusKind Status { get; set; }
        public string StatusStr => Status.GetCaption();
        public DateTime StatusDate { get; set; }
        public int DelosCount { get; set; }
        /// <summary>
        /// Zero shows as a blank cell instead of "0": 0 gives "", and 12 gives "12".
        /// </summary>
        public string DelosCountStr => DelosCount == 0 ? "" : DelosCount.ToString();
        public int NumFrom { get; set; }
        public int? NumTo { get; set; }
        public bool HasXml { get; set; }
        public bool HasEds { get; set; }
        /// <summary>
        /// Flags render as "+" when true and blank when false.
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

        #region sent packet

        /// <summary>
        /// Until `Fill` runs, progress starts at 0 out of a total of 1, so the total is not zero by
        /// default.
        /// </summary>
        public int SentProgressValue { get; set; } = 0;
        public int SentProgressTotal { get; set; } = 1;

        public string Note { get; set; }

        /// <summary>
        /// Not set by `Fill`, so it keeps whatever value it had before a refill.
        /// </summary>
        public bool IsSelected { get; set; }

        public string DepDue { get; set; }
        public string DepName { get; set; }

        public int Year { get; set; }


        #endregion sent packet

        public override string ToString()
        {
            // Joins number and title, for example Number "12" and Title "Orders" give "12 -
            // Orders".
            return $"{this.Number} - {this.Title}";
        }
    }
}
