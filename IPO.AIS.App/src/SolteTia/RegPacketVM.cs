/*
 * Builds a registration-package row from a `WEB_SENT_PACKAGE` record, or leaves it empty when none
 * is given. Assigning `PackageType` and `PackageId` through their setters also fills their display
 * strings.
 */
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.WebService;
using SolteTia.WebService.IntegraService;
using System;

namespace SolteTia
{
    /// <summary>
    /// ViewModel для строки в таблице регистрационных пакетов пакетов "Работа с комплектами документов"
    /// </summary>
    public sealed class RegPacketVM : EdWpfPack.EdBaseViewModel, IExportablePackage
    {
        public RegPacketVM()
        {
        }
        public RegPacketVM(WEB_SENT_PACKAGE sp)
        {
            // A null record leaves all properties at their defaults, including a null
            // `PackageTypeStr`.
            if (sp == null) return;

            this.Id = sp.Id;
            this.SentResult = sp.SentResult;
            this.RequestSentTs = sp.DateOfTransmission;
            // Null when the sent package has no received package linked.
            this.ResponseReceivedTs = sp.ReceivedPackage?.DateOfTransmission;
            // Goes through the setter, which also fills `PackageTypeStr`.
            this.PackageType = sp.PackType;
            this.DenyReason = sp.RequestDenyReason;
            this.PackageId = sp.PacketId;
        }

        public int Id { get; set; }
        public DateTime RequestSentTs { get; set; }
        public DateTime? ResponseReceivedTs { get; set; }

        private PackageType _PackageType;
        public PackageType PackageType
        {
            get { return _PackageType; }
            set { _PackageType = value; PackageTypeStr = PackageTypeHelper.GetPackageDescription(PackageType); }
        }

        public string PackageTypeStr { get; set; }
        public Enums.SentPackageResultKind? SentResult { get; set; }
        /// <summary>
        /// Null when `SentResult` is null; otherwise the caption is computed on each read.
        /// </summary>
        public string SentResultStr => SentResult?.GetCaption();
        /// <summary>
        /// Not filled by the constructor.
        /// </summary>
        public string ErrorCode { get; set; }
        public string DenyReason { get; set; }
        private Guid _PackageId;
        public Guid PackageId
        {
            get { return _PackageId; }
            // Stores the upper-cased hyphenated GUID text, so "ab12..." shows as "AB12...".
            set { _PackageId = value; RequestPackageIdStr = _PackageId.ToString().ToUpper(); }
        }
        public string RequestPackageIdStr { get; set; }

    }
}
