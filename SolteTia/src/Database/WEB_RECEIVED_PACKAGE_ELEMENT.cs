/*
 * Element row of a received package: a required error code, optional error text, and optional
 * strings about an inventory, a DELO and a document.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    [Table("WEB_RECEIVED_PACKAGES_ELEMENTS")]
    public sealed class WEB_RECEIVED_PACKAGE_ELEMENT : BaseAuditableEntityLevel1
    {
        /// <summary>
        /// Required, so an element cannot be saved without an error code; every other string may be
        /// null.
        /// </summary>
        [Required]
        public string ErrorCode { get; set; }
        public string ErrorText { get; set; }
        public string ExtIndexInv { get; set; }
        public string InvIndexInv { get; set; }
        public string StatusInv { get; set; }
        public string CommentInv { get; set; }
        public string AkIndexDelo { get; set; }
        public string ExtIndexDelo { get; set; }
        public string ExtIndexDoc { get; set; }
        public string EoIndexDoc { get; set; }
    }
}
