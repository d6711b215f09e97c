/*
 * A queued web request that records the package type, its RequestStatus and the ids of the PSO
 * that started it.
 */
using SolteTia.Enums;
using SolteTia.WebService.IntegraService;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    [Table("WEB_REQUESTS")]
    public sealed class WEB_REQUEST : BaseAuditableEntityLevel1
    {
        /// <summary>
        /// Id ПСО, отправка которого инициировала запрос...
        /// </summary>
        public int IDXmlPSO { get; set; }

        public int PsoId { get; set; }

        [Required]
        public PackageType PackageType { get; set; }

        [Required]
        public RequestStatus Status { get; set; }

        public override string ToString()
        {
            // Prints the enum names, for example "<PackageType> - _10_ОжидаетОтправки".
            return string.Format("{0} - {1}", PackageType, Status);
        }
    }
}
