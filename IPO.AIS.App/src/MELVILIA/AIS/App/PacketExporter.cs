/*
 * Exports a stored web-service packet to a folder the user picks. It writes the request XML, any
 * received response, and, for three package types, related XML files held in the database.
 * ExportPackets asks for a base folder and stores a per-packet subfolder path in the shared
 * _fullFolderPath field. It then empties that folder, calls ExportPacket to write every file under
 * it, and opens the folder. Export errors are shown in a dialog and logged rather than rethrown.
 */
namespace MELVILIA.AIS.App
{
    using System.IO;
    using System.Xml;

    using SolteTia.Database;
    using SolteTia.WebService.IntegraService;

    using WPFFolderBrowser;
    using System;
    using System.Diagnostics;
    using System.Linq;

    using EdExtensions;

    using SolteTia.Extensions;

    using SolteTia.Constants;

    using SolteTia.CommonUI;

    using SolteTia.Loggers;

    public static class PacketExporter
    {
        /// <summary>
        /// Target folder of the current export. ExportPackets sets it before calling ExportPacket,
        /// and ExportPacket reads it for every file path, so it must be assigned first.
        /// </summary>
        private static string _fullFolderPath;

        public static void ExportPackets(IExportablePackage packet)
        {
            var folderDialog = new WPFFolderBrowserDialog();
            folderDialog.InitialDirectory = AppFolders.Folder_EXPORT;
            var dlgResult = folderDialog.ShowDialog();
            // ShowDialog returns a nullable bool, so only an explicit true proceeds; a cancelled
            // dialog ends the method without touching the disk.
            if (dlgResult == true)
            {
                _fullFolderPath = GenerateFullFolderPath(folderDialog.FileName, packet.PackageTypeStr, packet.RequestPackageIdStr);

                // Stops the export when the old folder cannot be removed or the new one cannot be
                // created; the helper has already shown the error.
                if (!CreateFullFolderPathOnDisk(_fullFolderPath)) return;

                try
                {
                    ExportPacket(packet);

                    // Opens the finished folder with the shell; this is reached only when
                    // ExportPacket threw nothing.
                    if (!string.IsNullOrEmpty(_fullFolderPath) && Directory.Exists(_fullFolderPath))
                        Process.Start(_fullFolderPath);
                }
                catch (Exception e)
                {
                    // Any failure while writing files is reported and logged here; files written
                    // before the failure stay in the folder.
                    DialogFactory.ShowError(e.Message);
                    TraceLogger.Instance.Write(e);
                }
            }
        }

        /// <summary>
        /// Appends "prefix [id]" to the chosen folder, e.g. base D:\Export, prefix X and id 5 give
        /// D:\Export\X [5]. If the user picked D:\Export\X [5] itself, EndsWithIgnoreCase matches
        /// and the base is returned unchanged, so a repeat export does not nest folders.
        /// </summary>
        private static string GenerateFullFolderPath(string baseFolder, string folderPrefix, string requestPacketIdStr)
        {
            string folderSuffix = folderPrefix + " [" + requestPacketIdStr + "]";

            string fullFolderPath = baseFolder.EndsWithIgnoreCase(folderSuffix)
                ? baseFolder
                : Path.Combine(baseFolder, folderSuffix);

            return fullFolderPath;
        }

        /// <summary>
        /// Leaves an empty target folder: an existing one is deleted with all its contents first,
        /// so a repeat export replaces earlier files. Returns false after showing an error if
        /// either step throws.
        /// </summary>
        private static bool CreateFullFolderPathOnDisk(string fullFolderPath)
        {
            try
            {
                if (Directory.Exists(fullFolderPath)) Directory.Delete(fullFolderPath, recursive: true);
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError("Невозможно удалить каталог. " + ex.Message + ".");
                return false;
            }
            try
            {
                Directory.CreateDirectory(fullFolderPath);
            }
            catch (Exception ex)
            {
                DialogFactory.ShowError("Невозможно создать каталог. " + ex.Message + ".");
                return false;
            }
            return true;
        }

        private static void ExportPacket(IExportablePackage packet)
        {
            using (var context = new IPOContext())
            {
                var reqPacketFilaPath = Path.Combine(_fullFolderPath, "Запрос_" + packet.PackageTypeStr + " [" + packet.RequestPackageIdStr + "].xml");
                // Loads the sent package record by the packet's Id; its body, response and
                // elements drive every file written below.
                WEB_SENT_PACKAGE reqPack = context.WEB_SENT_PACKAGES.FirstOrDefault(x => x.Id == packet.Id);

                var sentPacket = new XmlDocument();
                // The body bytes are read as UTF-8 and parsed, so Save writes re-serialized XML
                // rather than the raw bytes. sentPacket is reused by the eo case below.
                sentPacket.LoadXml(System.Text.Encoding.UTF8.GetString(reqPack.PackageBody.Data));
                sentPacket.Save(reqPacketFilaPath);

                // A response file is written only when a received package is linked. Its name uses
                // the received PacketId in upper case, not the request id.
                if (reqPack.ReceivedPackage != null)
                {
                    var respPackFilaPath = Path.Combine(_fullFolderPath, "Ответ_" + packet.PackageTypeStr + " [" + reqPack.ReceivedPackage.PacketId.ToString().ToUpper() + "].xml");
                    string strPackage = System.Text.Encoding.UTF8.GetString(reqPack.ReceivedPackage.PackageBody.Data);
                    // Bodies carrying a Content-Type header are saved verbatim with WriteAllText;
                    // any other body is parsed and re-saved like the request.
                    if (strPackage.ContainsIgnoreCase("Content-Type:")) // а не в виде XML
                    {
                        File.WriteAllText(respPackFilaPath, strPackage);
                    }
                    else
                    {
                        var receivedPacket = new XmlDocument();
                        receivedPacket.LoadXml(strPackage);
                        receivedPacket.Save(respPackFilaPath);
                    }
                }

                // Package types other than these three export only the request and the response.
                switch (packet.PackageType)
                {
                    case PackageType.saveAcceptanceInventory:
                        if (reqPack.Elements != null)
                            foreach (var elem in reqPack.Elements)
                            {
                                if (elem.XmlPSO != null)
                                {
                                    // Named from the package's Pso number index and year; the
                                    // content comes from the element's XmlPSO file.
                                    string psoFilePath = Path.Combine(_fullFolderPath, string.Format("XML_ПСО [{0}] за [{1}] год.xml", reqPack.Pso.NumberIndex, reqPack.Pso.Year));
                                    var doc = new XmlDocument();
                                    doc.LoadXml(System.Text.Encoding.UTF8.GetString(elem.XmlPSO.IpoFile.FileContent.Content));
                                    doc.Save(psoFilePath);
                                }
                                if (elem.XmlDelo != null)
                                {
                                    // Named from the Delo number index, its open and closed years
                                    // and its index in the inventory.
                                    string dtFilePath = Path.Combine(_fullFolderPath, string.Format("XML_Дело [{0}] за [{1}-{2}]-[{3}].xml", elem.XmlDelo.NumberIndex, elem.XmlDelo.OpenTs.Year, elem.XmlDelo.ClosedTs.Year, elem.XmlDelo.IndexInInventory));
                                    var doc = new XmlDocument();
                                    doc.LoadXml(System.Text.Encoding.UTF8.GetString(elem.XmlDelo.AssociatedIpoFile.FileContent.Content));
                                    doc.Save(dtFilePath);
                                }
                            }
                        break;
                    case PackageType.saveInnerInventory:
                        if (reqPack.Elements != null)
                            foreach (var elem in reqPack.Elements)
                            {
                                if (elem.XmlInnInv != null)
                                {
                                    // The inner inventory carries no naming data, so the Delo item
                                    // that references it supplies the index and years. Elements
                                    // without such an item are skipped.
                                    DELO_XML_ITEM item = context.DELO_XML_ITEMS.FirstOrDefault(x => x.XmlInInv != null && x.XmlInInv.Id == elem.XmlInnInv.Id);
                                    if (item != null)
                                    {
                                        string filePath = Path.Combine(_fullFolderPath, string.Format("XML_ВО дела [{0}] за [{1}-{2}].xml", item.NumberIndex, item.OpenTs.Year, item.ClosedTs.Year));
                                        var doc = new XmlDocument();
                                        doc.LoadXml(System.Text.Encoding.UTF8.GetString(elem.XmlInnInv.GeneratedIpoFile.FileContent.Content));
                                        doc.Save(filePath);
                                    }
                                }
                            }
                        break;
                    case PackageType.eo:
                        XmlElement root = sentPacket.DocumentElement;
                        // Collects every DocumentHash element in the sent request. Each hash text
                        // is matched against HashEDMetadata to find the document whose generated
                        // file is saved.
                        XmlNodeList docsNodes = root.GetElementsByTagName("DocumentHash");
                        foreach (XmlNode hashNode in docsNodes)
                        {
                            DOC_XML_ITEM item = context.DOC_XML_ITEMS.FirstOrDefault(x => x.HashEDMetadata == hashNode.InnerText);
                            string docCode = item.IdentificationCode.RemoveInvalidFileNameChars();
                            // Both parts are stripped of characters invalid in file names, because
                            // the short date format depends on the current culture and may contain
                            // separators such as '/'.
                            string filePath = Path.Combine(_fullFolderPath, "XML_Документ [" + docCode + "] от [" + item.CreateTs.ToShortDateString().RemoveInvalidFileNameChars() + "].xml");
                            var doc = new XmlDocument();
                            doc.LoadXml(System.Text.Encoding.UTF8.GetString(item.GeneratedIpoFile.FileContent.Content));
                            doc.Save(filePath);
                        }
                        break;
                }
            }
        }
    }
}
