/*
 * Defines the XML shapes of the packages exchanged with the archive service through XmlSerializer.
 * Every request carries the same header attributes (package id, transmission date, package type,
 * entry) plus an operation-specific PackageBody, and every body includes the wsSystem of the
 * sending system. Every response carries the same header and a list of informationItem results,
 * which point back to program elements through extIndex. The XmlInclude attributes on the two
 * abstract bases register each derived package, so the serializer can handle them wherever the
 * base type appears.
 */
using System.Xml.Serialization;

namespace SolteTia.WebService.IntegraService
{
    /// <summary>Пакет-запрос к АИС</summary>
    [XmlInclude(typeof(packageRegSystemRequest)), XmlInclude(typeof(saveInventoryRequest)), XmlInclude(typeof(innerInventoryRequest)),
     XmlInclude(typeof(inventoryTransferCompletedRequest)), XmlInclude(typeof(getInventoryStatusRequest))]
    public abstract class abstractPackageRequest
    {
        /// <summary>
        /// The header values are attributes of the package element itself, not child elements, and
        /// a null string attribute is left out.
        /// </summary>
        [XmlAttribute]
        public string idpackage { get; set; }
        [XmlAttribute]
        public string dateoftransmission { get; set; }
        /// <summary>
        /// Written as the enum member name, or as its XmlEnum name where one is set (eo becomes
        /// ELECTRONIC_OBJECT). An incoming value that matches no member makes deserialization
        /// throw.
        /// </summary>
        [XmlAttribute]
        public PackageType type { get; set; }
        [XmlAttribute]
        public string entry { get; set; }
    }

    /// <summary>Пакет-ответ АИС</summary>
    [XmlInclude(typeof(packageRegSystemResponse)), XmlInclude(typeof(saveInventoryResponse)), XmlInclude(typeof(innerInventoryResponse)),
     XmlInclude(typeof(inventoryTransferCompletedResponse)), XmlInclude(typeof(getInventoryStatusResponse))]
    public abstract class abstractPackageResponse
    {
        /// <summary>
        /// Mirrors the request header, so the same attribute names are read back from the response.
        /// </summary>
        [XmlAttribute]
        public string idpackage { get; set; }
        [XmlAttribute]
        public string dateoftransmission { get; set; }
        /// <summary>Вид пакета (читается по тем же именам, что и в запросе)</summary>
        [XmlAttribute]
        public PackageType type { get; set; }
        [XmlAttribute]
        public string entry { get; set; }
        /// <summary>Результаты обработки элементов пакета</summary>
        [XmlArrayItem("Information")]
        public informationItem[] ListInformation { get; set; } = new informationItem[0];
    }

    /// <summary>Результат обработки элемента пакета</summary>
    public class informationItem
    {
        /// <summary>
        /// errorcode and errortext are kept as raw strings, and nothing in these classes interprets
        /// them.
        /// </summary>
        [XmlAttribute]
        public string errorcode { get; set; }
        [XmlAttribute]
        public string errortext { get; set; }
        /// <summary>Идентификатор элемента в программе</summary>
        [XmlAttribute]
        public string extIndex { get; set; }
        /// <summary>Идентификатор описи в АИС</summary>
        [XmlAttribute]
        public string invIndex { get; set; }
        /// <summary>Идентификатор дела в АИС</summary>
        [XmlAttribute]
        public string akIndex { get; set; }
        /// <summary>Номер фонда организации (ответ на регистрацию)</summary>
        [XmlIgnore]
        public int? fundNumber { get; set; }
        /// <summary>Атрибут fundNumber (атрибут XML не может иметь тип int?)</summary>
        [XmlAttribute(nameof(fundNumber))]
        public string fundNumberAttribute { get => fundNumber?.ToString(); set => fundNumber = string.IsNullOrEmpty(value) ? (int?)null : int.Parse(value); }
        /// <summary>Идентификатор системы в АИС (ответ на регистрацию)</summary>
        [XmlAttribute]
        public string idSystem { get; set; }
    }

    /// <summary>Сведения о передающей системе</summary>
    public class wsSystem
    {
        [XmlAttribute]
        public string sysid { get; set; }
        [XmlAttribute]
        public string sysname { get; set; }
        [XmlAttribute]
        public string sysversion { get; set; }
        [XmlAttribute]
        public string url { get; set; }
    }

    /// <summary>
    /// Organization being registered. Name, unp and unpf are XML attributes, each left out when
    /// null.
    /// </summary>
    public class orgInfo
    {
        [XmlAttribute]
        public string nameOrg { get; set; }
        [XmlAttribute]
        public string unp { get; set; }
        [XmlAttribute]
        public string unpf { get; set; }
    }

    public class registrationOrganizationRequestBody
    {
        /// <summary>
        /// The registration body pairs the organization with the sending system.
        /// </summary>
        public orgInfo OrgInfo { get; set; }
        public wsSystem System { get; set; }
    }

    public class packageRegSystemRequest : abstractPackageRequest
    {
        public registrationOrganizationRequestBody PackageBody { get; set; }
    }

    /// <summary>
    /// Adds nothing to the base: registration results such as fundNumber and idSystem come back
    /// only in ListInformation entries.
    /// </summary>
    public class packageRegSystemResponse : abstractPackageResponse
    {
    }

    public class employeeSubmittingDocuments
    {
        public string Name { get; set; }
        public string Position { get; set; }
    }

    /// <summary>Приемо-сдаточная опись (ПСО)</summary>
    public class inventory
    {
        /// <summary>
        /// XmlSerializer writes the byte arrays as base64 element text. SignatureTime is a plain
        /// string, so its format is set by whoever fills it.
        /// </summary>
        public byte[] Document { get; set; }
        public byte[] Signature { get; set; }
        public string SignatureTime { get; set; }
        public employeeSubmittingDocuments EmployeeSubmittingDocuments { get; set; }
    }

    public class saveInventoryRequestBody
    {
        public wsSystem System { get; set; }
        public inventory Inventory { get; set; }
    }

    public class saveInventoryRequest : abstractPackageRequest
    {
        public saveInventoryRequestBody PackageBody { get; set; }
    }

    /// <summary>
    /// Adds nothing to the base, so per-item outcomes are read from ListInformation.
    /// </summary>
    public class saveInventoryResponse : abstractPackageResponse
    {
    }

    public class orgApprovePerson
    {
        public string Name { get; set; }
        public string Position { get; set; }
    }

    /// <summary>Внутренняя опись дела</summary>
    public class innerInventory
    {
        /// <summary>Идентификатор дела в АИС</summary>
        public long ArchiveKeepingId { get; set; }
        /// <summary>
        /// Each inner inventory names its case by ArchiveKeepingId, a non-nullable long that is
        /// written even when unset (as 0). Document and Signature are again base64.
        /// </summary>
        public byte[] Document { get; set; }
        public byte[] Signature { get; set; }
        public string SignatureTime { get; set; }
        public orgApprovePerson OrgApprovePerson { get; set; }
    }

    public class innerInventoryRequestBody
    {
        public wsSystem System { get; set; }
        /// <summary>
        /// Each entry becomes an InnerInventory element inside an InnerInventories wrapper, so one
        /// request can carry several, and a null array leaves the wrapper out.
        /// </summary>
        [XmlArrayItem("InnerInventory")]
        public innerInventory[] InnerInventories { get; set; }
    }

    public class innerInventoryRequest : abstractPackageRequest
    {
        public innerInventoryRequestBody PackageBody { get; set; }
    }

    public class innerInventoryResponse : abstractPackageResponse
    {
    }

    /// <summary>
    /// Lists AIS inventory ids, each written as an InventoryId element inside a CompletedInventory
    /// wrapper, so one package can close several inventories.
    /// </summary>
    public class inventoryTransferCompletedRequestBody
    {
        public wsSystem System { get; set; }
        /// <summary>Идентификаторы описей в АИС, передача которых завершена</summary>
        [XmlArrayItem("InventoryId")]
        public long[] CompletedInventory { get; set; }
    }

    public class inventoryTransferCompletedRequest : abstractPackageRequest
    {
        public inventoryTransferCompletedRequestBody PackageBody { get; set; }
    }

    public class inventoryTransferCompletedResponse : abstractPackageResponse
    {
    }

    /// <summary>
    /// The status query names one inventory by its AIS id, sent in the body's Inventory element.
    /// </summary>
    public class getInventoryStatus
    {
        public long Id { get; set; }
    }

    public class getInventoryStatusRequestBody
    {
        public wsSystem System { get; set; }
        public getInventoryStatus Inventory { get; set; }
    }

    public class getInventoryStatusRequest : abstractPackageRequest
    {
        public getInventoryStatusRequestBody PackageBody { get; set; }
    }

    /// <summary>Статус описи в АИС</summary>
    public class inventoryStatus
    {
        /// <summary>
        /// Status and Comment are free strings from the service, and no list of values is defined
        /// here.
        /// </summary>
        public long InventoryId { get; set; }
        public string Status { get; set; }
        public string Comment { get; set; }
    }

    /// <summary>
    /// The only response with a payload beyond ListInformation. Inventory stays null when the
    /// response has no Inventory element.
    /// </summary>
    public class getInventoryStatusResponse : abstractPackageResponse
    {
        public inventoryStatus Inventory { get; set; }
    }
}
