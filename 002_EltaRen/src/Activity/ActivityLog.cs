using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Activity
{
    /// <summary>One line of the shift activity feed.</summary>
    internal class ActivityEntry
    {
        public string Id { get; set; }
        public DateTime At { get; set; }
        /// <summary>Category, e.g. duty_on, id_check, arrest_logged, case_resolved.</summary>
        public string Type { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string PedId { get; set; }
        public string PedName { get; set; }
    }

    /// <summary>The officer's activity feed (activity.json), newest first, capped at <see cref="MaxEntries"/>.</summary>
    internal static class ActivityLog
    {
        private const int MaxEntries = 500;
        private static readonly object _lock = new object();
        private static List<ActivityEntry> _entries = new List<ActivityEntry>();
        private static string _path;

        public static event Action LogChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<List<ActivityEntry>>(_path, "ActivityLog");
            lock (_lock) _entries = loaded?.Where(e => e != null).OrderByDescending(e => e.At).Take(MaxEntries).ToList() ?? new List<ActivityEntry>();
            JsonFile.Raise(LogChanged, "ActivityLog.LogChanged");
        }

        /// <summary>A copy of the feed, newest first.</summary>
        public static List<ActivityEntry> All()
        {
            lock (_lock) return _entries.ToList();
        }

        /// <summary>Adds an entry at the top of the feed.</summary>
        public static void Log(string category, string headline, string detail = null, string pedId = null, string pedName = null)
        {
            var e = new ActivityEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                At = DateTime.Now,
                Type = category,
                Title = headline,
                Subtitle = detail,
                PedId = pedId,
                PedName = pedName,
            };
            lock (_lock)
            {
                _entries.Insert(0, e);
                if (_entries.Count > MaxEntries) _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
                JsonFile.Save(_path, _entries, "ActivityLog");
            }
            JsonFile.Raise(LogChanged, "ActivityLog.LogChanged");
        }
    }
}
