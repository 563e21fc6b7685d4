using System;
using System.Collections.Generic;
using System.IO;

namespace MiteVik
{
    /// <summary>
    /// The settings file: [Section] headers and key=value lines. Section and key names compare
    /// ignoring case, and a write leaves every other line as it was.
    /// </summary>
    class IniFile
    {
        private string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// A key with an empty value counts as missing.
        /// </summary>
        public bool KeyExists(string key, string section)
        {
            return Read(key, section).Length > 0;
        }

        /// <summary>
        /// Gives the key's value, trimmed, or "" when the key or the file is missing.
        /// </summary>
        public string Read(string key, string section)
        {
            List<string> lines = ReadLines();
            int end;
            int index = Find(lines, key, section, out end);
            return index < 0 ? "" : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Replaces the key's value, or adds the key at the end of its section, or adds the section
        /// at the end of the file, which is created when it doesn't exist.
        /// </summary>
        public void Write(string key, string value, string section)
        {
            List<string> lines = ReadLines();
            int end;
            int index = Find(lines, key, section, out end);
            if (index >= 0)
                lines[index] = key + "=" + value;
            else if (end >= 0)
                lines.Insert(end, key + "=" + value);
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(key + "=" + value);
            }
            File.WriteAllLines(path, lines);
        }

        private List<string> ReadLines()
        {
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        /// <summary>
        /// Gives the index of the key's line in the section, or -1. end is the index after the
        /// section's last line that is not blank, or -1 when there is no such section.
        /// </summary>
        private static int Find(List<string> lines, string key, string section, out int end)
        {
            bool inSection = false;
            end = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = String.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                        end = i + 1;
                    continue;
                }
                if (!inSection || line.Length == 0)
                    continue;
                end = i + 1;
                int equals = line.IndexOf('=');
                if (equals > 0 && String.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
