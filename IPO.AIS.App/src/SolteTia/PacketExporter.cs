/*
 * Exports one sent package to a folder the user chooses. The folder gets the request XML, any
 * stored response and, for some package types, related XML files read from the database.
 * ExportPackets runs the steps in order: folder dialog, GenerateFullFolderPath,
 * CreateFullFolderPathOnDisk, ExportPacket, then opening the folder. The steps share the static
 * _fullFolderPath. ExportPackets sets it, and ExportPacket builds every output path from it, so it
 * must be assigned before ExportPacket runs. Export errors are shown in a dialog and traced; files
 * already written stay on disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using SolteTia.CommonUI;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Extensions;
using SolteTia.Loggers;
using WPFFolderBrowser;
using EdExtensions;
using SolteTia.WebService;


namespace SolteTia
{
    public static class PacketExporter
    {
        /// <summary>
        /// Target folder of the current export. It is static, so each export replaces the previous
        /// value.
        /// </summary>
        private static string _fullFolderPath;

        public static void ExportPackets(IExportablePackage packet)
        {
            var dialog = new WPFFolderBrowserDialog();
            // The dialog opens in the application's export folder.
            dialog.InitialDirectory = AppFolders.Folder_EXPORT;
            var dialogRes = dialog.ShowDialog();
            // ShowDialog returns a nullable bool. Only an explicit true continues, so cancelling
            // does nothing.
            if (dialogRes == true)
            {
                // Example: choosing "D:\Out" for type "T" and request id "5" gives "D:\Out\T [5]".
                _fullFolderPath = GenerateFullFolderPath(dialog.FileName, packet.PackageTypeStr,
                    packet.RequestPackageIdStr);
                // A false result means an error dialog has already been shown, so nothing is
                // exported.
                if (CreateFullFolderPathOnDisk(_fullFolderPath))
                {
                    try
                    {
                        ExportPacket(packet);
                        // The folder is opened with the shell only if it still exists after the
                        // export.
                        if (!string.IsNullOrEmpty(_fullFolderPath) && Directory.Exists(_fullFolderPath))
                            Process.Start(_fullFolderPath);
                    }
                    catch (Exception exception)
                    {
                        // Any failure in ExportPacket ends up here. Files written before the
                        // failure are not removed.
                        DialogFactory.ShowError(exception.GetRootMessage(), "Ошибка");
                        TraceLogger.Instance.Write(exception);
                    }
                }
            }
        }

        private static string GenerateFullFolderPath(string baseFolder, string folderPrefix,
            string requestPacketIdStr)
        {
            // If the user picked a folder already named "T [5]" (case-insensitive), it is reused
            // instead of nesting "T [5]\T [5]".
            var folder = folderPrefix + " [" + requestPacketIdStr + "]";
            string fullFolderPath;
            if (baseFolder.EndsWithIgnoreCase(folder))
            {
                fullFolderPath = baseFolder;
            }
            else
            {
                fullFolderPath = Path.Combine(baseFolder, folder);
            }
            return (fullFolderPath);
        }

        private static bool CreateFullFolderPathOnDisk(string fullFolderPath)
        {
            try
            {
                // An existing target folder is deleted recursively with all its contents, so each
                // export starts from an empty folder.
                if (Directory.Exists(fullFolderPath))
                {
                    Directory.Delete(fullFolderPath, true);
                }
            }
            catch (Exception exception)
            {
                DialogFactory.ShowError("Невозможно удалить каталог. " + exception.GetRootMessage() + ".", "Ошибка");
                // If the delete fails, no new folder is created and the export stops.
                return false;
            }

            try
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(fullFolderPath);
            }
            catch (Exception exception)
            {
                DialogFactory.ShowError("Невозможно создать каталог. " + exception.GetRootMessage() + ".", "Ошибка");
                return false;
            }
            return true;
        }

        private static void ExportPacket(IExportablePackage packet)
        {
            // The database context is disposed once every file is written.
            using (var ctx = new IPOContextA())
            {
                // Example: type "T" and request id "5" give "Запрос_T [5].xml".
                var filePathReq = Path.Combine(_fullFolderPath,
                    "Запрос_" + packet.PackageTypeStr + " [" + packet.RequestPackageIdStr + "].xml");
                // The stored package row supplies the request body, the linked response and the
                // elements.
                var pack = ctx.WEB_SENT_PACKAGES.FirstOrDefault(x => x.Id == packet.Id);
                var reqDoc = new XmlDocument();
                // The body bytes are read as UTF-8 and parsed. Non-XML content throws and reaches
                // the catch in ExportPackets.
                reqDoc.LoadXml(Encoding.UTF8.GetString(pack.PackageBody.Data));
                reqDoc.Save(filePathReq);

                // A response file is written only when a received package is linked. Its name uses
                // the response's own PacketId in upper case.
                if (pack.ReceivedPackage != null)
                {
                    var filePathResp = Path.Combine(_fullFolderPath,
                        "Ответ_" + packet.PackageTypeStr + " [" + pack.ReceivedPackage.PacketId.ToString().ToUpper() +
                        "].xml");
                    var respData = Encoding.UTF8.GetString(pack.ReceivedPackage.PackageBody.Data);
                    // Text containing "Content-Type:" (case-insensitive) is written unchanged
                    // instead of being parsed as XML.
                    if (respData.ContainsIgnoreCase("Content-Type:"))
                    {
                        File.WriteAllText(filePathResp, respData);
                    }
                    else
                    {
                        var respDoc = new XmlDocument();
                        respDoc.LoadXml(respData);
                        respDoc.Save(filePathResp);
                    }
                }
                // Extra files are written only for the three listed package types. Other types
                // export just the request and response.
                switch (packet.PackageType)
                {
                    case IntegraService.PackageType.CaseItem:
                        if (pack.Elements != null)
                        {
                            foreach (var elem in pack.Elements)
                            {
                                if (elem.XmlPSO != null)
                                {
                                    // The name uses the package's Pso number and year, not the
                                    // element's, e.g. "XML_ПСО [12] за [2020] год.xml".
                                    var filePathPSO = Path.Combine(_fullFolderPath,
                                        string.Format("XML_ПСО [{0}] за [{1}] год.xml", pack.Pso.NumberIndex, pack.Pso.Year)
                                        );
                                    var xml = new XmlDocument();
                                    xml.LoadXml(Encoding.UTF8.GetString(elem.XmlPSO.IpoFile.FileContent.Content));
                                    xml.Save(filePathPSO);
                                }
                                if (elem.XmlDelo != null)
                                {
                                    // Example: number 7, open year 2019, close year 2020,
                                    // inventory index 3 give "XML_Дело [7] за
                                    // [2019-2020]-[3].xml".
                                    var filePath = Path.Combine(_fullFolderPath,
                                        string.Format("XML_Дело [{0}] за [{1}-{2}]-[{3}].xml",
                                            elem.XmlDelo.NumberIndex,
                                            elem.XmlDelo.OpenTs.Year,
                                            elem.XmlDelo.ClosedTs.Year,
                                            elem.XmlDelo.IndexInInventory));
                                    var xml = new XmlDocument();
                                    xml.LoadXml(Encoding.UTF8.GetString(elem.XmlDelo.AssociatedIpoFile.FileContent.Content));
                                    xml.Save(filePath);
                                }
                            }
                        }
                        break;
                    case IntegraService.PackageType.ElectronicDocActive:
                        if (pack.Elements != null)
                        {
                            foreach (var elem in pack.Elements)
                            {
                                if (elem.XmlInnInv != null)
                                {
                                    // The case item is found through its link to this inventory
                                    // XML. If no item matches, the element is skipped.
                                    var item = ctx.DELO_XML_ITEMS.FirstOrDefault(x => x.XmlInInv != null && x.XmlInInv.Id == elem.XmlInnInv.Id);
                                    if (item != null)
                                    {
                                        var filePath = Path.Combine(_fullFolderPath,
                                            string.Format("XML_ВО дела [{0}] за [{1}-{2}].xml",
                                                item.NumberIndex,
                                                item.OpenTs.Year,
                                                item.ClosedTs.Year)
                                            );
                                        var xml = new XmlDocument();
                                        xml.LoadXml(Encoding.UTF8.GetString(elem.XmlInnInv.GeneratedIpoFile.FileContent.Content));
                                        xml.Save(filePath);
                                    }
                                }                           
                            }
                        }
                        break;
                    case IntegraService.PackageType.DocumentInfo:
                        // Documents are identified by every DocumentHash element in the request
                        // XML, at any depth.
                        var root = reqDoc.DocumentElement;
                        var hashes = root.GetElementsByTagName("DocumentHash");
                        foreach (XmlNode hashNode in hashes)
                        {
                            // Each hash's text is matched against the stored HashEDMetadata of
                            // document items.
                            var doc = ctx.DOC_XML_ITEMS.FirstOrDefault(x => x.HashEDMetadata == hashNode.InnerText);
                            // The identification code and the short date depend on the data and
                            // the culture. Both go through RemoveInvalidFileNameChars before they
                            // become part of the file name.
                            var safeIdCode = doc.IdentificationCode.RemoveInvalidFileNameChars();
                            var filePath = Path.Combine(_fullFolderPath, "XML_Документ [" + safeIdCode + "] от [" + doc.CreateTs.ToShortDateString().RemoveInvalidFileNameChars() + "].xml");
                            var xml = new XmlDocument();
                            xml.LoadXml(Encoding.UTF8.GetString(doc.GeneratedIpoFile.FileContent.Content));
                            xml.Save(filePath);
                        }
                        break;
                }
            }
        }
    }
}
