/*
 * Reads an INI file line by line into an ordered list of sections, each holding key/value pairs.
 * Blank lines and lines starting with ';' or '#' are skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EdExtensions
{
    /// <summary>
    /// Чтение INI-файла: секции с заголовком (как в файле, с квадратными скобками) и их значения
    /// </summary>
    public static class IniParser
    {
        public static IniFile Parse(string path)
        {
            var file = new IniFile();
            IniSection current = null;

            foreach (var rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The caption keeps its brackets, so a section is found as "[Main]", not
                    // "Main". A repeated caption becomes a separate section.
                    current = new IniSection(line);
                    file.Sections.Add(current);
                    continue;
                }

                int eq = line.IndexOf('=');
                // Lines before the first section header and lines without '=' are ignored.
                if (current == null || eq < 0)
                    continue;

                // Only the first '=' splits the line, so "a = b=c" stores key "a" with value
                // "b=c". A repeated key overwrites the earlier value, and keys match regardless of
                // case.
                current.Values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }

            return file;
        }
    }

    public class IniFile
    {
        public List<IniSection> Sections { get; } = new List<IniSection>();
    }

    public class IniSection
    {
        public IniSection(string caption)
        {
            Caption = caption;
        }

        public string Caption { get; }

        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
