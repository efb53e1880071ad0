/*
 * Each read and write loads the whole file again, so nothing is cached between calls, and every
 * WriteValue rewrites all the lines. Reading and writing both find the first matching section
 * header, then the first matching key between that header and the next one. IniFile fixes the path
 * to Setting.ini in the program's base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Win_Elite_App
{
    /// <summary>
    /// Reads and writes keys of an INI file (Setting.ini, the backup record files). Section and
    /// key names are matched without regard to case; a missing file, section or key reads as "".
    /// </summary>
    public class RWIni
    {
        public string path;

        public RWIni(string INIPath)
        {
            path = INIPath;
        }

        public void WriteValue(string Section, string Key, string Value)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            int sectionLine = FindSection(lines, Section);
            // A missing section, or a missing file, is added at the end as a header followed by
            // this one key.
            if (sectionLine < 0)
            {
                lines.Add("[" + Section + "]");
                lines.Add(Key + "=" + Value);
            }
            else
            {
                int keyLine = FindKey(lines, sectionLine, Key);
                if (keyLine >= 0)
                {
                    // The whole line is replaced, so the key takes the caller's casing.
                    lines[keyLine] = Key + "=" + Value;
                }
                else
                {
                    // The key goes after the last non-blank line of its section.
                    int insertAt = sectionLine + 1;
                    // Example: for "[A]", "x=1", "", "[B]", insertAt ends at 2, so "y=2" goes
                    // after "x=1" and the blank line stays before "[B]".
                    for (int i = sectionLine + 1; i < lines.Count && !IsSection(lines[i]); i++)
                    {
                        if (lines[i].Trim().Length > 0)
                            insertAt = i + 1;
                    }
                    lines.Insert(insertAt, Key + "=" + Value);
                }
            }
            File.WriteAllLines(path, lines.ToArray(), Encoding.UTF8);
        }

        public string ReadValue(string Section, string Key)
        {
            if (!File.Exists(path))
                return "";
            List<string> lines = new List<string>(File.ReadAllLines(path));
            int sectionLine = FindSection(lines, Section);
            if (sectionLine < 0)
                return "";
            int keyLine = FindKey(lines, sectionLine, Key);
            if (keyLine < 0)
                return "";
            string line = lines[keyLine];
            // Only the first '=' splits the line, so "k = a=b" reads as "a=b".
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        private static bool IsSection(string line)
        {
            string t = line.Trim();
            return t.StartsWith("[") && t.EndsWith("]");
        }

        private static int FindSection(List<string> lines, string section)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                // The name inside the brackets is trimmed, so "[ OTBPlan ]" matches "OTBPlan"; the
                // first match wins.
                if (IsSection(lines[i]) && string.Equals(lines[i].Trim().Trim('[', ']').Trim(), section, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private static int FindKey(List<string> lines, int sectionLine, string key)
        {
            for (int i = sectionLine + 1; i < lines.Count && !IsSection(lines[i]); i++)
            {
                int eq = lines[i].IndexOf('=');
                // eq > 0 skips lines that have no '=' or begin with one; if a key appears twice,
                // its first line is used.
                if (eq > 0 && string.Equals(lines[i].Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}

namespace Ini
{
    /// <summary>
    /// The INI file of the layout page; it reads and writes through RWIni.
    /// </summary>
    public class IniFile : Win_Elite_App.RWIni
    {
        public IniFile() : base(AppDomain.CurrentDomain.BaseDirectory + "\\Setting.ini")
        {
        }
    }
}
