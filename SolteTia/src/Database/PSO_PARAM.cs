using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Validation;

namespace SolteTia.Database
{
    /// <summary>
    /// Параметры, необходимые для формирования ПСО в формате docx.
    /// </summary>
    [Table("PSO_PARAMS")]
    public class PSO_PARAM : BaseAuditableEntityLevel2
    {
        [Required]
        public int FlagNumInKeep { get; set; }
        /// <summary>
        /// ФИО лица, составившего описание (task=550595, SE-9883)
        /// </summary>
        public string SostavilFIO { get; set; }
        /// <summary>
        /// Должность лица, составившего описание (task=550595, SE-9883)
        /// </summary>
        public string SostavilPos { get; set; }

        public string UtverdilFIO { get; set; }

        public string UtverdilPos { get; set; }

        [Required]
        public bool FlagCreatorPKC { get; set; }

        [Required]
        public bool FlagNote { get; set; }

        [Required]
        public bool FlagPSODocx { get; set; }


        // информация для подписи ЭЦП, которая выполняется из грида ПСО после формирования .docx
        [Required]
        public int UserId { get; set; }

        public string CreatorCertSerial { get; set; }

        public string SavedCertName { get; set; }

        /// <summary>
        /// Флаг использовать ПКС для подписи приема ПСО ответственным лицом архива
        /// </summary>
        [Required]
        [Obsolete("пока не используется", true)]
        public bool FlagApprovPKC { get; set; }

        /// <summary>
        /// Серийный номер сертификата подписи
        /// приема ПСО ответственным лицом архива.
        /// </summary>
        [Obsolete("пока не используется", true)]
        public string ApprovCertSerial { get; set; }


        /// <summary>
        /// Название закрытого контейнера личного сертификата
        /// пользователя с серийным номером ApprovCertName.
        /// </summary>
        [Obsolete("пока не используется", true)]
        public string ApprovCertName { get; set; }

        /// <summary>
        /// Starts at -1, outside the documented kinds 1 to 3, so an untouched value means no kind
        /// has been chosen yet.
        /// </summary>
        private int _CreatorCertKind = -1;
        /// <summary>
        /// Id.1: Вид выбора сертификата для подписи 
        /// доствателя (Владельца ПСО) при формировании описи 
        /// с помощью штампа ЭЦП (1 - выбор из store;
        /// 2 - выбор из sisLog; 3 - выбор из файла).
        /// </summary>
        public int CreatorCertKind
        {
            get => _CreatorCertKind;
            // Setting goes through SetPropertyCustom, not a plain field write, so the base class
            // sees every change.
            set => SetPropertyCustom(ref _CreatorCertKind, value);
        }

        private string _CreatorCertACs;
        /// <summary>
        /// Массив замен AttributeCertificate для доставщика items.Send_FIO items.Send_Post
        /// </summary>
        public string CreatorCertACs
        {
            get => _CreatorCertACs;
            // Goes through SetPropertyCustom like the other backed properties.
            set => SetPropertyCustom(ref _CreatorCertACs, value);
        }

        /// <summary>
        /// Starts at -1, outside the documented kinds 1 to 3, so an untouched value means no kind
        /// has been chosen.
        /// </summary>
        private int _ApprovCertKind = -1;
        /// <summary>
        /// Id.1: Вид выбора сертификата для подписи 
        /// штампа ЭЦП (1 - выбор из store;
        /// 2 - выбор из sisLog; 3 - выбор из файла).
        /// </summary>
        [Obsolete("пока не используется")]
        public int ApprovCertKind
        {
            get => _ApprovCertKind;
            // The property is marked Obsolete without the error flag, so code that still uses it
            // compiles with only a warning.
            set => SetPropertyCustom(ref _ApprovCertKind, value);
        }

        private string _ApprovCertACs;
        /// <summary>
        /// Массив замен AttributeCertificate для принимающего items.Accept_FIO items.Accept_Post
        /// </summary>
        [Obsolete("пока не используется")]
        public string ApprovCertACs
        {
            get => _ApprovCertACs;
            // Marked Obsolete without the error flag, so existing uses only warn, unlike the
            // error-level members above.
            set => SetPropertyCustom(ref _ApprovCertACs, value);
        }

    }
}
