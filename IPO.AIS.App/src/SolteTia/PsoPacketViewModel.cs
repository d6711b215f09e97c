/*
 * Represents one sent request package as a grid row. The setters of `PackageType`,
 * `RequestSentResult` and `RequestPackageId` also fill a matching display string. Because the
 * constructor assigns through those setters, the strings are ready as soon as the object is built.
 */
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.WebService;
using SolteTia.WebService.IntegraService;
using System;

namespace SolteTia
{
    public sealed class PsoPacketViewModel : EdWpfPack.EdBaseViewModel, IExportablePackage
    {
        public PsoPacketViewModel(int id, DateTime requestSentTs, PackageType requestKind,
            Enums.SentPackageResultKind requestSentResult, Guid requestPacketId, DateTime? responseReceivedTs, string requestDenyReason)
        {
            Id = id;
            RequestSentTs = requestSentTs;
            PackageType = requestKind;
            RequestSentResult = requestSentResult;
            RequestPackageId = requestPacketId;
            ResponseReceivedTs = responseReceivedTs;
            // An empty deny reason is stored as null, so consumers only need a null check.
            if (string.IsNullOrEmpty(requestDenyReason))
                RequestDenyReason = null;
            else
                RequestDenyReason = requestDenyReason;
        }

        public int Id { get; }
        public DateTime RequestSentTs { get; }

        private PackageType _PackageType;
        public PackageType PackageType
        {
            get { return _PackageType; }
            // The description is stored at assignment time, so `PackageTypeStr` stays stale if it
            // is overwritten directly.
            set { _PackageType = value; PackageTypeStr = PackageTypeHelper.GetPackageDescription(PackageType); }
        }

        public string PackageTypeStr { get; set; }

        private Enums.SentPackageResultKind _RequestSentResult;
        public Enums.SentPackageResultKind RequestSentResult
        {
            get { return _RequestSentResult; }
            set
            {
                _RequestSentResult = value;
                // Caches the caption of the new result kind each time the result is assigned.
                RequestSentResultStr = RequestSentResult.GetCaption();
            }
        }
        public string RequestSentResultStr { get; set; }

        private Guid _RequestPackageId;
        public Guid RequestPackageId
        {
            get { return _RequestPackageId; }
            // The GUID in its default hyphenated form, upper-cased, for example
            // "3f2504e0-4f89-..." becomes "3F2504E0-4F89-...".
            set { _RequestPackageId = value; RequestPackageIdStr = RequestPackageId.ToString().ToUpper(); }
        }
        public string RequestPackageIdStr { get; set; }

        /// <summary>
        /// Can be null, and the constructor passes it through unchanged.
        /// </summary>
        public DateTime? ResponseReceivedTs { get; }
        public string RequestDenyReason { get; set; }
        /// <summary>
        /// `XDocIdCode` and `XDocCreateTs` are not set by the constructor and stay null until
        /// assigned from outside.
        /// </summary>
        public string XDocIdCode { get; set; }
        public DateTime? XDocCreateTs { get; set; }
    }
}
