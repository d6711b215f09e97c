using SolteTia.Enums;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SolteTia.Database
{
    [Table("PSO_XML")]
    public class PSO_XML_ITEM : BASE_PSO, INumberIndex
    {


        /// <summary>
        /// Every XML record must point to its stored XML file; DocxFile beside it is optional.
        /// </summary>
        [Required]
        public virtual IPO_FILE IpoFile { get; set; }

        public virtual IPO_FILE DocxFile { get; set; }

        #region Information: PSO_XML


        /// <summary>
        /// Порядковый номер .xml файла по отношению к ПСО (продажа 1...начинается с 1).
        /// NumberXmlInPSO - совместно с (NumberIndex + PacketIdPSO)
        /// идентифицируют файл .xml, который ссылается на файлы 
        /// из которых был сформирован архив,
        /// высланный через IntegraWeb.
        /// </summary>
        [Required]
        public int NumberXmlInPSO { get; set; }

        /// <summary>
        /// Связь с таблицей "заявок" на высылку пакета ПСО (продажа 2)
        /// </summary>
        public Guid? RequestId { get; set; }

        /// <summary>
        /// "Внешний" идентификатор "внутренней" описи документов или 
        /// "внутреннего" дела (продажа 3).
        /// </summary>
        public string AIS_invIndex { get; set; }

        /// <summary>
        /// Год следует брать из календаря.
        /// (продажа 4)
        /// </summary>
        [Required]
        public int Year { get; set; }

        /// <summary>Идентификатор ПСО</summary>
        [Required]
        public string NumberIndex { get; set; }

        /// <summary>
        /// Assigned from the fundNumber argument in FillBy, not copied from the source inventory.
        /// </summary>
        [Required]
        public int FundNumber { get; set; }

        /// <summary>
        /// Соответствие заявки и ответа может быть идетифицировано с помощью ключевых ссылок: КАТ+(ННН - это ссылка в БД передачи, id заявки)
        /// КАТ -- код архивного territory + номер файла (1 ... 1270) + номер файла ВО(1 ...ННН) + тип файла (01…99).
        /// </summary>
        [Required]
        public int NumberKeeping { get; set; }
        #endregion

        #region Information: PSO_LIST 


        /// <summary>Наименование вида документов (продажа 63)</summary>
        [Required]
        [StringLength(500)]
        public string Title { get; set; }

        /// <summary>
        /// xml-документ относится к разделу
        /// Дел постоянного хранения (1) или к
        /// Дел по личному составу (2)
        /// </summary>
        [Required]
        public StoreAttributeKind StoreAttribute { get; set; }

        /// <summary>
        /// Чаще 'Журнал учёта дел'. "внутренней" описи документов (продажа 64)
        /// </summary>
        [StringLength(500)]
        public string InDescription { get; set; }

        /// <summary>
        /// FillBy copies both bounds of the case-number range from the source inventory.
        /// </summary>
        [Required]
        public int BeginDeloNumber { get; set; }
        [Required]
        public int EndDeloNumber { get; set; }




        #endregion


        [Required]
        public PsoStatusKind Status { get; set; }

        [Required]
        public DateTime StatusDate { get; set; }

        [Required]
        public Boolean IsDeleted { get; set; }

        /// <summary>
        /// add_size: Флаг указывает, что в метаданных "Описи документов" имеются сведения 
        /// о суммарных датах документов
        /// (1 - имеется, 2 - отсутствует).
        /// </summary>
        [Required]
        public bool Add_size { get; set; }

        /// <summary>
        /// ФИО лица, составившего описание (task=550595, SE-9883)
        /// </summary>
        public string SostavilFIO { get; set; }


        /// <summary>
        /// Должность лица, составившего описание (task=550595, SE-9883)
        /// </summary>
        public string SostavilPos { get; set; }


        /// <summary>
        /// Дата ЭЦП в поле SostavilFIO для валидации сертификата, 
        /// если была выполнена подпись штампом ЭЦП.
        /// </summary>
        public DateTime? SostavilEdsDat { get; set; }

        public string UtverdilFIO { get; set; }


        public string UtverdilPos { get; set; }


        /// <summary>
        /// Дата ЭЦП в поле UtverdilFIO для валидации сертификата, 
        /// если была выполнена подпись штампом ЭЦП.
        /// </summary>
        public DateTime? UtverdilEdsDat { get; set; }

        /// <summary>
        /// Copies one inventory's details into a new XML record. The record starts in the
        /// signed-XML status, and StatusDate is the moment of the call. pso.EndDeloNumber must have
        /// a value, or .Value throws.
        /// </summary>
        public void FillBy(PSO_LIST_ITEM pso, int fundNumber, int xmlInDeloCounter)
        {
            BeginDeloNumber = pso.BeginDeloNumber;
            DepDue = pso.DepDue;
            DepName = pso.DepName;
            EndDeloNumber = pso.EndDeloNumber.Value;
            FundNumber = fundNumber;
            InDescription = pso.InDescription;
            NumberIndex = pso.NumberIndex;
            // The caller supplies this counter; it is not worked out from pso.
            NumberKeeping = xmlInDeloCounter;
            // The sequence continues from the inventory's current XML: none gives 1, and a current
            // XML numbered 3 gives 4.
            NumberXmlInPSO = pso.ActualXml == null ? 1 : pso.ActualXml.NumberXmlInPSO + 1;
            Status = PsoStatusKind._020_XmlДляПСОПодпЭЦП;
            StatusDate = DateTime.Now;
            StoreAttribute = pso.StoreAttribute;
            Title = pso.Title;
            Year = pso.Year;
            SostavilFIO = pso.SostavilFIO;
            SostavilPos = pso.SostavilPos;
            UtverdilFIO = pso.UtverdilFIO;
            UtverdilPos = pso.UtverdilPos;
            EPK = pso.EPK;
            EK_Number = pso.EK_Number;
            EK_Date = pso.EK_Date;
            EK_Department = pso.EK_Department;
            Send_FIO = pso.Send_FIO;
            Send_Post = pso.Send_Post;
            Send_Date = pso.Send_Date;
            Accept_FIO = pso.Accept_FIO;
            Accept_Post = pso.Accept_Post;
            Accept_Date = pso.Accept_Date;
        }

        /// <summary>
        /// Sets Status and StatusDate together so the date always matches the latest status change.
        /// </summary>
        public void SetStatus(PsoStatusKind status)
        {
            Status = status;
            StatusDate = DateTime.Now;
        }
    }


}
