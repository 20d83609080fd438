using System;
using System.Collections.Generic;

namespace EltaRen.Core
{
    /// <summary>Saved desktop position of one MDT icon.</summary>
    internal class IconPos
    {
        public int Page { get; set; }
        /// <summary>0–100.</summary>
        public double XPct { get; set; }
        /// <summary>0–100.</summary>
        public double YPct { get; set; }
    }

    /// <summary>Desktop icon positions by icon id (icon-layout.json).</summary>
    internal static class IconLayoutStore
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, IconPos> _positions = new Dictionary<string, IconPos>(StringComparer.OrdinalIgnoreCase);
        private static string _path;

        public static event Action LayoutChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<Dictionary<string, IconPos>>(_path, "IconLayoutStore");
            lock (_lock)
                _positions = new Dictionary<string, IconPos>(loaded ?? new Dictionary<string, IconPos>(), StringComparer.OrdinalIgnoreCase);
            JsonFile.Raise(LayoutChanged, "IconLayoutStore.LayoutChanged");
        }

        /// <summary>A copy of every saved position.</summary>
        public static Dictionary<string, IconPos> Snapshot()
        {
            lock (_lock)
            {
                var copy = new Dictionary<string, IconPos>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in _positions)
                    copy[kv.Key] = new IconPos { Page = kv.Value.Page, XPct = kv.Value.XPct, YPct = kv.Value.YPct };
                return copy;
            }
        }

        public static void SetPosition(string id, int page, double xPct, double yPct)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            lock (_lock)
            {
                _positions[id] = new IconPos { Page = page, XPct = xPct, YPct = yPct };
                JsonFile.Save(_path, _positions, "IconLayoutStore");
            }
            JsonFile.Raise(LayoutChanged, "IconLayoutStore.LayoutChanged");
        }

        /// <summary>Forgets every position so the page falls back to its default grid.</summary>
        public static void Reset()
        {
            lock (_lock)
            {
                _positions.Clear();
                JsonFile.Save(_path, _positions, "IconLayoutStore");
            }
            JsonFile.Raise(LayoutChanged, "IconLayoutStore.LayoutChanged");
        }
    }
}
