using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SolteTia.WebService.IntegraService
{
    /// <summary>
    /// Веб-сервис АИС "Ведомственный архив"
    /// </summary>
    [ServiceContract(Namespace = "http://norvoro.net/projets/archive")]
    [XmlSerializerFormat]
    public interface IntegrationService
    {
        [OperationContract]
        packageRegSystemResponse RegistrationOrganization(packageRegSystemRequest request);

        [OperationContract]
        saveInventoryResponse SaveAcceptanceInventory(saveInventoryRequest request);

        [OperationContract]
        innerInventoryResponse SaveInnerInventory(innerInventoryRequest request);

        [OperationContract]
        inventoryTransferCompletedResponse InvTransferCompleted(inventoryTransferCompletedRequest request);

        [OperationContract]
        getInventoryStatusResponse GetInventoryStatus(getInventoryStatusRequest request);
    }

    /// <summary>
    /// Клиент веб-сервиса АИС
    /// </summary>
    public class integrationServiceClient : ClientBase<IntegrationService>, IntegrationService
    {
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
