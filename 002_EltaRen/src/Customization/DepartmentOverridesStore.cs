using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;
using EltaRen.Progression;

namespace EltaRen.Customization
{
    /// <summary>The officer's renaming of a built-in department; null fields keep the stock value.</summary>
    internal class DepartmentOverride
    {
        public string DisplayName { get; set; }
        public List<string> Ranks { get; set; }
        public string BadgeArt { get; set; }
    }

    /// <summary>Overrides of the built-in departments' names and rank ladders (department-overrides.json).</summary>
    internal static class DepartmentOverridesStore
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, DepartmentOverride> _items = new Dictionary<string, DepartmentOverride>(StringComparer.OrdinalIgnoreCase);
        private static string _path;

        public static event Action OverridesChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<Dictionary<string, DepartmentOverride>>(_path, "DepartmentOverridesStore");
            lock (_lock) _items = new Dictionary<string, DepartmentOverride>(loaded ?? new Dictionary<string, DepartmentOverride>(), StringComparer.OrdinalIgnoreCase);
            JsonFile.Raise(OverridesChanged, "DepartmentOverridesStore.OverridesChanged");
        }

        public static Dictionary<string, DepartmentOverride> AllSnapshot()
        {
            lock (_lock) return new Dictionary<string, DepartmentOverride>(_items, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Stores the override; false when <paramref name="dept"/> is not a built-in department.</summary>
        public static bool Set(string dept, DepartmentOverride ov)
        {
            string code = Ranks.BuiltinDepartments.FirstOrDefault(b => string.Equals(b, dept?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (code == null || ov == null) return false;
            lock (_lock) { _items[code] = ov; Save(); }
            JsonFile.Raise(OverridesChanged, "DepartmentOverridesStore.OverridesChanged");
            return true;
        }

        /// <summary>Drops any override of <paramref name="dept"/>.</summary>
        public static void Reset(string dept)
        {
            bool removed;
            lock (_lock) { removed = dept != null && _items.Remove(dept.Trim()); if (removed) Save(); }
            if (removed) JsonFile.Raise(OverridesChanged, "DepartmentOverridesStore.OverridesChanged");
        }

        /// <summary>The overridden name of a built-in department, or <paramref name="builtinName"/>.</summary>
        public static string EffectiveDisplayName(string dept, string builtinName)
        {
            var ov = Get(dept);
            return string.IsNullOrWhiteSpace(ov?.DisplayName) ? builtinName : ov.DisplayName;
        }

        /// <summary>The stock roster with each non-blank overridden rank name put in its place.</summary>
        public static IReadOnlyList<string> EffectiveRanks(string dept, string[] builtinRoster)
        {
            var ov = Get(dept);
            if (ov?.Ranks == null || ov.Ranks.Count == 0) return builtinRoster;
            var list = new List<string>(builtinRoster);
            for (int i = 0; i < list.Count && i < ov.Ranks.Count; i++)
                if (!string.IsNullOrWhiteSpace(ov.Ranks[i])) list[i] = ov.Ranks[i].Trim();
            return list;
        }

        private static DepartmentOverride Get(string dept)
        {
            if (dept == null) return null;
            lock (_lock) return _items.TryGetValue(dept, out var ov) ? ov : null;
        }

        private static void Save() => JsonFile.Save(_path, _items, "DepartmentOverridesStore");
    }
}
