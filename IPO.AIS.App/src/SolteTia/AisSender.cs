/*
 * Builds typed request packages for the integration web service and sends them through one WCF
 * client that the constructor configures. Each Send_ method gets a fresh package from the creator
 * helpers, which set a new upper-case GUID id, the package type, an entry text and the sender
 * system block. The method then fills the package body and passes it, together with the matching
 * client operation, to SendRequest. SendRequest sends the package, records the request and
 * processes the response. The PSO request id, PSO/PSX ids and sent element ids are passed along so
 * that the recorded request can be linked to them.
 */
namespace SolteTia
{
    using System;
    using System.Collections.Generic;
    using WebService.IntegraService;
    public sealed class AisSender : AisSenderBase
    {

        #region Fields

        /// <summary>
        /// Created once in the constructor and shared by every Send_ call on this instance, so all
        /// packages use the same endpoint, encoding and timeouts.
        /// </summary>
        private integrationServiceClient _srvClient;

        #endregion Fields

        #region Constructors

        public AisSender(string endPoint)
        {
            // MTOM encoding carries the byte-array fields, such as the inventory Document and
            // Signature, as binary parts instead of inline base64 text.
            var httpBinding = new System.ServiceModel.BasicHttpBinding { MessageEncoding = System.ServiceModel.WSMessageEncoding.Mtom };
            httpBinding.TextEncoding = new System.Text.UTF8Encoding(false);//러시아 글자 깨짐 방지.
            // Send and receive use the same configured limit, so a stalled call fails after
            // AisTimeOutSec seconds and SendRequest catches the error.
            httpBinding.SendTimeout = TimeSpan.FromSeconds(Constants.AppVariables.AisTimeOutSec);
            httpBinding.ReceiveTimeout = TimeSpan.FromSeconds(Constants.AppVariables.AisTimeOutSec);
            var endPoint2 = new System.ServiceModel.EndpointAddress(endPoint);
            _srvClient = new integrationServiceClient(httpBinding, endPoint2);
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// rqTs and rqId are read before sending. SendRequest restamps dateoftransmission with the
        /// current time just before the call, so rqTs holds the creation stamp, which can differ
        /// slightly from the stamp that is actually sent. All tracking ids are passed as null.
        /// </summary>
        public packageRegSystemResponse Send_RegistrationOrganization(string sysId, string orgName, string unp, string unpf, out string rqTs, out string rqId)
        {
            var packageToSend = Create_packageRegSystemRequest(sysId, orgName, unp, unpf);
            rqTs = packageToSend.dateoftransmission;
            rqId = packageToSend.idpackage;
            packageRegSystemResponse result = SendRequest(ref packageToSend, _srvClient.RegistrationOrganization, null, null, null, null);
            return result;
        }
        public saveInventoryResponse Send_AcceptanceInventory(string extSysId, byte[] docInBytes, byte[] sigBase64,
                                                              DateTime signTs, string signName, string signPos
                                                              , int? psoId, int? psxId, List<int> sentElmIds
                                                              , out Guid requestId)
        {
            // The returned requestId is this package's own id, parsed from the upper-case GUID
            // string. It is also passed to SendRequest as psoRequestId, so the acceptance request
            // is recorded under its own id.
            var packageToSend = CreateBaseRequest<saveInventoryRequest>(PackageType.saveAcceptanceInventory, "Отправка приёмо-сдаточной описи");
            packageToSend.PackageBody = new saveInventoryRequestBody();
            packageToSend.PackageBody.System = GetSenderSystemBlock(extSysId);
            requestId = Guid.Parse(packageToSend.idpackage);
            // SignatureTime uses the packet format "yyyy-MM-dd HH:mm:ss": a signature at 14:05:09
            // is sent with the date part followed by "14:05:09".
            packageToSend.PackageBody.Inventory =
            new inventory
            {
                Document = docInBytes,
                Signature = sigBase64,
                SignatureTime = ToPacketTs(signTs),
                EmployeeSubmittingDocuments =
                    new employeeSubmittingDocuments
                    {
                        Name = signName,
                        Position = signPos,
                    },
            };
            saveInventoryResponse result = SendRequest(ref packageToSend, _srvClient.SaveAcceptanceInventory, requestId, psoId, psxId, sentElmIds);
            return result;
        }

        /// <summary>
        /// psoRequestId is expected to be the id returned by Send_AcceptanceInventory, which links
        /// these inner inventories to that acceptance request in the recorded data. The array is
        /// sent as given.
        /// </summary>
        public innerInventoryResponse Send_InnerInventory(string externalSysId, innerInventory[] innInvs, Guid psoRequestId, int? psoId, int? psxId, List<int> sentElmIds)
        {
            var packageToSend = CreateBaseRequest<innerInventoryRequest>(PackageType.saveInnerInventory, "Отправка внутренней описи");
            packageToSend.PackageBody = new innerInventoryRequestBody();
            packageToSend.PackageBody.System = GetSenderSystemBlock(externalSysId);
            packageToSend.PackageBody.InnerInventories = innInvs;
            var result = SendRequest(ref packageToSend, _srvClient.SaveInnerInventory, psoRequestId, psoId, psxId, sentElmIds);
            return result;
        }

        /// <summary>
        /// Marks the listed inventory ids as fully transferred. No sent element ids are recorded
        /// for this package.
        /// </summary>
        public inventoryTransferCompletedResponse Send_InventoriesTransferCompleted(string externalSysId, long[] inventoriesIds, Guid psoRequestId, int? psoId, int? psxId)
        {
            var packageToSend = CreateBaseRequest<inventoryTransferCompletedRequest>(PackageType.inventoryTransferCompleted, "Установка признака окончания передачи");
            packageToSend.PackageBody = new inventoryTransferCompletedRequestBody();
            packageToSend.PackageBody.System = GetSenderSystemBlock(externalSysId);
            packageToSend.PackageBody.CompletedInventory = inventoriesIds;
            var result = SendRequest(ref packageToSend, _srvClient.InvTransferCompleted, psoRequestId, psoId, psxId, null);
            return result;
        }

        /// <summary>
        /// psoRequestId may be null here, unlike in the other inventory sends, so a status query
        /// can be recorded without a link to an acceptance request.
        /// </summary>
        public getInventoryStatusResponse Send_GetAcceptanceInventoryStatus(string externalSysId, long inventoryId, Guid? psoRequestId, int? psoId, int? psxId)
        {
            var packageToSend = Create_getInventoryStatusRequest(externalSysId, inventoryId);
            var result = SendRequest(ref packageToSend, _srvClient.GetInventoryStatus, psoRequestId, psoId, psxId, null);
            return result;
        }
        #endregion Methods
    }
}
