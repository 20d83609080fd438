// Stand-in for the game host's InitializationFile: a plain INI file read and written on disk.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
namespace Rage
{
    public class InitializationFile
    {
        static readonly object io = new object();
        public InitializationFile(string fileName) { FileName = fileName; }
        public string FileName { get; }
        public bool Exists() => File.Exists(FileName);
        public void Create() { lock (io) { var d = Path.GetDirectoryName(Path.GetFullPath(FileName)); Directory.CreateDirectory(d); if (!Exists()) File.WriteAllText(FileName, ""); } }
        public void Delete() { lock (io) if (Exists()) File.Delete(FileName); }
        List<string> Lines() { lock (io) return Exists() ? File.ReadAllLines(FileName).ToList() : new List<string>(); }
        static string Sec(string l) { l = l.Trim(); return l.StartsWith("[") && l.Contains("]") ? l.Substring(1, l.IndexOf(']') - 1).Trim() : null; }
        /// <summary>Index of the key's line (or -1) and the index after the section's last line (or -1 if no such section).</summary>
        static (int key, int end) Find(List<string> lines, string section, string key)
        {
            int keyAt = -1, end = -1; bool inSec = false;
            for (int i = 0; i < lines.Count; i++)
            {
                var s = Sec(lines[i]);
                if (s != null) { inSec = s.Equals(section, StringComparison.OrdinalIgnoreCase); if (inSec) end = i + 1; continue; }
                if (!inSec) continue;
                var t = lines[i].Trim();
                if (t.Length > 0 && t[0] != ';' && t[0] != '#') end = i + 1;
                int eq = t.IndexOf('=');
                if (eq > 0 && keyAt < 0 && t.Substring(0, eq).Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) keyAt = i;
            }
            return (keyAt, end);
        }
        public string ReadString(string section, string key, string defaultValue = "")
        {
            var lines = Lines(); int i = Find(lines, section, key).key;
            return i < 0 ? defaultValue : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }
        string Raw(string section, string key) { var s = ReadString(section, key, null); return string.IsNullOrEmpty(s) ? null : s; }
        public bool ReadBoolean(string section, string key, bool defaultValue = false)
        {
            var s = Raw(section, key); if (s == null) return defaultValue;
            return bool.TryParse(s, out var b) ? b : int.TryParse(s, out var n) ? n != 0 : defaultValue;
        }
        public int ReadInt32(string section, string key, int defaultValue = 0) => int.TryParse(Raw(section, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public double ReadDouble(string section, string key, double defaultValue = 0) => double.TryParse(Raw(section, key), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public T ReadEnum<T>(string section, string key, T defaultValue) where T : struct
        {
            var s = Raw(section, key);
            return s != null && Enum.TryParse<T>(s, true, out var v) ? v : defaultValue;
        }
        public void Write(string section, string key, string value)
        {
            lock (io)
            {
                var lines = Lines(); var (k, end) = Find(lines, section, key); var line = $"{key}={value}";
                if (k >= 0) lines[k] = line;
                else if (end >= 0) lines.Insert(end, line);
                else { if (lines.Count > 0 && lines[lines.Count - 1].Trim() != "") lines.Add(""); lines.Add($"[{section}]"); lines.Add(line); }
                var d = Path.GetDirectoryName(Path.GetFullPath(FileName)); Directory.CreateDirectory(d);
                File.WriteAllLines(FileName, lines);
            }
        }
        public void Write(string section, string key, bool value) => Write(section, key, value ? "true" : "false");
        public void Write(string section, string key, int value) => Write(section, key, value.ToString(CultureInfo.InvariantCulture));
        public void Write(string section, string key, float value) => Write(section, key, value.ToString(CultureInfo.InvariantCulture));
    }
}
