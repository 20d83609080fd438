using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using EltaRen.Activity;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>
    /// Persists the Commercial Vehicle Enforcement inspection history — every filed CVE
    /// inspection — to a JSON file, and holds the in-progress inspection.
    /// </summary>
    internal static class CommercialInspectionStore
    {
        /// <summary>
        /// JavaScriptSerializer is not documented as thread-safe, so every Serialize call here runs
        /// under _lock.
        /// </summary>
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        private static readonly object _lock = new object();
        private static string _path;
        /// <summary>
        /// Kept newest first: Finalize inserts at index 0, so readers get that order with no
        /// sorting.
        /// </summary>
        private static List<CommercialInspection> _history = new List<CommercialInspection>();
        /// <summary>
        /// At most one inspection is active. After filing it stays here with Status "Filed" until
        /// ClearFiled or the next Start replaces it.
        /// </summary>
        private static CommercialInspection _active;

        /// <summary>Fired whenever the in-progress inspection changes (start / update / file).</summary>
        public static event Action InspectionChanged;

        /// <summary>
        /// Load runs first, so subscribers notified here already see the loaded history.
        /// </summary>
        public static void Initialize(string filePath)
        {
            _path = filePath;
            Load();
            NotifyChanged();
        }

        /// <summary>The in-progress inspection, or null if none.</summary>
        public static CommercialInspection Active { get { lock (_lock) { return _active; } } }

        /// <summary>Filed inspections, most recent first.</summary>
        public static List<CommercialInspection> History { get { lock (_lock) { return new List<CommercialInspection>(_history); } } }

        /// <summary>Look up a filed CVE inspection by its Id; null if not found.</summary>
        public static CommercialInspection ById(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            lock (_lock)
            {
                // Ids are compared case-insensitively, the same way in Update and in Finalize's
                // re-file removal.
                return _history.Find(h => string.Equals(h.Id, id, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>In-place mutation for review status changes. Save +
        /// notify happen automatically.</summary>
        public static bool Update(string id, Action<CommercialInspection> mutator)
        {
            // A null mutator or a blank id changes nothing, so no save happens and no event fires.
            if (string.IsNullOrWhiteSpace(id) || mutator == null) return false;
            bool changed = false;
            lock (_lock)
            {
                var e = _history.Find(h => string.Equals(h.Id, id, StringComparison.OrdinalIgnoreCase));
                if (e == null) return false;
                // If the mutator throws, false is returned and nothing is saved. Any fields it
                // changed before throwing stay changed in memory.
                try { mutator(e); } catch (Exception ex) { Log.Warn("CommercialInspectionStore.Update mutator threw: " + ex.Message); return false; }
                changed = true;
                // The save runs while _lock is held. SaveHistory takes the same lock again, which
                // works because Monitor locks are re-entrant.
                SaveHistory();
            }
            // Subscribers are notified outside the lock, so a handler that calls back into this
            // store cannot deadlock.
            if (changed) NotifyChanged();
            return changed;
        }

        /// <summary>Filed inspections whose review window has elapsed and
        /// that are still pending review.</summary>
        public static List<CommercialInspection> DueForReview(DateTime now)
        {
            var due = new List<CommercialInspection>();
            lock (_lock)
            {
                foreach (var e in _history)
                {
                    // This is an exact, case-sensitive match on the literal status string. Any
                    // other spelling counts as resolved.
                    if (e.ReviewStatus != "Pending Review") continue;   // already resolved
                    if (!e.ReviewDueAt.HasValue) continue;              // legacy, manual review only
                    // The comparison is inclusive: an entry due exactly at now is returned.
                    if (e.ReviewDueAt.Value > now) continue;
                    due.Add(e);
                }
            }
            return due;
        }

        /// <summary>
        /// Start a new CVE inspection. Returns the new entry, or null if one is already in
        /// progress (the host should nudge the officer to finish/cancel it first).
        /// </summary>
        public static CommercialInspection Start(uint vehicleHandle, string plate, string make, string model, string vehicleClass, string ownerName, string trailerType = null)
        {
            lock (_lock)
            {
                // A filed inspection still held as active does not block a new start. It is simply
                // replaced.
                if (_active != null && _active.Status != "Filed") return null;
                _active = new CommercialInspection
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Status = "Started",
                    VehicleHandle = vehicleHandle,
                    Plate = plate ?? "",
                    Make = make ?? "",
                    Model = model ?? "",
                    VehicleClass = vehicleClass ?? "",
                    OwnerName = ownerName,
                    StartedAt = DateTime.Now,
                    Items = BuildItemSkeleton()
                };
                // Generate cargo manifest for this inspection
                _active.Manifest = CargoManifestPool.Generate("", _active.Plate, trailerType);
            }
            // Active is returned without the lock, so a concurrent Cancel could make the caller
            // see null instead of the new entry.
            NotifyChanged();
            return _active;
        }

        /// <summary>Abort/discard the in-progress inspection (soft — never touches history).</summary>
        public static void Cancel()
        {
            bool had;
            lock (_lock)
            {
                had = _active != null;
                _active = null;
            }
            if (had) NotifyChanged();
        }

        public static void SetStatus(string newStatus)
        {
            lock (_lock)
            {
                // No status validation is done here. Any string is accepted, including "Filed" or
                // "ReadyToFile", which bypasses the checklist gate in Finalize.
                if (_active == null) return;
                _active.Status = newStatus;
            }
            NotifyChanged();
        }

        /// <summary>Apply an officer's checklist answer to the active inspection.</summary>
        public static bool UpdateItem(string itemId, string outcome, string notes)
        {
            if (string.IsNullOrWhiteSpace(itemId)) return false;
            bool changed = false;
            lock (_lock)
            {
                if (_active == null || _active.Items == null) return false;
                var item = _active.Items.Find(x => string.Equals(x.Id, itemId, StringComparison.OrdinalIgnoreCase));
                if (item == null) return false;
                // Passing null keeps the existing outcome or notes. An empty outcome unchecks the
                // item and clears CheckedAt.
                if (outcome != null) item.Outcome = outcome;
                if (notes != null) item.Notes = notes;
                item.Checked = !string.IsNullOrEmpty(item.Outcome);
                item.CheckedAt = item.Checked ? DateTime.Now : (DateTime?)null;
                changed = true;
                // The status only moves forward from "Started". A later recheck can still set
                // ReadyToFile again below.
                if (_active.Status == "Started") _active.Status = "InProgress";
                // If all items have outcomes, mark as ready to file
                bool allChecked = true;
                foreach (var i in _active.Items)
                {
                    if (string.IsNullOrEmpty(i.Outcome)) { allChecked = false; break; }
                }
                // Clearing an outcome moves the status back from ReadyToFile to InProgress, so the
                // inspection is no longer fileable until every item is answered again.
                if (allChecked) _active.Status = "ReadyToFile";
                else if (_active.Status == "ReadyToFile") _active.Status = "InProgress";
            }
            if (changed) NotifyChanged();
            return changed;
        }

        /// <summary>Set the driver on the active inspection.</summary>
        public static void SetDriver(string driverName, string driverId)
        {
            lock (_lock)
            {
                if (_active == null) return;
                _active.DriverName = driverName;
                _active.DriverId = driverId;
                // Regenerate manifest with the driver's name, keeping the trailer type
                var trailer = _active.Manifest?.TrailerType;
                // Regenerating replaces the whole manifest, so any edits made to the previous one
                // are lost. Only the trailer type carries over.
                _active.Manifest = CargoManifestPool.Generate(driverName, _active.Plate, trailer);
            }
            NotifyChanged();
        }

        /// <summary>Record chemical-test results on the active inspection. Pass the
        /// driver's BAC reading (null leaves it unchanged, blank clears it) and the
        /// 5-panel drug screen map (null leaves it unchanged). Returns false if no
        /// inspection is active.</summary>
        public static bool SetChemicalTesting(string driverBac, Dictionary<string, string> drugPanel)
        {
            lock (_lock)
            {
                if (_active == null) return false;
                if (driverBac != null)
                {
                    // Treat whitespace as "clear the reading".
                    string trimmed = driverBac.Trim();
                    _active.DriverBac = trimmed.Length == 0 ? null : trimmed;
                }
                if (drugPanel != null)
                {
                    // Keys are stored trimmed and lower-cased, and the dictionary is
                    // case-insensitive. For example, "THC " and "thc" collapse into one entry, and
                    // the later one wins.
                    var clean = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in drugPanel)
                    {
                        // Entries with a blank key or blank value are dropped rather than stored
                        // as empty results.
                        if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                        clean[kv.Key.Trim().ToLowerInvariant()] = kv.Value.Trim();
                    }
                    _active.DrugPanel = clean;
                }
            }
            // This notifies even when both arguments were null and nothing changed.
            NotifyChanged();
            return true;
        }

        /// <summary>File the active inspection (append to history) and clear it.</summary>
        public static CommercialInspection Finalize(CommercialInspectionFinal final)
        {
            CommercialInspection snapshot;
            // A null final is rejected before any lock or state change.
            if (final == null) return null;
            lock (_lock)
            {
                if (_active == null) return null;
                // Only allow filing when all items have been assessed
                if (_active.Status != "ReadyToFile") return null;
                _active.Final = new CommercialInspectionFinal
                {
                    InspectionLevel = string.IsNullOrWhiteSpace(final.InspectionLevel) ? "II" : final.InspectionLevel,
                    Outcome = final.Outcome ?? "Pass",
                    Narrative = final.Narrative ?? "",
                    Violations = final.Violations ?? new List<string>(),
                    OfficerSignature = final.OfficerSignature ?? ""
                };
                _active.FiledAt = DateTime.Now;
                _active.Status = "Filed";
                // The callsign keeps the raw signature, which may be null, while
                // Final.OfficerSignature is defaulted to "".
                _active.OfficerCallsign = final.OfficerSignature;
                // Stamp an inspection number when filed. Allocated once and
                // never re-stamped on a re-file.
                if (string.IsNullOrWhiteSpace(_active.ReportNumber))
                {
                    // If allocation throws, the inspection is still filed, just without a number.
                    // Load backfills it on the next start.
                    try { _active.ReportNumber = EltaRen.Reports.ReportNumberStore.Allocate("I"); }
                    catch (Exception ex) { Log.Warn("CommercialInspection.Finalize: allocate ReportNumber threw: " + ex.Message); }
                }
                snapshot = _active;
                // Re-file replaces the existing history entry instead of
                // duplicating the case.
                _history.RemoveAll(h => string.Equals(h.Id, snapshot.Id, StringComparison.OrdinalIgnoreCase));
                // The same object is stored in history and kept as _active, so later edits to the
                // active inspection also change the history entry.
                _history.Insert(0, snapshot);
                SaveHistory();
            }
            // Log CVE filing to Activity Log (outside the lock)
            try { ActivityLog.Log("id_check", "CVE inspection filed — " + snapshot.Final.Outcome, $"{snapshot.Make} {snapshot.Model} · Plate {snapshot.Plate} · {snapshot.Final.Violations.Count} violation(s)", snapshot.DriverId, snapshot.DriverName); }
            catch (Exception ex) { Log.Warn("CVE filed activity log entry threw: " + ex.Message); }
            NotifyChanged();
            return snapshot;
        }

        /// <summary>Clears the active inspection once it has been filed so a fresh
        /// one can be started. No-op if there isn't one or it isn't filed yet.</summary>
        public static void ClearFiled()
        {
            bool had;
            lock (_lock)
            {
                // An unfiled active inspection is left alone. Cancel is the way to discard one.
                if (_active == null || _active.Status != "Filed") return;
                _active = null;
                had = true;
            }
            if (had) NotifyChanged();
        }

        /// <summary>Build the CVE inspection checklist skeleton for a new inspection.</summary>
        private static List<CommercialInspectionItem> BuildItemSkeleton()
        {
            // Item ids are the keys UpdateItem matches against. Finalize needs every one of these
            // items to have an outcome.
            return new List<CommercialInspectionItem>
            {
                new CommercialInspectionItem { Id = "cdl",            Kind = "search",   Label = "Driver has a VALID CDL" },
                new CommercialInspectionItem { Id = "med-cert",       Kind = "view",     Label = "Driver has a VALID Medical Examiner's Certificate" },
                new CommercialInspectionItem { Id = "bac-drugs",      Kind = "chemical", Label = "Driver chemical testing (BAC + DOT 5-panel)" },
                new CommercialInspectionItem { Id = "manifest",       Kind = "view",     Label = "Bill of lading / cargo manifest verified" },
                new CommercialInspectionItem { Id = "no-drugs",       Kind = "checkbox", Label = "No alcohol or drugs present in the vehicle" },
                new CommercialInspectionItem { Id = "seatbelts",      Kind = "simulate", Label = "Seatbelts are functional" },
                new CommercialInspectionItem { Id = "brakes",         Kind = "simulate", Label = "Brake systems are functional" },
                new CommercialInspectionItem { Id = "coupling",       Kind = "simulate", Label = "Coupling systems are functional" },
                new CommercialInspectionItem { Id = "exhaust",        Kind = "simulate", Label = "Exhaust systems are functional" },
                new CommercialInspectionItem { Id = "lighting",       Kind = "simulate", Label = "Lighting devices (headlights, taillights, brake lights)" },
                new CommercialInspectionItem { Id = "cargo",          Kind = "simulate", Label = "Cargo is secured" },
                new CommercialInspectionItem { Id = "steering",       Kind = "simulate", Label = "Steering mechanism is undamaged" },
                new CommercialInspectionItem { Id = "tires",          Kind = "simulate", Label = "Tires are not worn" },
                new CommercialInspectionItem { Id = "fuel",           Kind = "simulate", Label = "Fuel level above 25%" },
                new CommercialInspectionItem { Id = "tire-pressure",  Kind = "simulate", Label = "Tire pressure above 32 psi" },
                new CommercialInspectionItem { Id = "log-check",      Kind = "logs",     Label = "Checked driver logs, validated to current date" },
                new CommercialInspectionItem { Id = "hours-11",       Kind = "logs",     Label = "Less than 11 hours of constant driving" },
                new CommercialInspectionItem { Id = "hours-60",       Kind = "logs",     Label = "Less than 60 hours in the last 7 days" }
            };
        }

        private static void Load()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                if (!File.Exists(_path))
                {
                    Log.Info("CommercialInspectionStore: no file at " + _path + " — empty history.");
                    // If the file is missing, both history and the active inspection are reset.
                    lock (_lock) { _history.Clear(); _active = null; }
                    return;
                }
                string json = File.ReadAllText(_path);
                // A file containing JSON null loads as an empty history. Unreadable JSON lands in
                // the catch and leaves the previous history in place.
                var loaded = _json.Deserialize<List<CommercialInspection>>(json) ?? new List<CommercialInspection>();
                lock (_lock) { _history = loaded; }

                // Ratchet the shared report-number store up past every number
                // already filed, then backfill filed inspections that have no
                // number yet and save if any were backfilled.
                int ratcheted = 0, backfilled = 0;
                lock (_lock)
                {
                    // Ratcheting runs over every entry before any backfill, so newly allocated
                    // numbers cannot collide with ones already on disk.
                    foreach (var insp in _history)
                    {
                        if (EltaRen.Reports.ReportNumberStore.TryParse(insp.ReportNumber, out string t, out int trd, out int seq))
                        {
                            EltaRen.Reports.ReportNumberStore.EnsureAtLeast(t, trd, seq);
                            ratcheted++;
                        }
                    }
                    bool anyBackfillNeedsSave = false;
                    foreach (var insp in _history)
                    {
                        // Only filed entries get a backfilled number, matching Finalize, which
                        // stamps one at filing time.
                        if (string.IsNullOrWhiteSpace(insp.ReportNumber) &&
                            string.Equals(insp.Status, "Filed", StringComparison.OrdinalIgnoreCase))
                        {
                            try { insp.ReportNumber = EltaRen.Reports.ReportNumberStore.Allocate("I"); backfilled++; anyBackfillNeedsSave = true; }
                            catch (Exception ex) { Log.Warn("CommercialInspectionStore.Load: backfill allocate threw: " + ex.Message); }
                        }
                    }
                    if (anyBackfillNeedsSave) SaveHistory();
                }
                if (ratcheted > 0 || backfilled > 0)
                    Log.Info($"CommercialInspectionStore: ratcheted {ratcheted}, backfilled {backfilled} inspection number(s).");

                Log.Info($"CommercialInspectionStore: loaded {_history.Count} historical inspection(s).");
            }
            catch (Exception ex) { Log.Warn("CommercialInspectionStore.Load failed: " + ex.Message); }
        }

        /// <summary>
        /// Failures are only logged, so memory and disk can drift apart until the next successful
        /// save.
        /// </summary>
        private static void SaveHistory()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                string json;
                lock (_lock) { json = _json.Serialize(_history); }
                // If the path has no directory part, the current directory is created, which is a
                // no-op.
                Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? ".");
                File.WriteAllText(_path, json);
            }
            catch (Exception ex) { Log.Warn("CommercialInspectionStore.SaveHistory failed: " + ex.Message); }
        }

        private static void NotifyChanged()
        {
            // A throwing subscriber is logged, and any handlers after it in the invocation list
            // are skipped.
            try { InspectionChanged?.Invoke(); } catch (Exception ex) { Log.Warn("CommercialInspectionStore subscriber threw: " + ex.Message); }
        }
    }
}
