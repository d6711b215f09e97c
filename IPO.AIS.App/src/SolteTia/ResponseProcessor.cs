/*
 * Stores replies from the remote service as WEB_RECEIVED_PACKAGE rows and links each one to the
 * WEB_SENT_PACKAGE with the matching request id. Typed responses are read field by field. Eo
 * replies arrive as raw multipart text, from which the SOAP envelope is cut out and scanned with
 * an XmlReader for Information elements. Both paths mark the package as an error when any item's
 * code is not "000". They then set the sent package's result and deny reason, keep the body, copy
 * it to the incoming folder and save in a single call.
 */
using EdExtensions;
using SolteTia.Database;
using SolteTia.Enums;
using SolteTia.Loggers;
using SolteTia.WebService.IntegraService;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace SolteTia
{
    public static class ResponseProcessor
    {
        public static void ProcessResponseStandart<T>(T responsePackage, string requestIdStr) 
            where T : abstractPackageResponse
        {
            // A null response is ignored, so nothing is stored and the sent package keeps its
            // result; a malformed requestIdStr makes Guid.Parse throw.
            if (responsePackage == null) return;

            var requestId = Guid.Parse(requestIdStr);
            ProcessResponseStandartInternal(responsePackage, requestId);
        }

        private static void ProcessResponseStandartInternal(abstractPackageResponse responsePackage, Guid requestId)
        {
            using (var dbCtx = new IPOContext())
            {
                var recPackNew = new WEB_RECEIVED_PACKAGE();
                dbCtx.WEB_RECEIVED_PACKAGES.Add(recPackNew);

                recPackNew.PacketId = Guid.Parse(responsePackage.idpackage);
                // The receipt time is the local clock at processing, not a time carried in the
                // response.
                recPackNew.DateOfTransmission = DateTime.Now;
                // The proxy reads the response type through the same wire names as the request
                // type (PackageType's XmlEnum names).
                recPackNew.PackType = responsePackage.type;

                // Each Information item becomes one element; inventory and case indices are copied
                // only when extIndex and the matching index are both non-empty.
                foreach (var itemInfo in responsePackage.ListInformation)
                {
                    var recItem = new WEB_RECEIVED_PACKAGE_ELEMENT();
                    recItem.ErrorCode = itemInfo.errorcode;
                    recItem.ErrorText = itemInfo.errortext ?? string.Empty;

                    if (!string.IsNullOrEmpty(itemInfo.extIndex) && !string.IsNullOrEmpty(itemInfo.invIndex))
                    {
                        recItem.ExtIndexInv = itemInfo.extIndex;
                        recItem.InvIndexInv = itemInfo.invIndex;
                    }

                    // For inventory status replies the inventory fields override InvIndexInv; a
                    // missing Inventory sets all three to null.
                    if (responsePackage is getInventoryStatusResponse fromIs)
                    {
                        recItem.InvIndexInv = fromIs.Inventory?.InventoryId.ToString();
                        recItem.StatusInv = fromIs.Inventory?.Status;
                        recItem.CommentInv = fromIs.Inventory?.Comment;
                    }

                    if (!string.IsNullOrEmpty(itemInfo.extIndex) && !string.IsNullOrEmpty(itemInfo.akIndex))
                    {
                        recItem.ExtIndexDelo = itemInfo.extIndex;
                        recItem.AkIndexDelo = itemInfo.akIndex;
                    }

                    // An inner inventory reply takes akIndex even when it is empty or extIndex is
                    // missing.
                    if (responsePackage is innerInventoryResponse fromIi)
                    {
                        recItem.AkIndexDelo = itemInfo.akIndex;
                    }

                    // Document indices come only from eo replies, through FillPackageElement.
                    recItem.ExtIndexDoc = null;
                    recItem.EoIndexDoc = null;

                    recPackNew.InfoItems.Add(recItem);
                }

                // An empty item list gives no error.
                recPackNew.IsError = recPackNew.InfoItems.Any(x => x.ErrorCode != "000");

                // A sent package with this PacketId must already exist; if none does, sentPack is
                // null and the next line throws before anything is saved.
                var sentPack = dbCtx.WEB_SENT_PACKAGES.FirstOrDefault(x => x.PacketId == requestId);
                sentPack.SentResult = recPackNew.IsError ? SentPackageResultKind.Принят_с_ошибками : SentPackageResultKind.Принят_без_ошибок;
                sentPack.ReceivedPackage = recPackNew;

                if (recPackNew.IsError)
                {
                    // Every item is listed, successful ones too: codes "101" and "000" give "101:
                    // Bad; 000: ok".
                    var denyReasons = recPackNew.InfoItems?.Select(x => x.ErrorCode + ": " + x.ErrorText).ToList();
                    if (denyReasons != null && denyReasons.Count > 0)
                        sentPack.RequestDenyReason = string.Join("; ", denyReasons) ?? string.Empty;
                }

                var packageBody = new WEB_PACKAGE_CONTENT();
                PackageContentProcessor.FillContentByPackage(ref packageBody, responsePackage);
                recPackNew.PackageBody = packageBody;

                PackageContentProcessor.SaveContentToFolder_IN(responsePackage.idpackage.ToUpper(), responsePackage.type.ToString(), responsePackage.GetType().Name, recPackNew.PackageBody.Data);

                dbCtx.SaveChanges();
            } // using (var dbCtx = new IPOContext())
        }

        /// <summary>
        /// Returns true only when the reply parsed and every item had code "000"; recPackId
        /// receives the stored package's Id.
        /// </summary>
        public static bool ProcessEoResponse(string responseMessage, Guid requestId, DateTime transmissionTs, out int recPackId)
        {
            recPackId = -1;
            var r = true;

            using (var dbCtx = new IPOContext())
            {
                var recPackNew = new WEB_RECEIVED_PACKAGE();
                dbCtx.WEB_RECEIVED_PACKAGES.Add(recPackNew);

                recPackNew.PacketId = requestId;
                recPackNew.DateOfTransmission = transmissionTs;
                recPackNew.PackType = PackageType.eo;

                var responseMessage2 = string.Empty;
                var parseFailed = false;
                
                try
                {
                    SenderLogger.Instance.Write("responseMessage:-----\r\n" + responseMessage + "\r\n-----", "ProcessEoResponse");
                    // The reply is cut from the first "<soap" to the last "--uuid", so for
                    // "--uuid:1 … <soap:Envelope>…</soap:Envelope> --uuid:1--" only the envelope
                    // remains. If either marker is absent the index is -1 and Substring throws,
                    // which the catch turns into a parse failure.
                    var j01 = responseMessage.IndexOf("<soap");
                    responseMessage2 = responseMessage.Substring(j01);

                    var j02 = responseMessage2.LastIndexOf("--uuid");
                    responseMessage2 = responseMessage2.Substring(0, j02)?.Trim();

                    using (var xr = XmlReader.Create(new StringReader(responseMessage2)))
                    {
                        xr.MoveToContent();

                        // MoveToContent puts the reader on the root, so Read starts after it;
                        // matching uses the qualified Name, so an element written with a prefix
                        // before Information is not picked up.
                        while (xr.Read())
                        {
                            if (xr.NodeType == XmlNodeType.Element)
                            {
                                if (xr.Name == "Information")
                                {
                                    var recItem = new WEB_RECEIVED_PACKAGE_ELEMENT();
                                    FillPackageElement(xr, ref recItem);

                                    recPackNew.InfoItems.Add(recItem);
                                }
                            }
                        }
                    }

                    SenderLogger.Instance.Write("responseMessage processed OK", "ProcessEoResponse");
                }
                catch (Exception ex)
                {
                    SenderLogger.Instance.Write("responseMessage try-catch 175", "ProcessEoResponse");
                    try
                    {
                        // On failure the whole raw reply is logged as Base64, and any error while
                        // logging is swallowed so the package is still stored.
                        var responseMessage2b = Encoding.UTF8.GetBytes(responseMessage);
                        var responseMessage2s = Convert.ToBase64String(responseMessage2b);
                        
                        SenderLogger.Instance.Write("responseMessage processed FAIL: " + ex.GetRootMessage(), "ProcessEoResponse");
                        SenderLogger.Instance.Write("Base64 data: " + responseMessage2s, "ProcessEoResponse");
                    }
                    catch{ }
                    SenderLogger.Instance.Write("responseMessage try-catch 187", "ProcessEoResponse");
                    // Items read before the failure stay in InfoItems, but this flag forces
                    // IsError.
                    parseFailed = true;
                }

                recPackNew.IsError = parseFailed || recPackNew.InfoItems.Any(x => x.ErrorCode != "000");

                var sentPack = dbCtx.WEB_SENT_PACKAGES.FirstOrDefault(x => x.PacketId == requestId);
                sentPack.SentResult = recPackNew.IsError ? SentPackageResultKind.Принят_с_ошибками : SentPackageResultKind.Принят_без_ошибок;
                sentPack.ReceivedPackage = recPackNew;

                if (recPackNew.IsError)
                {
                    var denyReasons = recPackNew.InfoItems?.Select(x => x.ErrorCode + ": " + x.ErrorText).ToList();
                    if (denyReasons != null && denyReasons.Count > 0)
                        sentPack.RequestDenyReason = string.Join("; ", denyReasons) ?? string.Empty;
                }

                var packageBody = new WEB_PACKAGE_CONTENT();
                // The stored body and the saved file hold the full raw reply, not the cut
                // envelope.
                PackageContentProcessor.FillContentByString(ref packageBody, responseMessage);
                recPackNew.PackageBody = packageBody;

                PackageContentProcessor.SaveContentToFolder_IN(recPackNew.PacketId.ToString().ToUpper(), "ELECTRONIC_OBJECT", "SavePackageEOResponse", recPackNew.PackageBody.Data);

                dbCtx.SaveChanges();
                r = !recPackNew.IsError;
                recPackId = recPackNew.Id;
            }

            return r;
        }

        /// <summary>
        /// Reads only the current element's attributes and ignores unknown names; an element
        /// without errorcode keeps the ErrorCode the new element starts with, which counts as an
        /// error unless it is "000".
        /// </summary>
        private static void FillPackageElement(XmlReader xr, ref WEB_RECEIVED_PACKAGE_ELEMENT pe)
        {
            while (xr.MoveToNextAttribute())
            {
                if (xr.Name == "errorcode")
                    pe.ErrorCode = xr.Value;

                if (xr.Name == "errortext")
                    pe.ErrorText = xr.Value ?? string.Empty;

                // Here extIndex fills the document index, unlike the typed path where it fills the
                // inventory and case indices.
                if (xr.Name == "extIndex")
                    pe.ExtIndexDoc = xr.Value;

                if (xr.Name == "akIndex")
                    pe.AkIndexDelo = xr.Value;

                if (xr.Name == "eoIndex")
                    pe.EoIndexDoc= xr.Value;
            } // while (xr.MoveToNextAttribute())
        }
    }
}
