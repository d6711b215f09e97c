/*
 * Display model for one package sent for a PSO, exposed as an IExportablePackage. Three properties
 * keep a string twin in step: assigning PackageType, RequestSentResult or RequestPackageId also
 * recomputes the matching Str property. The constructor therefore fills those strings by assigning
 * through these setters. No setter calls OnPropertyChanged, so a bound view is not told of later
 * changes.
 */
using System;
using SolteTia.Enums;
using SolteTia.WebService.IntegraService;
using SolteTia.WebService;
using EdExtensions;

namespace MELVILIA.AIS.App.ViewModels
{
    public sealed class PsoPacketViewModel : BaseViewModel, IExportablePackage
    {
        private PackageType _PackageType;
        private SentPackageResultKind _RequestSentResult;
        private Guid _RequestPackageId;
        public PsoPacketViewModel(int id, 
                                  DateTime requestSentTs, 
                                  PackageType requestKind, 
                                  SentPackageResultKind requestSentResult, 
                                  Guid requestPacketId,
                                  DateTime? responseReceivedTs, 
                                  string requestDenyReason)
        {
            Id = id;
            RequestSentTs = requestSentTs;
            PackageType = requestKind;
            RequestSentResult = requestSentResult;
            RequestPackageId = requestPacketId;
            ResponseReceivedTs = responseReceivedTs;
            // An empty deny reason is turned into null, so the property is either null or holds
            // real text.
            if (string.IsNullOrEmpty(requestDenyReason))
                RequestDenyReason = null;
            else
                RequestDenyReason = requestDenyReason;
        }
        public int Id { get; }
        public DateTime RequestSentTs { get; }
        public PackageType PackageType {
            get
            {
                return _PackageType;
            }
            set
            {
                _PackageType = value;
                // The description is stored, not computed on read; assigning PackageTypeStr
                // directly afterwards overrides it until PackageType is set again.
                PackageTypeStr = PackageTypeHelper.GetPackageDescription(_PackageType);
            }
        }
        public string PackageTypeStr {
            get; set;
        }
        public SentPackageResultKind RequestSentResult
        {
            get
            {
                return _RequestSentResult;
            }
            set
            {
                _RequestSentResult = value;
                RequestSentResultStr = _RequestSentResult.GetDescription();
            }
        }
        public string RequestSentResultStr
        {
            get;
            set;
        }
        public Guid RequestPackageId {
            get
            {
                return _RequestPackageId;
            }
            set
            {
                _RequestPackageId = value;
                // Guid.ToString gives the lowercase hyphenated form; ToUpper turns
                // 0f8fad5b-d9cb-469f-a165-70867728950e into 0F8FAD5B-D9CB-469F-A165-70867728950E.
                RequestPackageIdStr = RequestPackageId.ToString().ToUpper();
            }
        }
        public string RequestPackageIdStr { get; set; }
        public DateTime? ResponseReceivedTs { get; }
        public string RequestDenyReason { get; set; }
        /// <summary>
        /// XDocIdCode and XDocCreateTs are not set by the constructor and stay null until assigned.
        /// </summary>
        public string XDocIdCode { get; set; }
        public DateTime? XDocCreateTs { get; set; }
    }
}
