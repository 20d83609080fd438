using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Motorpool
{
    /// <summary>
    /// Per-agency motorpool fleet records — file at
    /// Documents/EltaRen/motorpool/fleet.json. Stores each agent
    /// vehicle's full live state so the Motorpool always reflects
    /// each unit's actual remaining health + miles regardless of
    /// where the unit is in the world.
    /// </summary>
    internal static class MotorpoolFleetStore
    {
        /// <summary>
        /// Per-vehicle cap on history entries. AppendHistoryAt trims to this after each append.
        /// </summary>
        private const int MaxHistoryPerVehicle = 200;

        private static string _basePath;
        private static string _path;
        // v1.0.4 — track WHICH profile's file `_path` currently points
        // at so SwitchActiveProfileIfChanged can cheaply detect a
        // profile switch (without comparing paths, which is brittle
        // around case + trailing slash edge cases).
        private static string _currentProfileId = "";
        /// <summary>
        /// Guards _records, _path, _currentProfileId and the wear-bucket fields. Changed is raised
        /// only after it is released.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        /// <summary>
        /// v1.0.3 — raised after a successful fleet mutation so any
        /// consumer that needs to react can do so without polling.
        /// Invoked OUTSIDE the fleet lock so subscribers can
        /// re-enter the store safely.
        /// </summary>
        public static event Action Changed;
        private static void NotifyChanged()
        {
            // A throwing subscriber is logged rather than propagated into the mutator. Since a
            // multicast invoke stops at the first exception, later subscribers are skipped for
            // that raise.
            try { Changed?.Invoke(); }
            catch (Exception ex) { Log.Warn("MotorpoolFleetStore.Changed subscriber threw: " + ex.Message); }
        }

        /// <summary>
        /// Vehicle ids match case-insensitively throughout. Load rebuilds the dictionary with this
        /// comparer so that stays true after a read.
        /// </summary>
        private static Dictionary<string, MotorpoolVehicleRecord> _records =
            new Dictionary<string, MotorpoolVehicleRecord>(StringComparer.OrdinalIgnoreCase);

        // v1.0.3 — shift-wear bucket the last catch-up has been applied through.
        // Persisted so a restart inside the same shift doesn't re-credit the same
        // miles, and a new shift can credit only the deltas since this timestamp.
        private static int _lastShiftWearBucket = -1;

        /// <summary>
        /// v1.0.5 — schema version of the LAST save, set from the deserialised
        /// `catchUpVersion` field. When 0 (file pre-dates the field), the wear
        /// bucket is force-reset on Load so the new rate baseline applies
        /// cleanly to every existing profile. Up-to-date saves (catchUpVersion
        /// == <see cref="CurrentCatchUpVersion"/>) keep their persisted bucket
        /// so legit shift-to-shift wear accrual works as before.
        /// </summary>
        private const int CurrentCatchUpVersion = 2;
        private static int _savedCatchUpVersion = 0;

        private class Shape
        {
            /// <summary>
            /// Lowercase names are the JSON keys in the file, so renaming a property changes the
            /// file format.
            /// </summary>
            public Dictionary<string, MotorpoolVehicleRecord> records { get; set; }
            /// <summary>
            /// v1.0.3 — bucket the last shift-wear catch-up was applied
            /// through. -1 = "never" (the default for a fresh install).
            /// Read at startup; the gate is consulted by
            /// <see cref="MotorpoolFleetStore.GetLastShiftWearBucket"/>
            /// and updated by <see cref="MotorpoolFleetStore.SetLastShiftWearBucket"/>.
            /// </summary>
            public int? lastShiftWearBucket { get; set; }

            /// <summary>
            /// v1.0.5 — wear-rate schema version. Files that omit this
            /// field deserialise it to null, and the wear bucket is
            /// force-reset on Load so the new rates apply from a clean
            /// baseline. Files written with the current version keep their
            /// persisted bucket through a restart so normal shift-to-shift
            /// wear accrual still works.
            /// </summary>
            public int? catchUpVersion { get; set; }
        }

        public static void Initialize(string filePath)
        {
            _basePath = filePath;
            _currentProfileId = ResolveActiveProfileId();
            _path = ResolveProfilePath(_currentProfileId);
            Load();
            // v1.0.3 — fresh install (no fleet.json OR file exists but is empty)
            // → seed the default 16-unit patrol rotation. Existing installs
            // (records.Count > 0 after Load) skip this — the seed only ever
            // populates a totally empty fleet.
            //
            // v1.0.4 — SwitchActiveProfileIfChanged below also seeds when a
            // profile switch lands on a profile path that doesn't have a
            // fleet.json yet. The two seed paths share SeedDefaultFleet so
            // both are populated with identical default 16-unit rosters.
            bool seeded = false;
            lock (_lock)
            {
                // Seeds only when the fleet is totally empty, whether there was no file, an empty
                // record set, or a load failure. A fleet reduced to one vehicle is never topped
                // up.
                if (_records.Count == 0)
                {
                    SeedDefaultFleet();
                    SaveUnsafe();
                    seeded = true;
                }
            }
            if (seeded)
            {
                Log.Info("MotorpoolFleetStore: first run — seeded " + _records.Count + " default vehicles.");
                // v1.0.4 — NotifyChanged runs OUTSIDE the fleet lock.
                NotifyChanged();
            }

            // v1.0.8 — subscribe to settings changes so a change of the
            // Motorpool Vehicle Budget re-rolls every fleet record's
            // baseline wear. Targeted re-roll: only when the actual tier
            // value changes (not on every settings save).
            try { _lastSeenBudget = (UserSettingsStore.Snapshot()?.MotorpoolFleetBudget ?? "high").ToLowerInvariant(); }
            catch { _lastSeenBudget = "high"; }
            // Subscribes on every call. Calling Initialize twice would attach the handler twice.
            UserSettingsStore.SettingsChanged += OnSettingsChangedForBudget;
        }

        /// <summary>
        /// v1.0.8 — fires after a settings change. Compares the new
        /// <see cref="UserSettings.MotorpoolFleetBudget"/> against the last
        /// tier we re-rolled for; when they differ, walks the fleet and
        /// calls <see cref="MotorpoolVehicleStateSnapshot.NewWithBaselineWear"/>
        /// with the new tier for every unit.
        /// </summary>
        private static string _lastSeenBudget;
        private static void OnSettingsChangedForBudget()
        {
            string newBudget;
            try { newBudget = (UserSettingsStore.Snapshot()?.MotorpoolFleetBudget ?? "high").ToLowerInvariant(); }
            catch { return; }
            // A settings save that leaves the tier the same does nothing. A missing setting counts
            // as "high", matching Initialize.
            if (string.Equals(newBudget, _lastSeenBudget, StringComparison.OrdinalIgnoreCase)) return;
            string priorBudget = _lastSeenBudget ?? "?";
            _lastSeenBudget = newBudget;

            int touched = 0;
            lock (_lock)
            {
                foreach (MotorpoolVehicleRecord rec in _records.Values)
                {
                    // Records without a Config or Id cannot be re-rolled and are left untouched.
                    if (rec == null || rec.Config == null || rec.Config.Id == null) continue;
                    // Preserve the prior collision / ticket counters so a
                    // budget-tier flip doesn't wipe lifetime stats — only
                    // the wear-baseline fields move.
                    MotorpoolVehicleStateSnapshot fresh = MotorpoolVehicleStateSnapshot.NewWithBaselineWear(rec.Config.Id, newBudget);
                    if (rec.LastSnapshot != null)
                    {
                        fresh.CollisionCount = rec.LastSnapshot.CollisionCount;
                        fresh.TicketsIssued  = rec.LastSnapshot.TicketsIssued;
                    }
                    rec.LastSnapshot = fresh;
                    touched++;
                }
                // One save after the whole walk, not one per vehicle.
                if (touched > 0) SaveUnsafe();
            }
            if (touched > 0)
            {
                Log.Info("MotorpoolFleetStore: budget changed " + priorBudget + " → " + newBudget
                    + ", re-rolled baselines for " + touched + " vehicles.");
                NotifyChanged();
            }
        }
        public static IReadOnlyList<MotorpoolVehicleRecord> Snapshot()
        {
            lock (_lock)
            {
                // Returns deep copies sorted by display name, with a null name sorting as empty,
                // so callers can hold or edit the list without touching the store.
                return _records.Values
                    .Select(Clone)
                    .OrderBy(r => r.Config?.DisplayName ?? "", StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }

        public static MotorpoolVehicleRecord Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            lock (_lock)
            {
                return _records.TryGetValue(id, out MotorpoolVehicleRecord rec) ? Clone(rec) : null;
            }
        }

        public static MotorpoolVehicleRecord ActiveForProfile(string profileId)
        {
            if (string.IsNullOrWhiteSpace(profileId)) return null;
            lock (_lock)
            {
                // Returns the first record the player is operating under that profile, as a copy.
                MotorpoolVehicleRecord rec = _records.Values.FirstOrDefault(r =>
                    r.CurrentOperatorIsPlayer &&
                    string.Equals(r.OperatorProfileId, profileId, StringComparison.OrdinalIgnoreCase));
                return rec != null ? Clone(rec) : null;
            }
        }

        public static string Add(MotorpoolVehicle config, out string error)
        {
            error = null;
            if (config == null) { error = "Vehicle config is required."; return null; }
            if (string.IsNullOrWhiteSpace(config.DisplayName)) { error = "Display name is required."; return null; }
            if (string.IsNullOrWhiteSpace(config.ModelName)) { error = "Model name is required."; return null; }
            if (string.IsNullOrWhiteSpace(config.UnitTypeName)) { error = "Unit type is required."; return null; }
            if (MotorpoolUnitTypeStore.Find(config.UnitTypeName) == null) { error = "Unit type '" + config.UnitTypeName + "' isn't registered."; return null; }
            // A negative rank is clamped to 0 rather than rejected.
            if (config.RankRequired < 0) config.RankRequired = 0;

            bool changed;
            string id;
            lock (_lock)
            {
                // A blank id gets the next free unit-N. A supplied id is trimmed, and since the
                // comparer ignores case, "Unit-3" collides with "unit-3".
                id = string.IsNullOrWhiteSpace(config.Id) ? NextUnitId() : config.Id.Trim();
                if (_records.ContainsKey(id))
                {
                    error = "Vehicle id '" + id + "' is already in use.";
                    return null;
                }
                // The generated id and any auto plate are written back onto the caller's object.
                // The stored copy is a clone, so later edits by the caller do not reach the store.
                config.Id = id;
                if (string.IsNullOrWhiteSpace(config.PlateText))
                    config.PlateText = AutoPlateFromDisplayName(config.DisplayName);
                _records[id] = new MotorpoolVehicleRecord
                {
                    Config = Clone(config),
                    Status = MotorpoolStatus.Available,
                    LastSnapshot = MotorpoolVehicleStateSnapshot.NewWithBaselineWear(id),
                    History = MotorpoolBaselineHistory.For(id, config.UnitTypeName)
                };
                SaveUnsafe();
                changed = true;
            }
            if (changed)
            {
                Log.Info("MotorpoolFleetStore: added '" + id + "' (" + config.DisplayName + ").");
                NotifyChanged();
            }
            return id;
        }

        public static bool Update(MotorpoolVehicle config, out string error)
        {
            error = null;
            if (config == null || string.IsNullOrWhiteSpace(config.Id)) { error = "Vehicle id is required."; return false; }
            bool changed = false;
            lock (_lock)
            {
                if (!_records.TryGetValue(config.Id, out MotorpoolVehicleRecord rec))
                {
                    error = "No vehicle with id '" + config.Id + "'.";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(config.DisplayName)) { error = "Display name is required."; return false; }
                if (string.IsNullOrWhiteSpace(config.ModelName)) { error = "Model name is required."; return false; }
                if (string.IsNullOrWhiteSpace(config.UnitTypeName) || MotorpoolUnitTypeStore.Find(config.UnitTypeName) == null)
                {
                    error = "Unit type '" + config.UnitTypeName + "' isn't registered.";
                    return false;
                }
                // Only the config is replaced. Status, snapshots, operator fields and history stay
                // as they were.
                rec.Config = Clone(config);
                SaveUnsafe();
                changed = true;
            }
            if (changed)
            {
                Log.Info("MotorpoolFleetStore: updated '" + config.Id + "'.");
                NotifyChanged();
            }
            return changed;
        }

        /// <summary>
        /// v1.0.4 — raise <see cref="Changed"/> from a caller that needs to
        /// signal subscribers without going through one of the standard
        /// mutators.
        /// </summary>
        public static void RaiseChanged() => NotifyChanged();

        public static void ResetToDefaults()
        {
            lock (_lock)
            {
                _records.Clear();
                SeedDefaultFleet();
                SaveUnsafe();
            }
            Log.Info("MotorpoolFleetStore: reset to defaults — fleet re-seeded.");
            NotifyChanged();
        }

        public static bool Remove(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            bool changed = false;
            lock (_lock)
            {
                if (_records.Remove(id))
                {
                    SaveUnsafe();
                    changed = true;
                }
            }
            if (changed)
            {
                Log.Info("MotorpoolFleetStore: removed '" + id + "'.");
                NotifyChanged();
            }
            return changed;
        }

        /// <summary>
        /// Mutate a vehicle record under the lock. The supplied action runs
        /// inside the lock so writers can never preempt each other. Returns
        /// true if the record was found and the action ran.
        /// </summary>
        public static bool MutateRecord(string id, Action<MotorpoolVehicleRecord> mutator)
        {
            if (string.IsNullOrWhiteSpace(id) || mutator == null) return false;
            bool changed = false;
            lock (_lock)
            {
                if (!_records.TryGetValue(id, out MotorpoolVehicleRecord rec)) return false;
                // The mutator runs on the live record, not a clone. If it throws, nothing is saved
                // and no event is raised, but whatever it already changed stays in memory and goes
                // out with the next save.
                try { mutator(rec); changed = true; }
                catch (Exception ex) { Log.Warn("MotorpoolFleetStore.MutateRecord mutator threw — " + ex.Message); return false; }
                if (changed) SaveUnsafe();
            }
            if (changed) NotifyChanged();
            return changed;
        }

        public static bool AppendHistory(string id, string kind, string @operator, string message)
        {
            return AppendHistoryAt(id, DateTime.UtcNow, kind, @operator, message);
        }

        /// <summary>
        /// Variant of <see cref="AppendHistory"/> that takes an explicit
        /// timestamp instead of using <see cref="DateTime.UtcNow"/>, so
        /// events that happened earlier can be recorded at the time they
        /// occurred.
        /// </summary>
        public static bool AppendHistoryAt(string id, DateTime atUtc, string kind, string @operator, string message)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            bool changed = false;
            lock (_lock)
            {
                if (!_records.TryGetValue(id, out MotorpoolVehicleRecord rec)) return false;
                if (rec.History == null) rec.History = new List<ServiceHistoryEntry>();
                rec.History.Add(new ServiceHistoryEntry
                {
                    AtUtc    = atUtc,
                    Kind     = kind ?? "Note",
                    Operator = @operator ?? "",
                    Message  = message ?? "",
                });
                // Over the cap, keep the newest 200 entries by AtUtc, then restore ascending
                // order. Example: 201 entries drop only the oldest one. An entry back-dated
                // through AppendHistoryAt can be the one dropped.
                if (rec.History.Count > MaxHistoryPerVehicle)
                {
                    rec.History = rec.History
                        .OrderByDescending(h => h.AtUtc)
                        .Take(MaxHistoryPerVehicle)
                        .OrderBy(h => h.AtUtc)
                        .ToList();
                }
                SaveUnsafe();
                changed = true;
            }
            if (changed) NotifyChanged();
            return changed;
        }

        // ======================================================
        //  v1.0.4 — Per-profile path resolution
        // ======================================================

        private static string ResolveActiveProfileId()
        {
            try
            {
                UserProfile active = ProfilesStore.Active;
                // A missing active profile, a null Id, or any exception all resolve to "default",
                // which maps to the base file.
                return active == null ? "default" : (active.Id ?? "default");
            }
            catch { return "default"; }
        }

        /// <summary>
        /// Default profile keeps the v1.0.3 path (fleet.json) for zero-migration
        /// upgrades. Named profiles get fleet.&lt;Id&gt;.json, with the Id
        /// sanitised to filesystem-safe chars.
        /// </summary>
        private static string ResolveProfilePath(string profileId)
        {
            // Blank ids and the default profile keep the base path unchanged. Otherwise the
            // sanitised id goes between stem and extension, so "Night Shift" maps fleet.json to
            // fleet.Night_Shift.json.
            if (string.IsNullOrWhiteSpace(_basePath)) return _basePath;
            if (string.IsNullOrWhiteSpace(profileId) || ProfilesStore.IsDefaultId(profileId)) return _basePath;
            string dir = Path.GetDirectoryName(_basePath);
            if (dir == null) dir = "";
            string stem = Path.GetFileNameWithoutExtension(_basePath);
            string ext = Path.GetExtension(_basePath);
            string safeId = SanitizeFilenamePart(profileId);
            return Path.Combine(dir, stem + "." + safeId + ext);
        }

        private static string SanitizeFilenamePart(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "profile";
            var sb = new System.Text.StringBuilder(raw.Length);
            foreach (char c in raw)
            {
                // Anything other than a letter, digit, '-' or '_' becomes '_', so path separators
                // and dots cannot leave the fleet directory.
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
                else sb.Append('_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Compare the freshly-resolved active profile id to the one this
        /// store was last loaded for. When the id has moved, save the prior
        /// profile's records, swap in the new path, drop the in-memory cache,
        /// reload, and raise <see cref="Changed"/> so the UI re-binds.
        /// </summary>
        public static void SwitchActiveProfileIfChanged()
        {
            string newId = ResolveActiveProfileId();
            bool changed = false;
            lock (_lock)
            {
                if (string.Equals(newId, _currentProfileId, StringComparison.OrdinalIgnoreCase)) return;
                // Flush any in-flight changes to the prior profile's file
                // BEFORE we swap _path. SaveUnsafe writes to _path as it
                // stands at call time.
                try { SaveUnsafe(); }
                catch (Exception ex) { Log.Warn("MotorpoolFleetStore: flush before profile switch threw: " + ex.Message); }

                string priorId = _currentProfileId;
                _currentProfileId = newId;
                _path = ResolveProfilePath(newId);

                // Clear the cache and the wear gate before loading, so a missing or unreadable
                // file for the new profile starts from -1 and version 0 rather than inheriting the
                // prior profile's values.
                _records = new Dictionary<string, MotorpoolVehicleRecord>(StringComparer.OrdinalIgnoreCase);
                _lastShiftWearBucket = -1;
                _savedCatchUpVersion = 0;

                Log.Info("MotorpoolFleetStore: profile switch '" + priorId + "' → '" + newId + "', loading " + _path + ".");
                changed = true;
            }
            if (!changed) return;

            // Load takes the lock itself and runs outside it here. Changed is raised after every
            // switch, seeded or not, so bound views pick up the other profile's records.
            Load();

            // First-run seed for a brand-new profile file. Mirrors the
            // Initialize() first-run path so a new profile is populated
            // with the same default roster as Default.
            bool seeded = false;
            lock (_lock)
            {
                if (_records.Count == 0)
                {
                    SeedDefaultFleet();
                    SaveUnsafe();
                    seeded = true;
                }
            }
            if (seeded) Log.Info("MotorpoolFleetStore: new profile fleet seeded (" + _records.Count + " default vehicles).");

            NotifyChanged();
        }

        public static int GetLastShiftWearBucket()
        {
            lock (_lock) { return _lastShiftWearBucket; }
        }

        public static void SetLastShiftWearBucket(int bucket)
        {
            lock (_lock)
            {
                // Saves only when the bucket actually moves, so repeated catch-up calls with the
                // same value do not rewrite the file.
                if (_lastShiftWearBucket == bucket) return;
                _lastShiftWearBucket = bucket;
                SaveUnsafe();
            }
        }

        public static void SeedDefaultFleet()
        {
            // Writes straight into _records without locking or saving. Callers hold _lock and call
            // SaveUnsafe afterwards. Existing ids are overwritten, not duplicated.
            void Seed(string id, string displayName, string model, string unitType, int rankRequired)
            {
                _records[id] = new MotorpoolVehicleRecord
                {
                    Config = new MotorpoolVehicle
                    {
                        Id = id,
                        DisplayName = displayName,
                        ModelName = model,
                        UnitTypeName = unitType,
                        RankRequired = rankRequired,
                        PlateText = AutoPlateFromDisplayName(displayName),
                    },
                    Status = MotorpoolStatus.Available,
                    LastSnapshot = MotorpoolVehicleStateSnapshot.NewWithBaselineWear(id),
                    History = MotorpoolBaselineHistory.For(id, unitType)
                };
            }

            string[] cycle = { "POLICE", "POLICE2", "POLICE3" };
            // Twelve patrol units cycle the three models. i=0 gives unit-1 "Unit 1247" POLICE, i=3
            // gives unit-4 "Unit 1250" POLICE, and i=11 gives unit-12 "Unit 1258" POLICE3. With
            // the four supervisors below, that makes 16 records.
            for (int i = 0; i < 12; i++)
            {
                int n = 1247 + i;
                string model = cycle[i % cycle.Length];
                Seed($"unit-{i+1}", $"Unit {n}", model, "Patrol", 0);
            }

            Seed("sup-1", "Sgt 500", "POLICE4", "Supervisor", 1);
            Seed("sup-2", "Sgt 501", "POLICE4", "Supervisor", 1);
            Seed("sup-3", "Lt 600",  "POLICE4", "Supervisor", 1);
            Seed("sup-4", "Cmdr 700","FBI",     "Supervisor", 1);
        }

        private static string NextUnitId()
        {
            int max = 0;
            foreach (string k in _records.Keys)
            {
                if (k == null || !k.StartsWith("unit-", StringComparison.OrdinalIgnoreCase)) continue;
                // Only keys of the form unit-<integer> count toward the maximum. With
                // unit-1..unit-12 present the result is unit-13; "unit-x" or "sup-2" are ignored.
                // An empty fleet gives unit-1.
                if (int.TryParse(k.Substring(5), out int n) && n > max) max = n;
            }
            return "unit-" + (max + 1);
        }

        private static string AutoPlateFromDisplayName(string displayName)
        {
            if (string.IsNullOrWhiteSpace(displayName)) return "";
            var sb = new System.Text.StringBuilder(8);
            var upper = displayName.ToUpperInvariant();
            foreach (char c in upper)
            {
                if (sb.Length >= 8) break;
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        private static void Load()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                if (!File.Exists(_path))
                {
                    // First run path — leave _records empty so the
                    // seed-on-empty branch can fire and populate the default
                    // 16-unit rotation.
                    Log.Info("MotorpoolFleetStore: no file at " + _path + " — first-run seed will populate.");
                    lock (_lock) { _records = new Dictionary<string, MotorpoolVehicleRecord>(StringComparer.OrdinalIgnoreCase); }
                    return;
                }
                string json = File.ReadAllText(_path);
                Shape shape = _json.Deserialize<Shape>(json);
                lock (_lock)
                {
                    // The deserialised dictionary is rebuilt with the case-insensitive comparer so
                    // lookups match the rest of the store. Keys that differ only in case make this
                    // constructor throw, which lands in the catch below and leaves the fleet
                    // empty.
                    _records = shape?.records != null
                        ? new Dictionary<string, MotorpoolVehicleRecord>(shape.records, StringComparer.OrdinalIgnoreCase)
                        : new Dictionary<string, MotorpoolVehicleRecord>(StringComparer.OrdinalIgnoreCase);
                    // v1.0.5 — stash the file's schema version. When older
                    // than the current one the persisted bucket is stale
                    // and must be reset to -1 below.
                    _savedCatchUpVersion = shape?.catchUpVersion ?? 0;
                    // v1.0.5 — when the save predates the schema field, force
                    // the bucket to -1 regardless of whatever's on disk, so
                    // the wear is re-baselined on the next catch-up.
                    _lastShiftWearBucket = _savedCatchUpVersion < CurrentCatchUpVersion
                        ? -1
                        : (shape?.lastShiftWearBucket ?? -1);
                }
                // v1.0.3 — read lastShiftWearBucket eagerly so the first
                // catch-up decision doesn't re-credit a shift
                // we already covered.
                Log.Info("MotorpoolFleetStore: loaded " + _records.Count + " fleet records from " + _path
                    + " (lastShiftWearBucket=" + _lastShiftWearBucket
                    + ", savedCatchUpVersion=" + _savedCatchUpVersion
                    + ", currentCatchUpVersion=" + CurrentCatchUpVersion + ").");
            }
            catch (Exception ex)
            {
                // A failed read or parse also leaves the fleet empty. The seed-on-empty step in
                // Initialize or SwitchActiveProfileIfChanged then saves the default roster over
                // that file, so a copy of the unreadable file is kept beside it first. When no copy
                // can be made, saving stops until the next profile load, so the file is kept.
                Log.Error("MotorpoolFleetStore.Load failed for " + _path + " — starting empty.", ex);
                try { if (File.Exists(_path)) File.Copy(_path, _path + ".unreadable", true); }
                catch (Exception copyEx) { Log.Warn("MotorpoolFleetStore: could not keep a copy of " + _path + ": " + copyEx.Message); _path = null; }
                lock (_lock) { _records = new Dictionary<string, MotorpoolVehicleRecord>(StringComparer.OrdinalIgnoreCase); }
            }
        }

        /// <summary>
        /// Caller must hold _lock, because this reads _records and _path directly. Every shown call
        /// site does. Errors are logged and swallowed, so a failed write leaves memory and disk out
        /// of step until the next successful save.
        /// </summary>
        private static void SaveUnsafe()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var shape = new Shape
                {
                    records = _records,
                    lastShiftWearBucket = _lastShiftWearBucket < 0 ? (int?)null : _lastShiftWearBucket,
                    // v1.0.5 — stamp every save with the current wear-rate
                    // schema. After the next Load this lets the store know
                    // the prior bucket was computed against the new rates
                    // and can be trusted as a catch-up baseline.
                    catchUpVersion = CurrentCatchUpVersion,
                };
                string json = _json.Serialize(shape);
                _savedCatchUpVersion = CurrentCatchUpVersion;
                string tmp = _path + ".tmp";
                // The JSON is written in full to a side file before the real one is touched. On
                // .NET Framework, File.Move throws if the target exists, so the old file is
                // deleted first and the temp file then takes its name.
                File.WriteAllText(tmp, json);
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                Log.Error("MotorpoolFleetStore.Save failed.", ex);
            }
        }

        private static MotorpoolVehicle Clone(MotorpoolVehicle src)
        {
            if (src == null) return null;
            return new MotorpoolVehicle
            {
                Id = src.Id,
                DisplayName = src.DisplayName,
                ModelName = src.ModelName,
                UnitTypeName = src.UnitTypeName,
                RankRequired = src.RankRequired,
                Livery = src.Livery,
                PrimaryColor = src.PrimaryColor,
                SecondaryColor = src.SecondaryColor,
                PlateText = src.PlateText,
            };
        }

        private static MotorpoolVehicleStateSnapshot Clone(MotorpoolVehicleStateSnapshot src)
        {
            // A null snapshot clones to an empty one rather than null, so a record with no
            // ShiftStartSnapshot gains a default-valued one in every copy.
            if (src == null) return new MotorpoolVehicleStateSnapshot();
            return new MotorpoolVehicleStateSnapshot
            {
                CapturedAtUtc = src.CapturedAtUtc,
                EngineHealth = src.EngineHealth,
                BodyHealth = src.BodyHealth,
                TankHealth = src.TankHealth,
                DirtLevel = src.DirtLevel,
                TireBursts        = src.TireBursts        != null ? new List<bool>(src.TireBursts)        : new List<bool>(),
                WindowsSmashed    = src.WindowsSmashed    != null ? new List<bool>(src.WindowsSmashed)    : new List<bool>(),
                DoorsDetached     = src.DoorsDetached     != null ? new List<bool>(src.DoorsDetached)     : new List<bool>(),
                OdometerMiles = src.OdometerMiles,
                OilLifePct = src.OilLifePct,
                CollisionCount = src.CollisionCount,
                TicketsIssued = src.TicketsIssued,
            };
        }

        private static ServiceHistoryEntry Clone(ServiceHistoryEntry src)
        {
            if (src == null) return null;
            return new ServiceHistoryEntry
            {
                AtUtc = src.AtUtc,
                Kind = src.Kind,
                Operator = src.Operator,
                Message = src.Message,
            };
        }

        private static MotorpoolVehicleRecord Clone(MotorpoolVehicleRecord src)
        {
            if (src == null) return null;
            return new MotorpoolVehicleRecord
            {
                Config = Clone(src.Config),
                Status = src.Status,
                CurrentOperator = src.CurrentOperator,
                CurrentOperatorIsPlayer = src.CurrentOperatorIsPlayer,
                OperatorProfileId = src.OperatorProfileId,
                LastCheckOutAtUtc = src.LastCheckOutAtUtc,
                LastCheckInAtUtc = src.LastCheckInAtUtc,
                LastSnapshot = Clone(src.LastSnapshot),
                ShiftStartSnapshot = Clone(src.ShiftStartSnapshot),
                History = src.History != null ? src.History.Select(Clone).ToList() : new List<ServiceHistoryEntry>(),
                RepairStartedAtUtc = src.RepairStartedAtUtc,
                RepairEtaUtc = src.RepairEtaUtc,
                RepairTargetEngineHp = src.RepairTargetEngineHp,
                RepairTargetBodyHp = src.RepairTargetBodyHp,
                RepairTargetTankHp = src.RepairTargetTankHp,
                RepairCapPct = src.RepairCapPct
            };
        }
    }
}
