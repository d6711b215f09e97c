/*
 * Keeps most-recently-used string lists, one text file per MruKind named after the kind, in a
 * SolteTia folder under local application data that CheckPath creates on demand.
 */
using EdExtensions;
using SolteTia.Enums;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace MELVILIA.AIS.App
{
    public static class MruHelper
    {
        private static readonly string _folderPath;

        static MruHelper()
        {
            _folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "SolteTia");
        }

        private static void CheckPath()
        {
            if (!Directory.Exists(_folderPath)) Directory.CreateDirectory(_folderPath);
        }

        public static string[] ReadItems(MruKind mruName)
        {
            string[] items = new string[0];

            CheckPath();

            var fileName = Path.Combine(_folderPath, string.Format("{0}.txt", mruName));
            if (File.Exists(fileName))
                items = File.ReadAllLines(fileName);

            return items;
        }

        public static void AddItem(MruKind mruName, ObservableCollection<string> items, string item)
        {
            // Items already present according to EqualsIgnoreCase are skipped. Otherwise the item
            // is appended to the collection and the whole list is rewritten sorted, so the file
            // order can differ from the collection order.
            if (items.Any(x => x.EqualsIgnoreCase(item)))
                return;

            CheckPath();

            items.Add(item);
            var fileName = Path.Combine(_folderPath, string.Format("{0}.txt", mruName));
            File.WriteAllLines(fileName, items.Distinct().OrderBy(x => x));
        }
    }
}
