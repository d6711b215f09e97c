/*
 * Keeps most-recently-used string lists, one text file per MruKind, with one item per line, in a
 * SolteTia folder under the user's local application data. ReadItems returns an empty array when
 * the file does not exist. AddItem adds to the caller's collection and rewrites the file sorted
 * and without duplicates.
 */
using EdExtensions;
using SolteTia.Enums;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace SolteTia
{
    public static class MruHelper
    {
        private static readonly string _folderPath;

        static MruHelper()
        {
            _folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolteTia");
        }

        private static void CheckPath()
        {
            if (!Directory.Exists(_folderPath))
                Directory.CreateDirectory(_folderPath);
        }

        public static string[] ReadItems(MruKind mruName)
        {
            var res = new string[0];

            CheckPath();

            var path = Path.Combine(_folderPath, $"{mruName}.txt");
            if (File.Exists(path))
                res = File.ReadAllLines(path);

            return res;
        }
        public static void AddItem(MruKind mruName, ObservableCollection<string> items, string item)
        {
            // Duplicates are found ignoring case. When the item is already there, neither the
            // collection nor the file changes.
            if (items.Any(x => x.EqualsIgnoreCase(item))) return;

            CheckPath();

            items.Add(item);
            var path = Path.Combine(_folderPath, $"{mruName}.txt");
            File.WriteAllLines(path, items.Distinct().OrderBy(x => x));
        }
    }
}
