using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LordaRio.Protection
{
    /// <summary>
    /// A plain INI file writer ([section] and key=value lines).
    /// </summary>
    internal class IniFile
    {
        private readonly string _path;

        public IniFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Sets a value; a null key deletes the section and a null value deletes the key.
        /// </summary>
        public void IniWriteValue(string section, string key, string value)
        {
            var lines = File.Exists(_path) ? File.ReadAllLines(_path).ToList() : new List<string>();
            int start = lines.FindIndex(l => string.Equals(l.Trim(), "[" + section + "]", StringComparison.OrdinalIgnoreCase));
            int end = start < 0 ? -1 : lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0)
            {
                end = lines.Count;
            }
            if (key == null)
            {
                if (start >= 0)
                {
                    lines.RemoveRange(start, end - start);
                }
            }
            else
            {
                if (start < 0)
                {
                    lines.Add("[" + section + "]");
                    start = lines.Count - 1;
                    end = lines.Count;
                }
                int at = lines.FindIndex(start + 1, end - start - 1,
                    l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
                if (at >= 0)
                {
                    lines.RemoveAt(at);
                    end--;
                }
                if (value != null)
                {
                    lines.Insert(at >= 0 ? at : end, key + "=" + value);
                }
            }
            File.WriteAllLines(_path, lines);
        }
    }
}
