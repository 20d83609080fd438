using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>The officer's changes to one flag; null fields keep the flag's default.</summary>
    internal class PedFlagOverride
    {
        public bool? Enabled { get; set; }
        public int? Probability { get; set; }
        public List<string> TriggerKeywords { get; set; }
    }

    /// <summary>A flag as the generator and the settings page see it, overrides applied.</summary>
    internal class EffectivePedFlag
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Severity { get; set; }
        public string TriggerType { get; set; }
        public List<string> TriggerKeywords { get; set; }
        public int DefaultProbability { get; set; }
        public bool Enabled { get; set; }
        public int Probability { get; set; }
        public bool IsCustom { get; set; }
    }

    /// <summary>
    /// Per-flag overrides (enabled, probability, trigger keywords) for built-in and custom flags,
    /// kept in pedflags.json as { id: override }.
    /// </summary>
    internal static class PedFlagSettingsStore
    {
        private static readonly object _lock = new object();
        private static Dictionary<string, PedFlagOverride> _overrides = new Dictionary<string, PedFlagOverride>(StringComparer.OrdinalIgnoreCase);
        private static string _path;

        public static event Action PedFlagSettingsChanged;

        /// <summary>Loads pedflags.json; a missing or bad file leaves every flag at its default.</summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            var loaded = JsonFile.Load<Dictionary<string, PedFlagOverride>>(_path, "PedFlagSettingsStore");
            lock (_lock) _overrides = new Dictionary<string, PedFlagOverride>(loaded ?? new Dictionary<string, PedFlagOverride>(), StringComparer.OrdinalIgnoreCase);
            NotifyChanged();
        }

        /// <summary>Built-in flags then custom ones, each merged with its override.</summary>
        public static List<EffectivePedFlag> EffectiveSettings()
        {
            var flags = PedFlagDefinitions.All.Select(f => (f, false)).Concat(CustomPedFlagsStore.All().Select(f => (f, true)));
            lock (_lock)
            {
                return flags.Select(x =>
                {
                    _overrides.TryGetValue(x.f.Id, out var ov);
                    return new EffectivePedFlag
                    {
                        Id = x.f.Id, Name = x.f.Name, Description = x.f.Description, Severity = x.f.Severity,
                        TriggerType = x.f.TriggerType ?? "Probability",
                        TriggerKeywords = new List<string>(ov?.TriggerKeywords ?? x.f.TriggerKeywords ?? new List<string>()),
                        DefaultProbability = x.f.DefaultProbability,
                        Enabled = ov?.Enabled ?? true,
                        Probability = ov?.Probability ?? x.f.DefaultProbability,
                        IsCustom = x.Item2,
                    };
                }).ToList();
            }
        }

        /// <summary>Changes the given fields of one flag's override and raises the change event.</summary>
        public static void SetOverride(string id, bool? enabled, int? probability, List<string> triggerKeywords)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            lock (_lock)
            {
                if (!_overrides.TryGetValue(id, out var ov)) _overrides[id] = ov = new PedFlagOverride();
                if (enabled.HasValue) ov.Enabled = enabled;
                if (probability.HasValue) ov.Probability = Math.Max(0, Math.Min(100, probability.Value));
                if (triggerKeywords != null) ov.TriggerKeywords = triggerKeywords.Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k.Trim()).ToList();
                Save();
            }
            NotifyChanged();
        }

        /// <summary>Drops one flag's override; the caller raises the change.</summary>
        public static void ClearOverride(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return;
            lock (_lock) { if (_overrides.Remove(id)) Save(); }
        }

        /// <summary>Puts every flag back to its default and raises the change event.</summary>
        public static void ResetAll()
        {
            lock (_lock) { _overrides.Clear(); Save(); }
            NotifyChanged();
        }

        public static void NotifyChanged() => JsonFile.Raise(PedFlagSettingsChanged, "PedFlagSettingsStore.PedFlagSettingsChanged");

        private static void Save() => JsonFile.Save(_path, _overrides, "PedFlagSettingsStore");
    }
}
