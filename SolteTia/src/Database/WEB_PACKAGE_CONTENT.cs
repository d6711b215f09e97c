/*
 * Entity in WEB_PACKAGES_CONTENTS that stores a package's content as a raw byte array.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    [Table("WEB_PACKAGES_CONTENTS")]
    public class WEB_PACKAGE_CONTENT : BaseAuditableEntityLevel1
    {
        public byte[] Data { get; set; }
    }
}
