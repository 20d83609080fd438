using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EltaRen.Core;

namespace EltaRen.Reports
{
    /// <summary>
    /// Case numbers per prefix and year (report-numbers.json), e.g. "R-2025-00042": R reports,
    /// A arrests, C citations, I inspections. Sequences restart at 1 each year.
    /// </summary>
    internal static class ReportNumberStore
    {
        private static readonly Regex Format = new Regex(@"^([A-Z]+)-(\d{4})-(\d+)$");
        private static readonly object _lock = new object();
        /// <summary>Last sequence used, keyed "PREFIX-YEAR".</summary>
        private static Dictionary<string, int> _last = new Dictionary<string, int>();
        private static string _path;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<Dictionary<string, int>>(_path, "ReportNumberStore");
            lock (_lock) _last = loaded ?? new Dictionary<string, int>();
        }

        /// <summary>Takes the next number for the prefix and saves the counter.</summary>
        public static string Allocate(string prefix)
        {
            lock (_lock)
            {
                string key = Key(prefix, DateTime.Now.Year);
                _last.TryGetValue(key, out int seq);
                _last[key] = ++seq;
                JsonFile.Save(_path, _last, "ReportNumberStore");
                return Make(prefix, DateTime.Now.Year, seq);
            }
        }

        /// <summary>The number <see cref="Allocate"/> would hand out next, without taking it.</summary>
        public static string Peek(string prefix)
        {
            lock (_lock)
            {
                _last.TryGetValue(Key(prefix, DateTime.Now.Year), out int seq);
                return Make(prefix, DateTime.Now.Year, seq + 1);
            }
        }

        public static bool TryParse(string number, out string prefix, out int year, out int seq)
        {
            prefix = null;
            year = seq = 0;
            var m = Format.Match(number?.Trim() ?? "");
            if (!m.Success || !int.TryParse(m.Groups[3].Value, out seq)) return false;
            prefix = m.Groups[1].Value;
            year = int.Parse(m.Groups[2].Value);
            return true;
        }

        /// <summary>Raises the counter so the next number comes after one already in use.</summary>
        public static void EnsureAtLeast(string prefix, int year, int seq)
        {
            lock (_lock)
            {
                string key = Key(prefix, year);
                if (_last.TryGetValue(key, out int have) && have >= seq) return;
                _last[key] = seq;
                JsonFile.Save(_path, _last, "ReportNumberStore");
            }
        }

        private static string Key(string prefix, int year) => (prefix ?? "R").ToUpperInvariant() + "-" + year;

        private static string Make(string prefix, int year, int seq) => Key(prefix, year) + "-" + seq.ToString("D5");
    }
}
