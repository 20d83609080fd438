/*
 * Keeps the citations a department can issue, built the same way as the charge store: built-ins
 * from RecordPool, manager-added customs, and per-id overrides of enabled, fine and weight.
 * Initialize must run first to fill the built-ins and load the JSON file. Readers get merged
 * EffectiveCitation copies. Each mutator that changes state updates the static lists under one
 * lock, rewrites the file and raises CitationSettingsChanged outside the lock. There is no
 * severity or citable flag, and a failed load turns off saving until Initialize runs again.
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
    /// One citation definition in the dispatchable list. Built-ins come from
    /// <c>RecordPool.GetBuiltInCitations()</c>; custom ones are added by the
    /// department manager.
    /// </summary>
    internal class CitationDefinition
    {
        /// <summary>
        /// Built-ins get a "group-name" slug from BuildId; customs get a "custom-" slug from
        /// UniqueId. The id is compared case-insensitively throughout.
        /// </summary>
        public string Id { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        public int DefaultFine { get; set; }
        public int DefaultWeight { get; set; }
        /// <summary>True for built-ins, false for manager-added citations.</summary>
        public bool IsBuiltIn { get; set; }
    }

    /// <summary>Per-id override saved in the citation settings file.</summary>
    internal class CitationOverride
    {
        /// <summary>
        /// Starts true so that a file entry lacking this field leaves the citation enabled.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Once an override exists, Merge takes both fine and weight from it, which is why
        /// SetOverride seeds new overrides from the current values.
        /// </summary>
        public int Fine { get; set; }
        public int Weight { get; set; }
    }

    /// <summary>Merged effective state for one citation id.</summary>
    internal class EffectiveCitation
    {
        public string Id { get; set; }
        public string Group { get; set; }
        public string Name { get; set; }
        public bool IsBuiltIn { get; set; }
        public bool Enabled { get; set; }
        public int Fine { get; set; }
        public int Weight { get; set; }
    }

    /// <summary>
    /// File form: overrides keyed by id plus the custom definitions. Built-ins are rebuilt from
    /// RecordPool rather than saved.
    /// </summary>
    internal class CitationFileShape
    {
        public Dictionary<string, CitationOverride> Overrides { get; set; }
            = new Dictionary<string, CitationOverride>(StringComparer.OrdinalIgnoreCase);
        public List<CitationDefinition> Custom { get; set; } = new List<CitationDefinition>();
    }

    /// <summary>
    /// Persistent state for the department manager's citation settings editor.
    /// Pattern mirrors <see cref="ChargeSettingsStore"/> — built-ins
    /// from <c>RecordPool</c>, customs + per-id overrides from the file
    /// passed to <c>Initialize</c>.
    /// </summary>
    internal static class CitationSettingsStore
    {
        /// <summary>
        /// Guards the built-in, custom and override collections; helpers whose names end in Unsafe
        /// expect the caller to hold it.
        /// </summary>
        private static readonly object _lock = new object();
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// When null or empty, Load and every save are skipped. Load sets it to null after a failed
        /// read.
        /// </summary>
        private static string _path;

        private static List<CitationDefinition> _builtIns = new List<CitationDefinition>();
        private static Dictionary<string, CitationOverride> _overrides
            = new Dictionary<string, CitationOverride>(StringComparer.OrdinalIgnoreCase);
        private static List<CitationDefinition> _custom = new List<CitationDefinition>();

        /// <summary>
        /// Raised after Initialize and after each change that took effect, always outside the lock.
        /// </summary>
        public static event Action CitationSettingsChanged;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            lock (_lock)
            {
                // Cleared first, so repeating Initialize does not duplicate the built-ins.
                _builtIns.Clear();
                foreach (RecordPool.BuiltInCitation bi in RecordPool.GetBuiltInCitations())
                {
                    _builtIns.Add(new CitationDefinition
                    {
                        Id = BuildId(bi.Group, bi.Name),
                        Group = bi.Group ?? "",
                        Name = bi.Name ?? "(unnamed)",
                        DefaultFine = bi.Fine,
                        DefaultWeight = bi.Weight,
                        IsBuiltIn = true,
                    });
                }
            }
            // Load takes the lock on its own; the notification lets listeners build their first
            // view.
            Load();
            NotifyChanged();
        }

        /// <summary>
        /// Full merged list (built-ins + customs, in stable order).
        /// </summary>
        public static List<EffectiveCitation> EffectiveSettings()
        {
            // Built-ins come first in RecordPool order, then customs in insertion or file order.
            var result = new List<EffectiveCitation>();
            lock (_lock)
            {
                foreach (CitationDefinition d in _builtIns)
                {
                    CitationOverride ov;
                    _overrides.TryGetValue(d.Id, out ov);
                    result.Add(Merge(d, ov));
                }
                foreach (CitationDefinition d in _custom)
                {
                    CitationOverride ov;
                    _overrides.TryGetValue(d.Id, out ov);
                    result.Add(Merge(d, ov));
                }
            }
            return result;
        }

        /// <summary>Effective state for one id, or null if the id isn't known.</summary>
        public static EffectiveCitation GetEffective(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (_lock)
            {
                // Built-ins are searched before customs, so a built-in wins if a loaded custom
                // shares its id.
                CitationDefinition d = _builtIns.FirstOrDefault(
                    b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));
                if (d == null)
                    d = _custom.FirstOrDefault(
                        c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                if (d == null) return null;
                CitationOverride ov;
                _overrides.TryGetValue(id, out ov);
                return Merge(d, ov);
            }
        }

        private static EffectiveCitation Merge(CitationDefinition d, CitationOverride ov)
        {
            // With no override, the definition's fine and weight are returned as stored. With one,
            // enabled, fine and weight all come from the override, clamped.
            var eff = new EffectiveCitation
            {
                Id = d.Id,
                Group = d.Group,
                Name = d.Name,
                IsBuiltIn = d.IsBuiltIn,
                Enabled = true,
                Fine = d.DefaultFine,
                Weight = d.DefaultWeight,
            };
            if (ov != null)
            {
                eff.Enabled = ov.Enabled;
                eff.Fine = ClampFine(ov.Fine);
                eff.Weight = ClampWeight(ov.Weight);
            }
            return eff;
        }

        /// <summary>Partial update — nulls leave their field untouched.</summary>
        public static void SetOverride(string id, bool? enabled, int? fine, int? weight)
        {
            if (string.IsNullOrEmpty(id)) return;
            // An unknown id returns here, before any override entry could be created for it.
            if (GetEffective(id) == null) return;
            lock (_lock)
            {
                CitationOverride ov;
                // The first override for an id is seeded from the current effective values, so
                // null arguments keep what the citation shows now.
                if (!_overrides.TryGetValue(id, out ov))
                {
                    // Re-entering _lock on the same thread is allowed, so this nested GetEffective
                    // does not deadlock.
                    EffectiveCitation cur = GetEffective(id);
                    ov = new CitationOverride
                    {
                        Enabled = cur.Enabled,
                        Fine = cur.Fine,
                        Weight = cur.Weight,
                    };
                    _overrides[id] = ov;
                }
                if (enabled.HasValue) ov.Enabled = enabled.Value;
                if (fine.HasValue) ov.Fine = ClampFine(fine.Value);
                if (weight.HasValue) ov.Weight = ClampWeight(weight.Value);
                // Write errors are logged inside SaveUnsafe, so the change stays in memory and the
                // event fires even if the file was not written.
                SaveUnsafe();
            }
            NotifyChanged();
        }

        public static void ClearOverride(string id)
        {
            if (string.IsNullOrEmpty(id)) return;
            bool removed;
            lock (_lock)
            {
                // Nothing removed means no rewrite and no event.
                removed = _overrides.Remove(id);
                if (removed) SaveUnsafe();
            }
            if (removed) NotifyChanged();
        }

        public static void ResetAllOverrides()
        {
            lock (_lock)
            {
                // Custom citations stay; they revert to the fine and weight given at AddCustom.
                _overrides.Clear();
                SaveUnsafe();
            }
            NotifyChanged();
        }

        public static string AddCustom(string group, string name, int fine, int weight)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string trimmedName = name.Trim();
            // A blank group becomes "Custom"; name and group are stored trimmed.
            string trimmedGroup = string.IsNullOrWhiteSpace(group) ? "Custom" : group.Trim();
            string id;
            lock (_lock)
            {
                // The id comes from the name alone, for example "Expired Tag" gives
                // "custom-expired-tag", then "custom-expired-tag-2" if that is taken.
                id = UniqueId(trimmedName);
                _custom.Add(new CitationDefinition
                {
                    Id = id,
                    Group = trimmedGroup,
                    Name = trimmedName,
                    DefaultFine = ClampFine(fine),
                    DefaultWeight = ClampWeight(weight),
                    IsBuiltIn = false,
                });
                SaveUnsafe();
            }
            NotifyChanged();
            return id;
        }

        public static bool RemoveCustom(string id)
        {
            if (string.IsNullOrEmpty(id)) return false;
            bool removed;
            lock (_lock)
            {
                int idx = _custom.FindIndex(
                    c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
                // Only customs are searched, so a built-in id gets false; returning inside the
                // lock still releases it.
                if (idx < 0) return false;
                _custom.RemoveAt(idx);
                // Dropping the override too keeps a later custom with the same id from inheriting
                // it.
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
        /// Fines are held to 0..100000 and weights to 0..1000; for example, 150000 becomes 100000.
        /// </summary>
        private static int ClampFine(int f) => f < 0 ? 0 : (f > 100000 ? 100000 : f);

        /// <summary>
        /// Letters and digits are kept lowercased, space, hyphen, underscore, slash and ampersand
        /// each become one hyphen, and anything else is dropped; only the ends are trimmed. For
        /// example, "Seat/Belt" gives "seat-belt".
        /// </summary>
        private static string Slug(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
                else if (c == ' ' || c == '-' || c == '_' || c == '/' || c == '&')
                    sb.Append('-');
            }
            return sb.ToString().Trim('-');
        }

        private static string BuildId(string group, string name)
        {
            string g = Slug(group);
            string n = Slug(name);
            // An empty group slug leaves just the name slug, avoiding a leading hyphen.
            return string.IsNullOrEmpty(g) ? n : g + "-" + n;
        }

        private static string UniqueId(string name)
        {
            string baseId = "custom-" + Slug(name);
            // A name with no letters or digits slugs to nothing and gets this fallback base.
            if (baseId == "custom-") baseId = "custom-citation";
            string candidate = baseId;
            int suffix = 2;
            while (IdExistsUnsafe(candidate))
            {
                candidate = baseId + "-" + suffix;
                suffix++;
            }
            return candidate;
        }

        /// <summary>
        /// Reads both lists unlocked; its only caller is UniqueId, which runs while AddCustom holds
        /// _lock.
        /// </summary>
        private static bool IdExistsUnsafe(string id)
            => _custom.Any(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase))
              || _builtIns.Any(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));

        private static void NotifyChanged()
        {
            // A throwing handler is logged instead of reaching the mutator's caller.
            try { CitationSettingsChanged?.Invoke(); }
            catch (Exception ex) { Log.Error("CitationSettingsStore.CitationSettingsChanged subscriber threw.", ex); }
        }

        // ── Persistence ─────────────────────────────────────────────────────

        private static void Load()
        {
            // Without a path there is nothing to read, and the current state is kept.
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                if (!File.Exists(_path))
                {
                    Log.Info($"CitationSettings: no file at {_path} — all citations at default.");
                    // A missing file resets customs and overrides, so every built-in shows its
                    // defaults.
                    lock (_lock) { _overrides.Clear(); _custom.Clear(); }
                    return;
                }
                string json = File.ReadAllText(_path);
                // A null result, such as from a file holding just null, is replaced by an empty
                // shape.
                CitationFileShape shape = _json.Deserialize<CitationFileShape>(json) ?? new CitationFileShape();
                lock (_lock)
                {
                    // Reading and parsing are done before this point, so the lists are replaced
                    // only once the file has parsed.
                    _overrides.Clear();
                    if (shape.Overrides != null)
                    {
                        foreach (var kv in shape.Overrides)
                        {
                            if (kv.Value == null) continue;
                            // Each entry is rebuilt with clamped fine and weight; null entries are
                            // skipped, and a key equal to an earlier one ignoring case overwrites
                            // it.
                            _overrides[kv.Key] = new CitationOverride
                            {
                                Enabled = kv.Value.Enabled,
                                Fine = ClampFine(kv.Value.Fine),
                                Weight = ClampWeight(kv.Value.Weight),
                            };
                        }
                    }
                    _custom.Clear();
                    if (shape.Custom != null)
                    {
                        foreach (CitationDefinition c in shape.Custom)
                        {
                            // Entries without an id or name are dropped rather than shown as empty
                            // rows.
                            if (c == null || string.IsNullOrWhiteSpace(c.Id) || string.IsNullOrWhiteSpace(c.Name))
                                continue;
                            // Loaded customs are forced non-built-in, get "Custom" for a blank
                            // group, and are re-clamped.
                            _custom.Add(new CitationDefinition
                            {
                                Id = c.Id,
                                Group = string.IsNullOrWhiteSpace(c.Group) ? "Custom" : c.Group,
                                Name = c.Name,
                                DefaultFine = ClampFine(c.DefaultFine),
                                DefaultWeight = ClampWeight(c.DefaultWeight),
                                IsBuiltIn = false,
                            });
                        }
                    }
                }
                Log.Info($"CitationSettings: loaded {_custom.Count} custom citation(s) and {_overrides.Count} override(s) from {_path}.");
            }
            catch (Exception ex)
            {
                // On a read or parse failure the in-memory state is left as it was, a warning is
                // logged, and saving is turned off so the unreadable file is not overwritten.
                Log.Warn($"CitationSettings.Load failed: {ex.Message}");
                _path = null;
            }
        }

        private static void SaveUnsafe()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                // Copies of the override dictionary and the custom list are serialized, and the
                // whole file is rewritten.
                CitationFileShape shape = new CitationFileShape
                {
                    Overrides = new Dictionary<string, CitationOverride>(_overrides, StringComparer.OrdinalIgnoreCase),
                    Custom = new List<CitationDefinition>(_custom),
                };
                string json = _json.Serialize(shape);
                // GetDirectoryName returns null for a root path and empty for a bare file name;
                // creation is skipped then.
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(_path, json);
            }
            catch (Exception ex)
            {
                Log.Warn($"CitationSettings.Save failed: {ex.Message}");
            }
        }
    }
}
