/*
 * A received web package with an error flag and its element rows.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    [Table("WEB_RECEIVED_PACKAGES")]
    public class WEB_RECEIVED_PACKAGE : Base_WEB_PACKAGE
    {
        public WEB_RECEIVED_PACKAGE()
        {
            // Starts the list empty, so callers can add elements to a new package without a null
            // check.
            InfoItems = new List<WEB_RECEIVED_PACKAGE_ELEMENT>();
        }

        [Required]
        public bool IsError { get; set; }

        public virtual List<WEB_RECEIVED_PACKAGE_ELEMENT> InfoItems { get; set; }
    }
}
