/*
 * Records each outgoing package as a WEB_SENT_PACKAGE row. Service callers pass a typed request
 * whose id and timestamp are parsed from its fields; manual callers pass a raw body and are always
 * typed as eo. Both paths build the row, attach the PSO items, store the body, copy it to the
 * outgoing folder and save. Then they move the listed sent elements onto the new package and
 * return its Id.
 */
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.Loggers;
using SolteTia.WebService.IntegraService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolteTia
{
    public static class RequestProcessor
    {
        public static void ProcessRequest_ByService<T>(T packet, Guid? psoRequestId, int? psoId, int? psxId, string sendDenyExceptionMsg, List<int> sentElmIds)
            where T : abstractPackageRequest
        {
            // Guid.Parse and DateTime.Parse throw on a malformed idpackage or dateoftransmission,
            // before anything is stored.
            var _requestId = Guid.Parse(packet.idpackage);
            var _transmissionTs = DateTime.Parse(packet.dateoftransmission);

            ProcessRequest_Internal(_requestId, _transmissionTs, packet.type, psoRequestId, psoId, psxId, packet, null, sendDenyExceptionMsg, sentElmIds, out int? _);
        }

        public static void ProcessRequest_ByManual(Guid requestId, DateTime transmissionTs, Guid? psoRequestId, int? psoId, int? psxId, string requestBody, string sendDenyExceptionMsg, List<int> sentElmIds, out int? sentPackageId)
        {
            ProcessRequest_Internal(requestId, transmissionTs, PackageType.eo, psoRequestId, psoId, psxId, null, requestBody, sendDenyExceptionMsg, sentElmIds, out sentPackageId);
        }

        private static void ProcessRequest_Internal(Guid requestId, DateTime transmissionTs, PackageType packageType, Guid? psoRequestId, int? psoId, int? psxId, abstractPackageRequest requestInstance, string requestMessage, string sendDenyExceptionMsg, List<int> sentElmIds, out int? sentPackageId)
        {
            sentPackageId = null;

            using (var dbCtx = new IPOContext())
            {
                var sentPackageNew = new WEB_SENT_PACKAGE();
                dbCtx.WEB_SENT_PACKAGES.Add(sentPackageNew);

                sentPackageNew.PacketId = requestId;
                sentPackageNew.DateOfTransmission = transmissionTs;
                sentPackageNew.PackType = packageType;

                sentPackageNew.PacketIdPSO = psoRequestId;
                // FirstOrDefault leaves Pso or Psx null when no row has the given Id.
                if (psoId.HasValue)
                    sentPackageNew.Pso = dbCtx.PSO_LIST_ITEMS.FirstOrDefault(x => x.Id == psoId);
                if (psxId.HasValue)
                    sentPackageNew.Psx = dbCtx.PSO_XML_ITEMS.FirstOrDefault(x => x.Id == psxId);
              
                // A deny message marks the package as not sent, yet the row, body and file are
                // still written; without one, SentResult keeps the value the new entity starts
                // with.
                if (!string.IsNullOrEmpty(sendDenyExceptionMsg))
                {
                    sentPackageNew.RequestDenyReason = sendDenyExceptionMsg;
                    sentPackageNew.SentResult = SentPackageResultKind.Пакет_не_отправлен;
                    SenderLogger.Instance.Write($"Отправка пакета {requestId} - {sendDenyExceptionMsg}...", "ProcessRequest_Internal");
                }

                var packageBody = new WEB_PACKAGE_CONTENT();
                // If both an instance and a text are given, the text overwrites the serialized
                // instance; with neither, Data keeps the value a new WEB_PACKAGE_CONTENT starts
                // with.
                if (requestInstance != null)
                    PackageContentProcessor.FillContentByPackage(ref packageBody, requestInstance);
                if (requestMessage != null)
                    PackageContentProcessor.FillContentByString(ref packageBody, requestMessage);
                sentPackageNew.PackageBody = packageBody;

                // Type eo gives "eo"; another type with an instance of class X gives "X"; no
                // instance gives "none".
                var docTypeName = packageType == PackageType.eo ? "eo" : requestInstance?.GetType()?.Name ?? "none";
                PackageContentProcessor.SaveContentToFolder_OUT(requestId.ToString().ToUpper(), packageType.ToString(), docTypeName, sentPackageNew.PackageBody.Data);

                // The package is saved first so the element updates point at a stored row; if a
                // listed element Id is missing, First throws after this save, leaving the package
                // stored without those elements.
                dbCtx.SaveChanges();

                if (sentElmIds != null)
                {
                    foreach (var sentElmId in sentElmIds)
                    {
                        var sentElmToAssign = dbCtx.WEB_SENT_PACKAGES_ELEMENTS.First(x => x.Id == sentElmId);
                        sentElmToAssign.SentPackage = sentPackageNew;
                    }

                    dbCtx.SaveChanges();
                }

                sentPackageId = sentPackageNew.Id;
            }
        }
    }
}
