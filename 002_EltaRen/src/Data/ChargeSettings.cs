/*
 * Keeps the list of charges a department can dispatch. It combines built-in definitions read from
 * RecordPool, custom definitions added at run time, and per-id overrides of enabled, weight,
 * severity and citation settings. Initialize fills the built-ins and loads customs and overrides
 * from a JSON file. It must run before the other calls: until then the built-in list is empty and
 * saves are skipped for lack of a path. Readers get merged EffectiveCharge copies built by Merge,
 * which lays an override over a definition's defaults and keeps felonies non-citable. Each mutator
 * that changes state edits the shared static lists under one lock, rewrites the whole file, then
 * raises ChargeSettingsChanged outside the lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>
    /// One charge definition in the dispatchable list. Built-ins come from
    /// <c>RecordPool.GetBuiltInCharges()</c>; custom ones are added by the
    /// department manager and kept in the settings file.
    /// </summary>
    internal class ChargeDefinition
    {
        /// <summary>
        /// Lookup key for overrides, compared case-insensitively everywhere. Built-ins get a slug
        /// of group and name from BuildId, and customs get a "custom-" slug from UniqueId.
        /// </summary>
        public string Id { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        /// <summary>Default weight in points, used when no override exists.</summary>
        public int DefaultWeight { get; set; }
        /// <summary>"felony" / "misdemeanor" / "infraction".</summary>
        public string DefaultSeverity { get; set; }
        /// <summary>
        /// Merge ignores this when the normalised severity is felony, so a citable felony never
        /// reaches callers.
        /// </summary>
        public bool DefaultCitable { get; set; }
        public int DefaultCitationFine { get; set; }
        /// <summary>True for built-ins, false for custom charges added by the department manager.</summary>
        public bool IsBuiltIn { get; set; }
    }

    /// <summary>
    /// Per-id override the department manager has saved for one charge.
    /// An empty severity means "use default".
    /// </summary>
    internal class ChargeOverride
    {
        /// <summary>
        /// Starts true so that a deserialized entry lacking this field leaves the charge enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Once an override exists, Merge uses its weight, citable and fine in place of the
        /// defaults. This is why SetOverride seeds a new override from the current effective values
        /// rather than leaving zeros.
        /// </summary>
        public int Weight { get; set; }
        public string Severity { get; set; }
        public bool Citable { get; set; }
        public int CitationFine { get; set; }
    }

    /// <summary>Effective view of one charge after merging definition + override.</summary>
    internal class EffectiveCharge
    {
        /// <summary>
        /// Each EffectiveCharge is a fresh object built by Merge, so editing one does not change
        /// the store.
        /// </summary>
        public string Id { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        public bool IsBuiltIn { get; set; }
        public bool Enabled { get; set; }
        public int Weight { get; set; }
        public string Severity { get; set; }
        public bool Citable { get; set; }
        public int CitationFine { get; set; }
    }

    /// <summary>
    /// Serialized form of the settings file: overrides keyed by charge id, plus the custom
    /// definitions. Built-ins are never written; they are rebuilt from RecordPool on each
    /// Initialize.
    /// </summary>
    internal class ChargeFileShape
    {
        public Dictionary<string, ChargeOverride> Overrides { get; set; }
            = new Dictionary<string, ChargeOverride>(StringComparer.OrdinalIgnoreCase);
        public List<ChargeDefinition> Custom { get; set; } = new List<ChargeDefinition>();
    }

    /// <summary>
    /// Owns the charge-setting state the department manager edits.
    /// Built-ins come from RecordPool; customs and per-id overrides are
    /// persisted to the file passed to <c>Initialize</c>.
    ///
    /// <para>Callers go through static accessors:</para>
    /// <list type="bullet">
    /// <item><c>EffectiveSettings()</c> — full list (built-ins + customs) with
    /// the merged enabled/weight/severity/citation state.</item>
    /// <item><c>SetOverride(...)</c> — partial updates for one charge.</item>
    /// <item><c>AddCustom(...)</c> / <c>RemoveCustom(...)</c> — manager-added charges.</item>
    /// <item><c>ClearOverride(id)</c> / <c>ResetAllOverrides()</c> — revert to defaults.</item>
    /// </list>
    /// Mutators fire <c>ChargeSettingsChanged</c> so listeners can rebuild
    /// their state without polling.
    /// </summary>
    internal static class ChargeSettingsStore
    {
        /// <summary>
        /// Guards _builtIns, _overrides and _custom. Helpers whose names end in Unsafe expect the
        /// caller to already hold it.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Settings file path; when null or empty, both Load and SaveUnsafe return without touching
        /// the disk.
        /// </summary>
        private static string _path;

        private static List<ChargeDefinition> _builtIns = new List<ChargeDefinition>();
        /// <summary>
        /// Keyed case-insensitively, so an id that differs only in case from a definition's id
        /// still finds its override.
        /// </summary>
        private static Dictionary<string, ChargeOverride> _overrides
            = new Dictionary<string, ChargeOverride>(StringComparer.OrdinalIgnoreCase);
        private static List<ChargeDefinition> _custom = new List<ChargeDefinition>();

        /// <summary>
        /// Raised after Initialize and after each change that took effect. Handlers run outside the
        /// lock, so they can call back into the store.
        /// </summary>
        public static event Action ChargeSettingsChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            lock (_lock)
            {
                // Cleared first, so a repeated Initialize replaces the built-ins instead of
                // appending duplicates.
                _builtIns.Clear();
                foreach (RecordPool.BuiltInCharge bi in RecordPool.GetBuiltInCharges())
                {
                    // A null group becomes empty, which makes BuildId use the name slug alone; for
                    // example, group "Traffic" and name "Speeding" give id "traffic-speeding".
                    _builtIns.Add(new ChargeDefinition
                    {
                        Id = BuildId(bi.Group, bi.Name),
                        Group = bi.Group ?? "",
                        Name = bi.Name ?? "(unnamed)",
                        DefaultWeight = bi.Weight,
                        DefaultSeverity = bi.Severity ?? "misdemeanor",
                        DefaultCitable = bi.Citable,
                        DefaultCitationFine = bi.CitationFine,
                        IsBuiltIn = true,
                    });
                }
            }
            // Load takes the lock itself and so runs after the block above has released it; the
            // notification then lets listeners build their first view.
            Load();
            NotifyChanged();
        }

        /// <summary>
        /// Full merged list (built-ins + customs, in stable order) — what the
        /// Settings page renders.
        /// </summary>
        public static List<EffectiveCharge> EffectiveSettings()
        {
            // Built-ins come first in RecordPool order, then customs in insertion or file order,
            // so the list order is stable between calls.
            var result = new List<EffectiveCharge>();
            lock (_lock)
            {
                foreach (ChargeDefinition d in _builtIns)
                {
                    ChargeOverride ov;
                    // TryGetValue leaves ov null when no override exists, and Merge then returns
                    // the definition's defaults.
                    _overrides.TryGetValue(d.Id, out ov);
                    result.Add(Merge(d, ov));
                }
                foreach (ChargeDefinition d in _custom)
                {
                    ChargeOverride ov;
                    _overrides.TryGetValue(d.Id, out ov);
                    result.Add(Merge(d, ov));
                }
            }
            return result;
        }

        /// <summary>Effective state for one id, or null if the id doesn't correspond to a known charge.</summary>
        public static EffectiveCharge GetEffective(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock)
            {
                // Built-ins are searched before customs, so if a loaded custom shares a built-in's
                // id, the built-in definition is the one merged.
                ChargeDefinition d = _builtIns.FirstOrDefault(
                    b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));
                if (d == null)
                    d = _custom.FirstOrDefault(
                        c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                if (d == null) return null;
                ChargeOverride ov;
                _overrides.TryGetValue(id, out ov);
                return Merge(d, ov);
            }
        }

        private static EffectiveCharge Merge(ChargeDefinition d, ChargeOverride ov)
        {
            // Defaults are normalised too, so a missing or unknown default severity reads as
            // misdemeanor. Example: default "felony" with DefaultCitable true yields Citable
            // false.
            string baseSev = NormaliseSeverity(d.DefaultSeverity);
            bool baseCit = d.DefaultCitable && baseSev != "felony";
            var eff = new EffectiveCharge
            {
                Id = d.Id,
                Group = d.Group,
                Name = d.Name,
                IsBuiltIn = d.IsBuiltIn,
                Enabled = true,
                Weight = d.DefaultWeight,
                Severity = baseSev,
                Citable = baseCit,
                CitationFine = d.DefaultCitationFine,
            };
            if (ov != null)
            {
                eff.Enabled = ov.Enabled;
                // Every override field replaces its default, not only the ones last edited. Weight
                // and fine are clamped again here even though SetOverride and Load already clamp
                // them.
                eff.Weight = ClampWeight(ov.Weight);
                // A blank override severity keeps the default one, and the citable check below
                // then tests whichever severity ends up in eff.
                if (!string.IsNullOrWhiteSpace(ov.Severity))
                    eff.Severity = NormaliseSeverity(ov.Severity);
                eff.Citable = ov.Citable && eff.Severity != "felony";
                eff.CitationFine = ClampFine(ov.CitationFine);
            }
            return eff;
        }

        /// <summary>
        /// Partial update — null on any field means "leave as-is". Saves the
        /// settings file and fires <c>ChargeSettingsChanged</c>.
        /// </summary>
        public static void SetOverride(string id, bool? enabled, int? weight,
                                        string severity, bool? citable, int? citationFine)
        {
            if (string.IsNullOrEmpty(id)) return;
            // Bail out silently if the id isn't a known charge so an unknown id
            // doesn't create a phantom override entry.
            if (GetEffective(id) == null) return;

            lock (_lock)
            {
                ChargeOverride ov;
                // The first override for an id is seeded from the charge's current effective
                // values, so fields passed as null keep what the charge shows now.
                if (!_overrides.TryGetValue(id, out ov))
                {
                    // GetEffective also locks _lock. Monitor locks are re-entrant for the same
                    // thread, so calling it inside this block does not deadlock.
                    EffectiveCharge cur = GetEffective(id);
                    ov = new ChargeOverride
                    {
                        Enabled = cur.Enabled,
                        Weight = cur.Weight,
                        Severity = cur.Severity,
                        Citable = cur.Citable,
                        CitationFine = cur.CitationFine,
                    };
                    _overrides[id] = ov;
                }
                if (enabled.HasValue) ov.Enabled = enabled.Value;
                if (weight.HasValue) ov.Weight = ClampWeight(weight.Value);
                if (!string.IsNullOrWhiteSpace(severity))
                {
                    ov.Severity = NormaliseSeverity(severity);
                    // A charge that's now a felony can't be citable — enforce here
                    // so the manager can't accidentally toggle both ways in one save.
                    if (ov.Severity == "felony") ov.Citable = false;
                }
                // Checked against the severity already settled above. Example: severity argument
                // null, stored severity "felony", citable true gives Citable false.
                if (citable.HasValue)
                    ov.Citable = citable.Value && ov.Severity != "felony";
                if (citationFine.HasValue) ov.CitationFine = ClampFine(citationFine.Value);
                // SaveUnsafe logs write errors instead of throwing, so the in-memory change stands
                // and the event still fires even when the file was not written.
                SaveUnsafe();
            }
            NotifyChanged();
        }

        /// <summary>Drop the override for one charge so it reverts to its default.</summary>
        public static void ClearOverride(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            bool removed;
            lock (_lock)
            {
                // When the id had no override nothing is removed, and then neither the file is
                // rewritten nor the event raised.
                removed = _overrides.Remove(id);
                if (removed) SaveUnsafe();
            }
            if (removed) NotifyChanged();
        }

        /// <summary>Clear every override (built-ins + customs) — full reset.</summary>
        public static void ResetAllOverrides()
        {
            lock (_lock)
            {
                // Custom definitions stay; only their overrides go, so they fall back to the
                // defaults given at AddCustom.
                _overrides.Clear();
                SaveUnsafe();
            }
            NotifyChanged();
        }

        /// <summary>
        /// Add a custom charge. ID is auto-slugged from the name; the
        /// dept manager cannot supply it. Returns the new id, or null if the
        /// name was empty.
        /// </summary>
        public static string AddCustom(string group, string name, int weight,
                                        string severity, bool citable, int citationFine)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string trimmedName = name.Trim();
            // A blank group becomes "Custom"; both name and group are stored trimmed.
            string trimmedGroup = string.IsNullOrWhiteSpace(group) ? "Custom" : group.Trim();
            string sev = NormaliseSeverity(severity);
            // A felony custom is stored non-citable from the start, matching the rule Merge
            // applies.
            bool cit = citable && sev != "felony";
            string id;
            lock (_lock)
            {
                // The id is chosen under the same lock as the insert, so two concurrent adds of
                // one name cannot receive the same id.
                id = UniqueId(trimmedGroup, trimmedName);
                _custom.Add(new ChargeDefinition
                {
                    Id = id,
                    Group = trimmedGroup,
                    Name = trimmedName,
                    DefaultWeight = ClampWeight(weight),
                    DefaultSeverity = sev,
                    DefaultCitable = cit,
                    DefaultCitationFine = ClampFine(citationFine),
                    IsBuiltIn = false,
                });
                SaveUnsafe();
            }
            NotifyChanged();
            return id;
        }

        /// <summary>Remove a custom charge. Built-ins are rejected silently.</summary>
        public static bool RemoveCustom(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            bool removed;
            lock (_lock)
            {
                int idx = _custom.FindIndex(
                    c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                // Only customs are searched, so a built-in id gets false. Returning here still
                // releases the lock.
                if (idx < 0) return false;
                _custom.RemoveAt(idx);
                // The id's override is dropped as well, so a later custom that receives the same
                // id does not inherit its settings.
                _overrides.Remove(id);
                SaveUnsafe();
                removed = true;
            }
            if (removed) NotifyChanged();
            return removed;
        }

        // ── Helpers ─────────────────────────────────────────────────────────

        private static int ClampWeight(int w) => w < 0 ? 0 : (w > 1000 ? 1000 : w);
        /// <summary>
        /// Weights are held to 0..1000 and fines to 0..100000; for example, -5 becomes 0 and 250000
        /// becomes 100000.
        /// </summary>
        private static int ClampFine(int f) => f < 0 ? 0 : (f > 100000 ? 100000 : f);

        /// <summary>
        /// Trims and lowercases, accepting only felony, misdemeanor and infraction. Null, blank or
        /// any other text becomes misdemeanor; for example, " Felony " gives "felony" and
        /// "violation" gives "misdemeanor".
        /// </summary>
        private static string NormaliseSeverity(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "misdemeanor";
            switch (s.Trim().ToLowerInvariant())
            {
                case "felony": return "felony";
                case "misdemeanor": return "misdemeanor";
                case "infraction": return "infraction";
                default: return "misdemeanor";
            }
        }

        /// <summary>
        /// Lowercase letters and digits only; spaces, hyphens, underscores,
        /// slashes and ampersands become "-".
        /// </summary>
        private static string Slug(string s)
        {
            // Each separator adds its own hyphen and runs are not collapsed; only leading and
            // trailing hyphens are trimmed. For example, "Assault & Battery" becomes
            // "assault---battery". Non-ASCII letters count as letters too.
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c))
                {
                    sb.Append(char.ToLowerInvariant(c));
                }
                else if (c == ' ' || c == '-' || c == '_' || c == '/' || c == '&')
                {
                    sb.Append('-');
                }
                // other punctuation dropped
            }
            return sb.ToString().Trim('-');
        }

        private static string BuildId(string group, string name)
        {
            string g = Slug(group);
            string n = Slug(name);
            // An empty group slug avoids a leading hyphen by leaving the name slug alone.
            return string.IsNullOrEmpty(g) ? n : g + "-" + n;
        }

        private static string UniqueId(string group, string name)
        {
            // Built from the name slug with a "custom-" prefix. A name with no letters or digits
            // yields "custom-charge".
            string baseId = "custom-" + Slug(name);
            if (baseId == "custom-") baseId = "custom-charge";
            string candidate = baseId;
            int suffix = 2;
            // Suffixes start at 2 and count up until the id is free among both customs and
            // built-ins: "custom-loitering", then "custom-loitering-2", then "custom-loitering-3".
            while (IdExistsUnsafe(candidate))
            {
                candidate = baseId + "-" + suffix;
                suffix++;
            }
            return candidate;
        }

        /// <summary>
        /// Reads both lists without locking; its only caller is UniqueId, which runs while
        /// AddCustom holds _lock.
        /// </summary>
        private static bool IdExistsUnsafe(string id)
            => _custom.Any(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
              || _builtIns.Any(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));

        private static void NotifyChanged()
        {
            // A throwing handler is logged rather than propagated, so a mutator that has already
            // saved still returns normally.
            try { ChargeSettingsChanged?.Invoke(); }
            catch (Exception ex) { Log.Error("ChargeSettingsStore.ChargeSettingsChanged subscriber threw.", ex); }
        }

        // ── Persistence ─────────────────────────────────────────────────────

        private static void Load()
        {
            // Without a path there is nothing to read, and the in-memory state is left as it is.
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                if (!File.Exists(_path))
                {
                    Log.Info($"ChargeSettings: no file at {_path} — all charges at default.");
                    // A missing file resets customs and overrides to empty, so every built-in
                    // shows its defaults.
                    lock (_lock) { _overrides.Clear(); _custom.Clear(); }
                    return;
                }
                string json = File.ReadAllText(_path);
                // Deserialize can return null, for example for a file holding just null; an empty
                // shape is used then.
                ChargeFileShape shape = _json.Deserialize<ChargeFileShape>(json) ?? new ChargeFileShape();
                lock (_lock)
                {
                    // Reading and parsing finish before the lock is taken, so a parse failure
                    // jumps to the catch and leaves the previous lists untouched.
                    _overrides.Clear();
                    if (shape.Overrides != null)
                    {
                        foreach (var kv in shape.Overrides)
                        {
                            if (kv.Value == null) continue;
                            // Each entry is rebuilt with clamped numbers and a normalised
                            // severity. Null entries are skipped, and a key equal to an earlier
                            // one ignoring case overwrites it.
                            _overrides[kv.Key] = new ChargeOverride
                            {
                                Enabled = kv.Value.Enabled,
                                Weight = ClampWeight(kv.Value.Weight),
                                Severity = NormaliseSeverity(kv.Value.Severity),
                                Citable = kv.Value.Citable,
                                CitationFine = ClampFine(kv.Value.CitationFine),
                            };
                        }
                    }
                    _custom.Clear();
                    if (shape.Custom != null)
                    {
                        foreach (ChargeDefinition c in shape.Custom)
                        {
                            // Defensive sanity checks — drop entries with no id/name
                            // rather than churn the UI list with empty rows.
                            if (c == null || string.IsNullOrWhiteSpace(c.Id) || string.IsNullOrWhiteSpace(c.Name))
                                continue;
                            // Loaded customs are forced non-built-in and re-clamped. Citable is
                            // not tested against felony here because Merge applies that rule on
                            // every read.
                            _custom.Add(new ChargeDefinition
                            {
                                Id = c.Id,
                                Group = string.IsNullOrWhiteSpace(c.Group) ? "Custom" : c.Group,
                                Name = c.Name,
                                DefaultWeight = ClampWeight(c.DefaultWeight),
                                DefaultSeverity = NormaliseSeverity(c.DefaultSeverity),
                                DefaultCitable = c.DefaultCitable,
                                DefaultCitationFine = ClampFine(c.DefaultCitationFine),
                                IsBuiltIn = false,
                            });
                        }
                    }
                }
                Log.Info($"ChargeSettings: loaded {_custom.Count} custom charge(s) and {_overrides.Count} override(s) from {_path}.");
            }
            catch (Exception ex)
            {
                Log.Warn($"ChargeSettings.Load failed: {ex.Message}");
            }
        }

        private static void SaveUnsafe()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                // Copies of the dictionary and list are serialized, and the whole file is
                // rewritten on every save.
                ChargeFileShape shape = new ChargeFileShape
                {
                    Overrides = new Dictionary<string, ChargeOverride>(_overrides, StringComparer.OrdinalIgnoreCase),
                    Custom = new List<ChargeDefinition>(_custom),
                };
                string json = _json.Serialize(shape);
                // Creates the parent folder if it is missing; a null directory name falls back to
                // the current directory.
                Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? ".");
                File.WriteAllText(_path, json);
            }
            catch (Exception ex)
            {
                Log.Warn($"ChargeSettings.Save failed: {ex.Message}");
            }
        }
    }
}
