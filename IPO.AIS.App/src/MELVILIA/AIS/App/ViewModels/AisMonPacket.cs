/*
 * View-model row for one monitored AIS packet. Id and SentResult are fixed at construction, and
 * the other request and response fields are set afterwards.
 */
namespace MELVILIA.AIS.App.ViewModels
{
	using System;
	using SolteTia.Enums;
	using static EdExtensions.Exts_General;
	public sealed class AisMonPacket
	{
		public AisMonPacket(int packetId, SentPackageResultKind sentResult)
		{
			this.Id = packetId;
			this.SentResult = sentResult;
			// SentResult is get-only, so its description text is worked out once here and stays
			// valid for the object's lifetime.
			this.SentResultStr = this.SentResult.GetDescription();
		}

		public int Id {get;} 
		public DateTime RequestTs { get; set; }
		public string RequestType { get; set; }
		public SentPackageResultKind SentResult { get; }
		public string SentResultStr { get; }
		public Guid RequestId { get; set; }
		/// <summary>
		/// Formatted from RequestId on each read, so it follows later changes to RequestId.
		/// </summary>
		public string RequestIdStr => this.RequestId.ToString().ToUpper();
		public string PsoNumber { get; set; }
		public int? ForYear { get; set; }
		public string StorageKind { get; set; }
		public DateTime? ResponseTs { get; set; }
	}
}
