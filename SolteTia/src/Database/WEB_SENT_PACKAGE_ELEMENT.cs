/*
 * One numbered entry in a sent package. It links back to the package and can reference PSO, DELO,
 * INNINV or DOC xml items, each of them optional.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    [Table("WEB_SENT_PACKAGES_ELEMENTS")]
    public class WEB_SENT_PACKAGE_ELEMENT : BaseAuditableEntityLevel1
    {
        public virtual WEB_SENT_PACKAGE SentPackage { get; set; }

        [Required]
        public int NumberInPackage { get; set; }

        public virtual PSO_XML_ITEM XmlPSO { get; set; }

        public virtual DELO_XML_ITEM XmlDelo { get; set; }

        public virtual INNINV_XML_ITEM XmlInnInv { get; set; }

        public virtual DOC_XML_ITEM XmlDoc { get; set; }
    }
}
