/*
 * Display model for one sent package, built from a WEB_SENT_PACKAGE row and exposed as an
 * IExportablePackage. Setting PackageType or PackageId also stores their string forms, and the
 * constructor fills them by assigning through those setters.
 */
using System;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.WebService.IntegraService;
using SolteTia.WebService;
using EdExtensions;

namespace MELVILIA.AIS.App.ViewModels
{
    public sealed class RegPacketVM : BaseViewModel, IExportablePackage
    {
        private PackageType _PackageType;
        private Guid _PackageId;
        public RegPacketVM() { }

        public RegPacketVM(WEB_SENT_PACKAGE sp)
        {
            // With a null row all properties keep their defaults, and PackageTypeStr and
            // RequestPackageIdStr stay null because their setters never run.
            if (sp == null) return;
            Id = sp.Id;
            SentResult = sp.SentResult;
            RequestSentTs = sp.DateOfTransmission;
            // The response time comes from the linked received package and is null when none is
            // attached.
            ResponseReceivedTs = sp.ReceivedPackage?.DateOfTransmission;
            PackageType = sp.PackType;
            DenyReason = sp.RequestDenyReason;
            PackageId = sp.PacketId;
        }

        public int Id { get; set; }

        public DateTime RequestSentTs { get; set; }

        public DateTime? ResponseReceivedTs { get; set; }

        public PackageType PackageType
        {
            get
            {
                return _PackageType;
            }
            set
            {
                _PackageType = value;
                PackageTypeStr = PackageTypeHelper.GetPackageDescription(_PackageType);
            }
        }
        public string PackageTypeStr
        {
            get; set;
        }

        public SentPackageResultKind? SentResult { get; set; }
        public string SentResultStr => SentResult.GetDescription();
        /// <summary>
        /// ErrorCode is not set by the constructor and stays null until assigned.
        /// </summary>
        public string ErrorCode { get; set; }
        public string DenyReason { get; set; }
        public Guid PackageId
        {
            get
            {
                return _PackageId;
            }
            set
            {
                _PackageId = value;
                // Stored uppercase, so the string matches the format that PsoPacketViewModel
                // produces for the same identifier.
                RequestPackageIdStr = _PackageId.ToString().ToUpper();
            }
        }
        public string RequestPackageIdStr { get; set; }
    }
}
