/*
 * Keeps the paths of the program's working folders, all under one home directory, and makes sure
 * they exist on disk. HomeDir has to be assigned before UpdateDirectories runs; that call derives
 * each folder path from HomeDir and creates any missing folder, and until then the folder
 * properties stay null. ClearTemp empties the TEMP folder that UpdateDirectories set up.
 */
using System.IO;

namespace SolteTia.Constants {
    public static class AppFolders {
        public static string HomeDir { get; set; }
        public static string Folder_IN { get; private set; }
        public static string Folder_OUT { get; private set; }
        public static string Folder_TEMP { get; private set; }
        public static string Folder_EXPORT { get; private set; }
        public static string Folder_LOGS { get; private set; }
        public static string Folder_RCFILES { get; private set; }
        public static string Folder_DelFilesFromRK { get; private set; }
        public static string Folder_PrintDocuments { get; private set; }
        /// <summary>
        /// Each path is HomeDir plus a fixed subfolder name, so a HomeDir of C:\Work gives
        /// Folder_IN as C:\Work\IN; a null HomeDir makes Path.Combine throw before any folder is
        /// created.
        /// </summary>
        public static void UpdateDirectories() {
            Folder_IN = Path.Combine(HomeDir, "IN");
            Folder_OUT = Path.Combine(HomeDir, "OUT");
            Folder_TEMP = Path.Combine(HomeDir, "TEMP");
            Folder_EXPORT = Path.Combine(HomeDir, "EXPORT");
            Folder_LOGS = Path.Combine(HomeDir, "LOGS");
            Folder_RCFILES = Path.Combine(HomeDir, "RCFILES");
            Folder_DelFilesFromRK = Path.Combine(HomeDir, "DelFilesFromRK");
            Folder_PrintDocuments = Path.Combine(HomeDir, "PrintDocuments");

            EdExtensions.EdDirectoryHelper.CreateIfNoExists(Folder_IN);
            EdExtensions.EdDirectoryHelper.CreateIfNoExists(Folder_OUT);
            EdExtensions.EdDirectoryHelper.CreateIfNoExists(Folder_TEMP);
            EdExtensions.EdDirectoryHelper.CreateIfNoExists(Folder_EXPORT);
            EdExtensions.EdDirectoryHelper.CreateIfNoExists(Folder_LOGS);
            EdExtensions.EdDirectoryHelper.CreateIfNoExists(Folder_RCFILES);
            EdExtensions.EdDirectoryHelper.CreateIfNoExists(Folder_DelFilesFromRK);
            EdExtensions.EdDirectoryHelper.CreateIfNoExists(Folder_PrintDocuments);
        }
        public static void ClearTemp() {
            // Files are deleted one at a time and a failed delete is ignored, so one locked file
            // does not stop the rest.
            string[] files = Directory.GetFiles(Folder_TEMP, "*.*", SearchOption.AllDirectories);
            foreach (string file in files) {
                try {
                    File.Delete(file);
                } catch { }
            }
            // Subfolders are removed after the files; a recursive delete of a parent also removes
            // its listed children, so later deletes may fail and are skipped.
            string[] dirs = Directory.GetDirectories(Folder_TEMP, "*.*", SearchOption.AllDirectories);
            foreach (string dir in dirs) {
                try {
                    Directory.Delete(dir,true);
                } catch { }
            }
        }
    }
}
