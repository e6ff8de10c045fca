using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CollectFrameSpacing
{
    /// <summary>
    /// Reads and writes an INI file by the rules of Windows' private profile files: key=value lines
    /// under [section] headers, names matched without regard to case.
    /// </summary>
    class IniFile
    {
        public string Path;

        /// <summary>
        /// Gives "" when the file, the section or the key is missing.
        /// </summary>
        public string Read(string key, string section)
        {
            var lines = ReadLines();
            int end;
            var index = Find(lines, key, section, out end);
            return index < 0 ? "" : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Changes the key in place, or adds it to its section, or adds the section at the end;
        /// every other line stays as it was.
        /// </summary>
        public void Write(string key, string value, string section)
        {
            var lines = ReadLines();
            var entry = key + "=" + value;
            int end;
            var index = Find(lines, key, section, out end);
            if (index >= 0)
            {
                lines[index] = entry;
            }
            else if (end >= 0)
            {
                lines.Insert(end, entry);
            }
            else
            {
                lines.Add("[" + section + "]");
                lines.Add(entry);
            }
            File.WriteAllLines(Path, lines);
        }

        private List<string> ReadLines()
        {
            return File.Exists(Path) ? File.ReadAllLines(Path).ToList() : new List<string>();
        }

        /// <summary>
        /// Gives the index of the key's line, or -1; end is the index after the section's last
        /// non-blank line, or -1 when the section is missing.
        /// </summary>
        private static int Find(List<string> lines, string key, string section, out int end)
        {
            end = -1;
            var inSection = false;
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("["))
                {
                    inSection = string.Equals(line.Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        end = i + 1;
                    }
                }
                else if (inSection && line != "")
                {
                    end = i + 1;
                    var equals = line.IndexOf('=');
                    if (equals > 0 && string.Equals(line.Substring(0, equals).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
    }
}
