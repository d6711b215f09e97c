/*
 * Declares the WCF contract of the archive web service and a client that forwards each of its five
 * calls over the channel. Each operation sends one request package and gets back one response
 * package. Both are serialized with XmlSerializer and carried in a message part named Package, so
 * their XML shape comes from the classes in Packages. The client takes its binding and endpoint
 * address from the caller, and ClientBase opens the channel on first use.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SolteTia.WebService.IntegraService
{
    /// <summary>
    /// Веб-сервис АИС "Ведомственный архив" (пакет запроса и ответа передается частью Package, как в SavePackageEO программы)
    /// </summary>
    [ServiceContract(Namespace = "http://norvoro.net/projets/archive")]
    public interface IntegrationService
    {
        /// <summary>
        /// XmlSerializerFormat makes WCF use XmlSerializer rather than DataContractSerializer, so
        /// the Xml* attributes on the package classes decide element and attribute names.
        /// </summary>
        [OperationContract, XmlSerializerFormat]
        [return: MessageParameter(Name = "Package")]
        packageRegSystemResponse RegistrationOrganization([MessageParameter(Name = "Package")] packageRegSystemRequest request);

        [OperationContract, XmlSerializerFormat]
        [return: MessageParameter(Name = "Package")]
        saveInventoryResponse SaveAcceptanceInventory([MessageParameter(Name = "Package")] saveInventoryRequest request);

        [OperationContract, XmlSerializerFormat]
        [return: MessageParameter(Name = "Package")]
        innerInventoryResponse SaveInnerInventory([MessageParameter(Name = "Package")] innerInventoryRequest request);

        [OperationContract, XmlSerializerFormat]
        [return: MessageParameter(Name = "Package")]
        inventoryTransferCompletedResponse InvTransferCompleted([MessageParameter(Name = "Package")] inventoryTransferCompletedRequest request);

        [OperationContract, XmlSerializerFormat]
        [return: MessageParameter(Name = "Package")]
        getInventoryStatusResponse GetInventoryStatus([MessageParameter(Name = "Package")] getInventoryStatusRequest request);
    }

    /// <summary>
    /// Клиент веб-сервиса АИС
    /// </summary>
    public class integrationServiceClient : ClientBase<IntegrationService>, IntegrationService
    {
        /// <summary>
        /// Binding and address are passed in here rather than read from configuration, so the
        /// caller must supply both.
        /// </summary>
        public integrationServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public packageRegSystemResponse RegistrationOrganization(packageRegSystemRequest request) => Channel.RegistrationOrganization(request);

        public saveInventoryResponse SaveAcceptanceInventory(saveInventoryRequest request) => Channel.SaveAcceptanceInventory(request);

        public innerInventoryResponse SaveInnerInventory(innerInventoryRequest request) => Channel.SaveInnerInventory(request);

        public inventoryTransferCompletedResponse InvTransferCompleted(inventoryTransferCompletedRequest request) => Channel.InvTransferCompleted(request);

        public getInventoryStatusResponse GetInventoryStatus(getInventoryStatusRequest request) => Channel.GetInventoryStatus(request);
    }
}
