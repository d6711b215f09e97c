/*
 * Turns package objects or raw XML text into UTF-8 bytes on a WEB_PACKAGE_CONTENT, and writes
 * package bytes to the outgoing or incoming folder. Request and response objects share one private
 * path that serializes through XmlToStrConverter. Both save methods build the file name from the
 * id, type and subtype joined by triple underscores. A failed write is only logged, so the caller
 * carries on as if the file had been written.
 */
using EdExtensions;
using SolteTia.Constants;
using SolteTia.Database;
using SolteTia.Loggers;
using SolteTia.WebService.IntegraService;
using System;
using System.IO;
using System.Text;

namespace SolteTia
{
    public static class PackageContentProcessor
    {
        /// <summary>
        /// The two overloads accept only request or response packages, while the shared helper
        /// below takes any object.
        /// </summary>
        internal static void FillContentByPackage(ref WEB_PACKAGE_CONTENT wpc, abstractPackageResponse responsePackage)
        {
            FillContentByPackageInternal(ref wpc, responsePackage);
        }

        internal static void FillContentByPackage(ref WEB_PACKAGE_CONTENT wpc, abstractPackageRequest requestPackage)
        {
            FillContentByPackageInternal(ref wpc, requestPackage);
        }

        private static void FillContentByPackageInternal(ref WEB_PACKAGE_CONTENT wpc, object abstractPackage)
        {
            var responseMessage = XmlToStrConverter.ConvertXmlToString(abstractPackage);
            wpc.Data = Encoding.UTF8.GetBytes(responseMessage);
        }

        internal static void FillContentByString(ref WEB_PACKAGE_CONTENT wpc, string xmlText)
        {
            wpc.Data = Encoding.UTF8.GetBytes(xmlText);
        }

        public static void SaveContentToFolder_OUT(string packetId, string packetType, string packetSubType, byte[] packetContent)
        {
            // For id "ABC", type "eo" and subtype "eo" the file is "ABC___eo___eo.xml" in the
            // outgoing folder; a later package with the same three values overwrites it.
            var filePath = Path.Combine(AppFolders.Folder_OUT, $"{packetId}___{packetType}___{packetSubType}.xml");
            try
            {
                File.WriteAllBytes(filePath, packetContent);
            }
            catch (Exception ex)
            {
                TraceLogger.Instance.Write($"SaveContentToFolder_OUT: {ex.GetRootMessage()}", "SaveContentToFolder_OUT");
            }
        }

        public static void SaveContentToFolder_IN(string packetId, string packetType, string packetSubType, byte[] packetContent)
        {
            var filePath = Path.Combine(AppFolders.Folder_IN, $"{packetId}___{packetType}___{packetSubType}.xml");
            try
            {
                File.WriteAllBytes(filePath, packetContent);
            }
            catch (Exception ex)
            {
                TraceLogger.Instance.Write($"SaveContentToFolder_IN: {ex.GetRootMessage()}", "SaveContentToFolder_IN");
            }
        }
    }
}
