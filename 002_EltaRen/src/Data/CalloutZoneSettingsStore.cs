using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>
    /// Process-global store for the per-department zone-code configuration
    /// that the Callout Wizard exposes.
    ///
    /// On mutation, raises <see cref="SettingsChanged"/> so any interested
    /// subsystem can react; late subscribers can re-pull the effective
    /// full dict via <see cref="AllEffective"/> at any time.
    ///
    /// Idempotent <see cref="Initialize"/>, atomic .tmp + delete + rename write,
    /// defensive event invocation that logs subscriber exceptions so a
    /// misbehaving subscriber can't break the write path.
    /// </summary>
    internal static class CalloutZoneSettingsStore
    {
        private static string _path;
        private static CalloutZoneSettings _settings = new CalloutZoneSettings();
        private static readonly object _lock = new object();
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private static bool _loadFailed;

        /// <summary>
        /// Raised after <see cref="Initialize"/>, <see cref="UpdateDepartment"/>
        /// and a <see cref="ResetDepartment"/> that removed an override.
        /// Subscribers receive no payload — call <see cref="AllEffective"/> for
        /// the current map, or <see cref="EffectiveFor"/> for an individual
        /// department.
        /// </summary>
        public static event Action SettingsChanged;

        /// <summary>
        /// Load the settings file. Idempotent: subsequent calls reload from
        /// disk (last write wins) — useful if an admin hand-edits the JSON.
        /// Missing file is treated as an empty (but non-null) settings
        /// object — behaviour falls back to
        /// <see cref="DepartmentZoneDefaults"/> for every department.
        /// </summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            Load();
            // This is raised even when the load failed or found no file.
            NotifyChanged();
        }

        /// <summary>
        /// Single-department effective resolution. Returns the
        /// persisted override if one exists, otherwise the
        /// <see cref="DepartmentZoneDefaults"/> fallback. Thread-safe — returns
        /// a defensive copy every time so callers cannot mutate stored state.
        /// </summary>
        public static DepartmentZoneConfig EffectiveFor(string departmentId)
        {
            // A null or blank id is turned into an empty key, so the lookup never receives null
            // and such ids resolve through the defaults table.
            if (string.IsNullOrWhiteSpace(departmentId)) departmentId = "";
            lock (_lock)
            {
                DepartmentZoneConfig stored;
                if (_settings.Departments.TryGetValue(departmentId, out stored) && stored != null)
                {
                    return new DepartmentZoneConfig
                    {
                        Zones = new List<string>(stored.Zones ?? new List<string>()),
                        IsHighwayType = stored.IsHighwayType
                    };
                }
            }
            // Defaults are read outside the lock. The codes are copied into a new list so callers
            // cannot change the defaults table.
            var defaults = DepartmentZoneDefaults.For(departmentId);
            return new DepartmentZoneConfig
            {
                Zones = new List<string>(defaults.ZoneCodes),
                IsHighwayType = defaults.IsHighwayType
            };
        }

        /// <summary>
        /// Upsert on a single department keyed by <c>departmentId</c>.
        /// Always writes. Raises <see cref="SettingsChanged"/> afterwards.
        /// </summary>
        public static void UpdateDepartment(string departmentId, DepartmentZoneConfig cfg)
        {
            if (string.IsNullOrWhiteSpace(departmentId) || cfg == null) return;
            lock (_lock)
            {
                _settings.Departments[departmentId] = new DepartmentZoneConfig
                {
                    Zones = new List<string>(cfg.Zones ?? new List<string>()),
                    IsHighwayType = cfg.IsHighwayType
                };
                SaveUnsafe();
            }
            // This is raised after the lock is released, so subscriber code never runs while
            // holding it.
            NotifyChanged();
        }

        /// <summary>
        /// Per-department reset: drop the override for one department (next
        /// <see cref="EffectiveFor"/> call resolves against the defaults
        /// table again). No-op when no override was stored for the
        /// department.
        /// </summary>
        public static void ResetDepartment(string departmentId)
        {
            if (string.IsNullOrWhiteSpace(departmentId)) return;
            bool changed;
            lock (_lock)
            {
                // Remove returns false when nothing was stored, so there is no write and no event.
                changed = _settings.Departments.Remove(departmentId);
                if (changed) SaveUnsafe();
            }
            if (changed) NotifyChanged();
        }

        /// <summary>
        /// Effective full-dict snapshot: for every department id in
        /// <paramref name="departmentIds"/>, returns the persisted override
        /// or, if none exists, the defaults table.
        /// </summary>
        public static Dictionary<string, DepartmentZoneConfig> AllEffective(IEnumerable<string> departmentIds)
        {
            var result = new Dictionary<string, DepartmentZoneConfig>(StringComparer.OrdinalIgnoreCase);
            if (departmentIds == null) return result;
            foreach (var id in departmentIds)
            {
                if (string.IsNullOrWhiteSpace(id)) continue;
                // Keys compare without regard to case, so the first spelling wins. For "LSPD" and
                // "lspd" there is one entry, keyed "LSPD".
                if (result.ContainsKey(id)) continue;
                // Each department locks separately, so a concurrent update can land between two
                // entries of one snapshot.
                result[id] = EffectiveFor(id);
            }
            return result;
        }

        // ---- internal helpers ---------------------------------------------

        private static void Load()
        {
            // With no path set, the current settings stay as they are. Initialize still raises the
            // event.
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                if (!File.Exists(_path))
                {
                    Log.Info($"CalloutZoneSettings: no file at {_path} — defaults will be used.");
                    lock (_lock)
                    {
                        _settings = new CalloutZoneSettings();
                        _loadFailed = false;
                    }
                    return;
                }
                var raw = File.ReadAllText(_path);
                var parsed = _json.Deserialize<CalloutZoneSettings>(raw);
                lock (_lock)
                {
                    _settings = parsed ?? new CalloutZoneSettings();
                    _loadFailed = false;
                }
                int n = parsed?.Departments?.Count ?? 0;
                Log.Info($"CalloutZoneSettings: loaded {n} department override(s) from {_path}.");
            }
            catch (Exception ex)
            {
                // After a parse failure the store is empty. The unreadable file is not overwritten
                // until a later Initialize loads successfully.
                Log.Error($"CalloutZoneSettings.Load failed for {_path} — using empty defaults.", ex);
                lock (_lock)
                {
                    _settings = new CalloutZoneSettings();
                    _loadFailed = true;
                }
            }
        }

        /// <summary>
        /// Callers must hold _lock. This serialises the whole _settings object and keeps two
        /// writers from sharing the .tmp file.
        /// </summary>
        private static void SaveUnsafe()
        {
            if (string.IsNullOrEmpty(_path)) return;
            if (_loadFailed)
            {
                Log.Info($"CalloutZoneSettings: not writing {_path} because it could not be loaded.");
                return;
            }
            try
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var json = _json.Serialize(_settings);
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, json);
                // File.Move throws if the destination exists, so the old file is deleted first.
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                // Failures are only logged. The in-memory change stays in place, and the caller
                // still raises SettingsChanged.
                Log.Error("CalloutZoneSettingsStore.Save failed.", ex);
            }
        }

        private static void NotifyChanged()
        {
            try
            {
                // A throwing subscriber stops the subscribers after it in the invocation list.
                SettingsChanged?.Invoke();
            }
            catch (Exception ex)
            {
                Log.Error("CalloutZoneSettingsStore.SettingsChanged subscriber threw.", ex);
            }
        }
    }
}
