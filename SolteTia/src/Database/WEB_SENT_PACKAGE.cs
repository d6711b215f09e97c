/*
 * A sent package: it stores the send result and an optional deny reason, and links to the received
 * answer, the PSO list item, the xml item and its element rows.
 */
using SolteTia.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Xml.Serialization;

namespace SolteTia.Database
{
    [Table("WEB_SENT_PACKAGES")]
    public class WEB_SENT_PACKAGE : Base_WEB_PACKAGE
    {
        public Guid? PacketIdPSO { get; set; }

        /// <summary>
        /// Результат отправки (успешно/не успешно)
        /// </summary>
        [Required]
        public SentPackageResultKind SentResult { get; set; }

        public string RequestDenyReason { get; set; }

        public virtual WEB_RECEIVED_PACKAGE ReceivedPackage { get; set; }

        public virtual PSO_LIST_ITEM Pso { get; set; }

        /// <summary>
        /// No constructor fills this list, unlike WEB_RECEIVED_PACKAGE, so it may be null on a new
        /// instance until it is set or loaded.
        /// </summary>
        public virtual List<WEB_SENT_PACKAGE_ELEMENT> Elements { get; set; }

        public virtual PSO_XML_ITEM Psx { get; set; }
    }
}
