using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CalroFen
{
    /// <summary>
    /// Reads and writes a profile (.ini or .inf) file by the Windows profile-file rules: section and
    /// key names match regardless of case, and keys and values are trimmed.
    /// </summary>
    public class IniFile
    {
        private readonly string Path;
        private Encoding FileEncoding = new UTF8Encoding(false);

        public IniFile(string iniPath)
        {
            Path = iniPath;
        }

        /// <summary>
        /// Value of key in section, or "" when either is absent.
        /// </summary>
        public string Read(string key, string section)
        {
            List<string> lines = ReadLines();
            int line = FindKey(lines, key, section);
            return line < 0 ? "" : lines[line].Substring(lines[line].IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Replaces the value of key, or adds the key at the end of its section, adding the section
        /// and creating the file when needed.
        /// </summary>
        public void Write(string key, string value, string section)
        {
            List<string> lines = ReadLines();
            string entry = key.Trim() + "=" + value.Trim();
            int line = FindKey(lines, key, section);
            if (line >= 0)
            {
                lines[line] = entry;
            }
            else
            {
                int start = FindSection(lines, section);
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    lines.Add(entry);
                }
                else
                {
                    // After the section's last line that is not blank.
                    int end = start;
                    for (int i = start + 1; i < lines.Count && !IsSection(lines[i]); i++)
                    {
                        if (lines[i].Trim() != "")
                        {
                            end = i;
                        }
                    }
                    lines.Insert(end + 1, entry);
                }
            }
            WriteLines(lines);
        }

        /// <summary>
        /// Removes the key's line from its section.
        /// </summary>
        public void DeleteKey(string key, string section)
        {
            List<string> lines = ReadLines();
            int line = FindKey(lines, key, section);
            if (line >= 0)
            {
                lines.RemoveAt(line);
                WriteLines(lines);
            }
        }

        /// <summary>
        /// The file's lines, none when it does not exist; keeps its encoding for WriteLines.
        /// </summary>
        private List<string> ReadLines()
        {
            List<string> lines = new List<string>();
            if (!File.Exists(Path))
            {
                return lines;
            }
            using (StreamReader reader = new StreamReader(Path, FileEncoding, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                FileEncoding = reader.CurrentEncoding;
            }
            return lines;
        }

        private void WriteLines(List<string> lines)
        {
            File.WriteAllText(Path, string.Join("\r\n", lines) + "\r\n", FileEncoding);
        }

        private static bool IsSection(string line)
        {
            return line.TrimStart().StartsWith("[");
        }

        private static int FindSection(List<string> lines, string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]") &&
                    string.Equals(line.Substring(1, line.Length - 2).Trim(), section.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }

        private static int FindKey(List<string> lines, string key, string section)
        {
            int start = FindSection(lines, section);
            for (int i = start + 1; start >= 0 && i < lines.Count && !IsSection(lines[i]); i++)
            {
                int equals = lines[i].IndexOf('=');
                if (equals > 0 && string.Equals(lines[i].Substring(0, equals).Trim(), key.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
