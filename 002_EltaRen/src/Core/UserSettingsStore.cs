using System;
using System.IO;
using System.Web.Script.Serialization;
using EltaRen.Integration;
using EltaRen.Progression;

namespace EltaRen.Core
{
    /// <summary>
    /// Persistent, in-memory state for user-controlled settings, serialized to
    /// a JSON file. Changes are announced through <see cref="SettingsChanged"/>.
    ///
    /// <para>
    /// Thread-safety: all reads/writes of the live settings go through the
    /// lock. The file write goes to a temp file first and is then renamed over
    /// the settings file.
    /// </para>
    /// </summary>
    internal static class UserSettingsStore
    {
        private static readonly object      _lock = new object();
        private static UserSettings         _settings = new UserSettings();
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private static string               _path;
        public  static event Action         SettingsChanged;

        // ------------------------------------------------------------------
        // Load / save
        // ------------------------------------------------------------------
        public static void Initialize(string filePath)
        {
            _path = filePath;
            Load();
            // Listeners are notified even when loading fell back to defaults.
            NotifyChanged();
        }

        /// <summary>
        /// Return a fully-cloned snapshot of the current settings. Mutations
        /// should go through <see cref="Update"/> to trigger the change event.
        /// </summary>
        public static UserSettings Snapshot()
        {
            lock (_lock)
            {
                // Cloning by a JSON round-trip gives the caller a separate copy, so editing the
                // snapshot never touches the live settings. A null result falls back to defaults.
                var json = _json.Serialize(_settings);
                return _json.Deserialize<UserSettings>(json) ?? new UserSettings();
            }
        }

        /// <summary>
        /// Apply <paramref name="mutator"/> to the live settings under the lock,
        /// re-clamp values into valid ranges, save to disk, and notify
        /// subscribers.
        /// </summary>
        public static void Update(Action<UserSettings> mutator)
        {
            if (mutator == null) return;
            lock (_lock)
            {
                mutator(_settings);
                // Clamping before saving keeps out-of-range values out of the file as well as out
                // of memory.
                Clamp();
                SaveUnsafe();
            }
            // Listeners are notified after the lock is released, so handlers never run while
            // holding it.
            NotifyChanged();
        }

        /// <summary>
        /// Sanitise edge-case values (empty or unknown department, rank out
        /// of band, scales out of range, unknown option strings, etc.).
        /// </summary>
        private static void Clamp()
        {
            if (string.IsNullOrWhiteSpace(_settings.Department))
                _settings.Department = "LSPD";

            if (_settings.ManualRankIndex < 0) _settings.ManualRankIndex = 0;
            // The manual rank index stays within 0 to 9, so -3 becomes 0 and 12 becomes 9.
            if (_settings.ManualRankIndex > Ranks.MaxRankIndex) _settings.ManualRankIndex = Ranks.MaxRankIndex;

            // Reject any department not in the framework catalogue.
            bool ok = false;
            foreach (var d in Ranks.AllDepartments)
            {
                if (d == _settings.Department) { ok = true; break; }
            }
            // A department missing from the catalogue falls back to "LSPD", the same as an empty
            // one.
            if (!ok) _settings.Department = "LSPD";

            // MDT scale ∈ [0.4, 1.0].
            if (_settings.MdtScale < 0.4) _settings.MdtScale = 0.4;
            if (_settings.MdtScale > 1.0) _settings.MdtScale = 1.0;

            // Offset ∈ [-0.4, 0.4].
            if (_settings.MdtOffsetXFraction < -0.4) _settings.MdtOffsetXFraction = -0.4;
            if (_settings.MdtOffsetXFraction >  0.4) _settings.MdtOffsetXFraction =  0.4;
            if (_settings.MdtOffsetYFraction < -0.4) _settings.MdtOffsetYFraction = -0.4;
            if (_settings.MdtOffsetYFraction >  0.4) _settings.MdtOffsetYFraction =  0.4;

            // Interaction backend must parse to a valid enum member; coerce to
            // "Both" on unknown input.
            if (!Enum.TryParse<InteractionBackend>(_settings.InteractionBackend, ignoreCase: true, out _))
                _settings.InteractionBackend = InteractionBackend.Both.ToString();
            else
                _settings.InteractionBackend = ((InteractionBackend)Enum.Parse(typeof(InteractionBackend), _settings.InteractionBackend, ignoreCase: true)).ToString();

            // Criminal record card layout: only "classic"/"ncic" are valid.
            var layout = (_settings.CriminalRecordLayout ?? "").Trim().ToLowerInvariant();
            // Null, blank or any text other than "ncic" becomes "classic".
            _settings.CriminalRecordLayout = (layout == "ncic") ? "ncic" : "classic";

            // Font / icon / window scale ∈ [0.7, 1.5].
            if (_settings.UiFontScale   < 0.7) _settings.UiFontScale   = 0.7;
            if (_settings.UiFontScale   > 1.5) _settings.UiFontScale   = 1.5;
            if (_settings.UiIconScale   < 0.7) _settings.UiIconScale   = 0.7;
            if (_settings.UiIconScale   > 1.5) _settings.UiIconScale   = 1.5;
            if (_settings.UiWindowScale < 0.7) _settings.UiWindowScale = 0.7;
            if (_settings.UiWindowScale > 1.5) _settings.UiWindowScale = 1.5;

            // ALPR hit-rate multiplier ∈ [0, 3].
            if (_settings.AlprHitRateMultiplier < 0) _settings.AlprHitRateMultiplier = 0;
            if (_settings.AlprHitRateMultiplier > 3) _settings.AlprHitRateMultiplier = 3;

            // Normalise AI criticality to one of the three known buckets;
            // anything else falls back to "balanced".
            var aiCriticality = (_settings.AiCriticality ?? "").Trim().ToLowerInvariant();
            // Input is trimmed and lowercased first, so "  STRICT " is stored as "strict".
            _settings.AiCriticality = (aiCriticality == "lenient" || aiCriticality == "strict")
                ? aiCriticality
                : "balanced";

            // Officer title override: trim and cap at 24 chars.
            _settings.OfficerTitleOverride = (_settings.OfficerTitleOverride ?? "").Trim();
            // The title is trimmed before the 24-character cap, so surrounding spaces don't count
            // toward it.
            if (_settings.OfficerTitleOverride.Length > 24)
                _settings.OfficerTitleOverride = _settings.OfficerTitleOverride.Substring(0, 24);

            // Motorpool config: normalise each text setting to one of its
            // known buckets.
            var lockTier = (_settings.MotorpoolLockingTier ?? "").Trim().ToLowerInvariant();
            _settings.MotorpoolLockingTier = (lockTier == "strict" || lockTier == "off")
                ? lockTier : "lenient";

            var spawn = (_settings.MotorpoolSpawnLocation ?? "").Trim().ToLowerInvariant();
            _settings.MotorpoolSpawnLocation = (spawn == "precinct" || spawn == "fixed")
                ? spawn : "current";

            // Maintenance threshold is a percentage ∈ [5, 95].
            if (_settings.MotorpoolMaintenanceThresholdPct < 5)  _settings.MotorpoolMaintenanceThresholdPct = 5;
            // A threshold of 2 becomes 5, and 99 becomes 95.
            if (_settings.MotorpoolMaintenanceThresholdPct > 95) _settings.MotorpoolMaintenanceThresholdPct = 95;

            var budget = (_settings.MotorpoolFleetBudget ?? "").Trim().ToLowerInvariant();
            _settings.MotorpoolFleetBudget = (budget == "mid" || budget == "low") ? budget : "high";
        }

        public static void NotifyChanged()
        {
            // A subscriber exception is logged and not rethrown, so Initialize and Update still
            // complete.
            try { SettingsChanged?.Invoke(); }
            catch (Exception ex) { Log.Error("UserSettingsStore.SettingsChanged subscriber threw.", ex); }
        }

        // ------------------------------------------------------------------
        // Disk I/O
        // ------------------------------------------------------------------
        private static void Load()
        {
            // With no path, the current settings are kept and nothing is read.
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                if (!File.Exists(_path))
                {
                    Log.Info("UserSettings: no file at " + _path + " — using defaults.");
                    lock (_lock) _settings = new UserSettings();
                    return;
                }
                string json = File.ReadAllText(_path);
                // Parsing runs outside the lock. Only the swap of the live object and its clamping
                // are locked.
                var parsed = _json.Deserialize<UserSettings>(json);
                lock (_lock)
                {
                    _settings = parsed ?? new UserSettings();
                    Clamp();
                }
                Log.Info("UserSettings: loaded — department=" + _settings.Department
                         + ", progression=" + (_settings.ProgressionEnabled ? "on" : "off") + ".");
            }
            catch (Exception ex)
            {
                Log.Error("UserSettings.Load failed for " + _path + " — using defaults.", ex);
                // Any read or parse failure resets to defaults. The bad file is left as it is
                // until the next save.
                lock (_lock) _settings = new UserSettings();
            }
        }

        // Caller must already hold _lock.
        private static void SaveUnsafe()
        {
            // With no path, Update still changes memory and notifies, but nothing is persisted.
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                var dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                string json = _json.Serialize(_settings);
                string tmp = _path + ".tmp";
                // The full JSON goes to a temporary file first, so the real file is only replaced
                // after the write succeeds.
                File.WriteAllText(tmp, json);
                // File.Move fails if the target exists, so the old file is deleted first. A failed
                // WriteAllText leaves the previous settings file untouched.
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                // A failed save is only logged. The in-memory change stays, and Update still
                // notifies listeners.
                Log.Error("UserSettingsStore.Save failed.", ex);
            }
        }
    }
}
