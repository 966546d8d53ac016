/*
 * Reads and writes key=value settings grouped under [section] headers in a text file. The whole
 * file is read again on every call and written again in full on every set. One static lock covers
 * all instances, so calls on any IniFile in the process run one at a time. FindKey is the shared
 * lookup: it gives both the line of the key and the insertion point for a new key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace CommonUtil
{
    /// <summary>
    /// INI ファイル ([section] と key=value の行)。値は読み書きのたびにファイルから読む。
    /// ファイルが無い場合、GetValue は既定値を返し、SetValue は create が true のときだけ作成する。
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class IniFile
    {
        private static readonly object _lock = new();
        private readonly string _path;
        private readonly Encoding _encoding;

        public IniFile(string path, Encoding? encoding = null, bool create = false)
        {
            _path = path;
            // Defaults to UTF-8 without a byte order mark.
            _encoding = encoding ?? new UTF8Encoding(false);
            if (create && !FileUtil.ExistsFile(path))
            {
                FileUtil.CreateFileAndDir(Path.GetDirectoryName(path) ?? string.Empty, Path.GetFileName(path));
            }
        }

        /// <summary>
        /// 文字列値を取得する
        /// </summary>
        public string GetValue(string section, string key, string defaultValue)
        {
            lock (_lock)
            {
                List<string> lines = ReadLines();
                int index = FindKey(lines, section, key, out _);
                // Returns everything after the first '=' and trims it, so "Lang = en" gives "en",
                // and "a=b=c" looked up as key a gives "b=c".
                return index < 0 ? defaultValue : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            }
        }

        /// <summary>
        /// 数値を取得する。数値でない場合は既定値
        /// </summary>
        public int GetValue(string section, string key, int defaultValue)
        {
            // A missing key yields an empty string, which fails to parse and falls back to the
            // default. " 42 " parses as 42 because the string value is already trimmed.
            return int.TryParse(GetValue(section, key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        }

        /// <summary>
        /// 文字列値を設定する
        /// </summary>
        public void SetValue(string section, string key, string value, bool create = false)
        {
            lock (_lock)
            {
                // Without create, a missing file makes the call a silent no-op.
                if (!create && !FileUtil.ExistsFile(_path))
                {
                    return;
                }
                List<string> lines = ReadLines();
                int index = FindKey(lines, section, key, out int sectionEnd);
                string line = key + "=" + value;
                if (index >= 0)
                {
                    // The whole line is rewritten as key=value, so the original spacing around '='
                    // is lost.
                    lines[index] = line;
                }
                else if (sectionEnd >= 0)
                {
                    // Puts the new key after the section's last non-blank line, ahead of any blank
                    // lines before the next header.
                    lines.Insert(sectionEnd, line);
                }
                else
                {
                    lines.Add("[" + section + "]");
                    lines.Add(line);
                }
                FileUtil.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)) ?? string.Empty);
                File.WriteAllLines(_path, lines, _encoding);
            }
        }

        /// <summary>
        /// 数値を設定する
        /// </summary>
        public void SetValue(string section, string key, int value, bool create = false)
        {
            SetValue(section, key, value.ToString(CultureInfo.InvariantCulture), create);
        }

        private List<string> ReadLines()
        {
            return File.Exists(_path) ? new List<string>(File.ReadAllLines(_path, _encoding)) : new List<string>();
        }

        /// <summary>
        /// キーの行番号 (無ければ -1) と、セクションの最後の行の次の行番号 (セクションが無ければ -1)
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    inSection = line[1..^1].Trim().CompareNoCase(section);
                    if (inSection)
                    {
                        sectionEnd = i + 1;
                    }
                    continue;
                }
                if (!inSection || line.Length == 0)
                {
                    continue;
                }
                // Only non-blank lines inside the section move sectionEnd. For example, looking up
                // y in A within ["[A]","x=1","","[B]"] returns -1 with sectionEnd 2, so a new key
                // lands before the blank line.
                sectionEnd = i + 1;
                int eq = line.IndexOf('=');
                if (eq > 0 && line[..eq].Trim().CompareNoCase(key))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
