using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>A licence kind the generator can hand out, with the officer's overrides applied.</summary>
    internal class LicenseSetting
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Prefix { get; set; }
        public List<string> Classes { get; set; } = new List<string>();
        public int DefaultProbability { get; set; }
        public int Probability { get; set; }
        public int MinAge { get; set; }
        public bool Enabled { get; set; } = true;
        public bool IsBuiltIn { get; set; }
    }

    /// <summary>The officer's change to one licence kind.</summary>
    internal class LicenseOverride
    {
        public bool Enabled { get; set; } = true;
        public int Probability { get; set; }
    }

    /// <summary>licenses.json: overrides by id plus the officer's own licence kinds.</summary>
    internal class LicenseFileShape
    {
        public Dictionary<string, LicenseOverride> Overrides { get; set; } = new Dictionary<string, LicenseOverride>();
        public List<LicenseSetting> Custom { get; set; } = new List<LicenseSetting>();
    }

    /// <summary>Built-in and custom licence kinds with per-kind enable / probability overrides.</summary>
    internal static class LicenseSettingsStore
    {
        private static readonly LicenseSetting[] BuiltIns =
        {
            BuiltIn("ccw", "Concealed Carry (CCW) Permit", "CCW", 21, 8),
            BuiltIn("motorcycle", "Motorcycle License", "M", 16, 10, "M1", "M2"),
            BuiltIn("commercial", "Commercial Driver License", "CDL", 21, 6, "A", "B", "C"),
            BuiltIn("hunting", "Hunting License", "HL", 16, 8),
            BuiltIn("fishing", "Fishing License", "FL", 16, 10),
            BuiltIn("boating", "Vessel Operator Card", "VO", 16, 5),
            BuiltIn("pilot", "Pilot Certificate", "PC", 17, 2, "Private", "Commercial"),
        };

        private static readonly object _lock = new object();
        private static LicenseFileShape _file = new LicenseFileShape();
        private static string _path;

        public static event Action LicenseSettingsChanged;

        /// <summary>Loads licenses.json; a missing or bad file leaves the built-ins at their defaults.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<LicenseFileShape>(_path, "LicenseSettingsStore") ?? new LicenseFileShape();
            loaded.Overrides = new Dictionary<string, LicenseOverride>(loaded.Overrides ?? new Dictionary<string, LicenseOverride>(), StringComparer.OrdinalIgnoreCase);
            loaded.Custom = (loaded.Custom ?? new List<LicenseSetting>()).Where(c => c != null && !string.IsNullOrWhiteSpace(c.Id)).ToList();
            lock (_lock) _file = loaded;
            NotifyChanged();
        }

        /// <summary>Built-ins then custom kinds, each merged with its override.</summary>
        public static List<LicenseSetting> EffectiveSettings()
        {
            lock (_lock)
            {
                return BuiltIns.Concat(_file.Custom).Select(d =>
                {
                    _file.Overrides.TryGetValue(d.Id, out var ov);
                    return new LicenseSetting
                    {
                        Id = d.Id, Name = d.Name, Prefix = d.Prefix, Classes = new List<string>(d.Classes ?? new List<string>()),
                        DefaultProbability = d.DefaultProbability, MinAge = d.MinAge, IsBuiltIn = d.IsBuiltIn,
                        Enabled = ov?.Enabled ?? true, Probability = ov?.Probability ?? d.DefaultProbability,
                    };
                }).ToList();
            }
        }

        /// <summary>Changes enable and/or probability of one kind; unknown ids are ignored.</summary>
        public static void SetOverride(string id, bool? enabled, int? probability)
        {
            var current = EffectiveSettings().FirstOrDefault(l => string.Equals(l.Id, id, StringComparison.OrdinalIgnoreCase));
            if (current == null) return;
            lock (_lock)
            {
                if (!_file.Overrides.TryGetValue(current.Id, out var ov))
                    _file.Overrides[current.Id] = ov = new LicenseOverride { Enabled = current.Enabled, Probability = current.Probability };
                if (enabled.HasValue) ov.Enabled = enabled.Value;
                if (probability.HasValue) ov.Probability = Clamp(probability.Value);
                Save();
            }
            NotifyChanged();
        }

        public static void ResetAllOverrides()
        {
            lock (_lock) { _file.Overrides.Clear(); Save(); }
            NotifyChanged();
        }

        /// <summary>Adds an officer-defined licence kind; returns its id, or null for a blank name.</summary>
        public static string AddCustom(string name, int probability, string prefix, List<string> classes, int minAge)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string id;
            lock (_lock)
            {
                string slug = new string(name.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
                id = "custom-" + slug;
                for (int n = 2; _file.Custom.Any(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)); n++) id = "custom-" + slug + "-" + n;
                _file.Custom.Add(new LicenseSetting
                {
                    Id = id, Name = name.Trim(), Prefix = string.IsNullOrWhiteSpace(prefix) ? "LIC" : prefix.Trim().ToUpperInvariant(),
                    Classes = classes ?? new List<string>(), DefaultProbability = Clamp(probability), Probability = Clamp(probability),
                    MinAge = Math.Max(0, minAge), IsBuiltIn = false,
                });
                Save();
            }
            NotifyChanged();
            return id;
        }

        /// <summary>Removes a custom kind and its override; false for built-ins and unknown ids.</summary>
        public static bool RemoveCustom(string id)
        {
            lock (_lock)
            {
                if (_file.Custom.RemoveAll(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase)) == 0) return false;
                _file.Overrides.Remove(id);
                Save();
            }
            NotifyChanged();
            return true;
        }

        private static int Clamp(int p) => Math.Max(0, Math.Min(100, p));

        private static LicenseSetting BuiltIn(string id, string name, string prefix, int minAge, int probability, params string[] classes)
        {
            return new LicenseSetting { Id = id, Name = name, Prefix = prefix, MinAge = minAge, DefaultProbability = probability, Probability = probability, Classes = classes.ToList(), IsBuiltIn = true };
        }

        private static void NotifyChanged() => JsonFile.Raise(LicenseSettingsChanged, "LicenseSettingsStore.LicenseSettingsChanged");

        private static void Save() => JsonFile.Save(_path, _file, "LicenseSettingsStore");
    }
}
