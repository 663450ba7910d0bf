/*
 * Reads and writes key=value pairs in the INI file named by FILEPATH. Every call reads all lines,
 * and every write rewrites the whole file. Both use FindKey, which matches section and key names
 * without regard to case and reports where a new key would go.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace STMTCPClient.DB
{
    /// <summary>
    /// INI 文件读写（纯托管实现，不依赖 kernel32），文件路径为 FILEPATH。
    /// </summary>
    public static class IniHelper
    {
        /// <summary>
        /// With the default empty path, Read finds no file and returns def.
        /// </summary>
        public static string FILEPATH = "";

        /// <summary>
        /// 读取 [section] 中 key 的值；文件、节或键不存在时返回 def。结果最多 size - 1 个字符。
        /// </summary>
        public static string Read(string section, string key, string def, int size)
        {
            var lines = File.Exists(FILEPATH) ? File.ReadAllLines(FILEPATH) : new string[0];
            int index = FindKey(lines, section, key, out _);
            // The value is everything after the first '=', trimmed, so "a = b=c" gives "b=c".
            string value = index < 0 ? def : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            // size behaves like a buffer that includes a terminator: size 5 and "abcdef" give
            // "abcd", and a size of 0 or less gives "".
            return value.Length < size ? value : value.Substring(0, Math.Max(size - 1, 0));
        }

        /// <summary>
        /// 写入 [section] 中 key 的值；节或键不存在时新增。
        /// </summary>
        public static void WriteIniString(string section, string key, string value)
        {
            var lines = new List<string>(File.Exists(FILEPATH) ? File.ReadAllLines(FILEPATH) : new string[0]);
            int index = FindKey(lines.ToArray(), section, key, out int sectionEnd);
            // An existing key's line is rewritten as key=value using the key as passed in. A new
            // key goes after the section's last non-blank line. A missing section is appended at
            // the end of the file with the key.
            if (index >= 0)
                lines[index] = key + "=" + value;
            else if (sectionEnd >= 0)
                lines.Insert(sectionEnd, key + "=" + value);
            else
                lines.AddRange(new[] { "[" + section + "]", key + "=" + value });
            // This needs a usable FILEPATH; with an empty path, File.WriteAllLines throws.
            File.WriteAllLines(FILEPATH, lines);
        }

        /// <summary>
        /// 返回键所在行号（无则 -1）；sectionEnd 为该节末尾的插入位置（无此节则 -1）。
        /// </summary>
        private static int FindKey(string[] lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    // Setting sectionEnd just after the header lets an empty section receive a key
                    // right below it.
                    if (inSection) sectionEnd = i + 1;
                    continue;
                }
                // Blank lines do not move sectionEnd, so new keys go before the section's trailing
                // blank lines.
                if (!inSection || line.Length == 0) continue;
                sectionEnd = i + 1;
                int eq = line.IndexOf('=');
                // eq > 0 skips lines that start with '='. If a section name appears twice, the
                // first matching key wins, but sectionEnd points into the last such section.
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
