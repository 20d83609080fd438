using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>
    /// Persists the user-defined custom ped flags that extend the built-in flag
    /// catalog. Each flag carries an id, a Name, a Description, a Severity, and a
    /// DefaultProbability (0–100).
    ///
    /// Stored on disk as a plain array of <see cref="PedFlag"/>: lock-guarded
    /// in-memory list, JSON-serialised I/O, temp-write + swap for the
    /// mutations, all file work wrapped in try/catch with <see cref="Log"/>
    /// diagnostics. Ids are namespaced with the <c>custom-</c> prefix so they can
    /// be told apart from built-in flags by id alone.
    /// </summary>
    internal static class CustomPedFlagsStore
    {
        /// <summary>Id namespace prefix for user-created flags. Built-in flag ids
        /// never carry it. Example: <c>custom-attempt-run</c>.</summary>
        private const string IdPrefix = "custom-";

        /// <summary>
        /// The list is never reassigned, so the Clear calls in Load affect every existing
        /// reference.
        /// </summary>
        private static readonly List<PedFlag> _customs = new List<PedFlag>();
        private static readonly object _lock = new object();
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Runs after lower-casing, so this strips everything except a–z, 0–9 and '-'.
        /// </summary>
        private static readonly Regex _slugStrip = new Regex("[^a-z0-9\\-]+", RegexOptions.Compiled);
        private static string _path;

        public static void Initialize(string filePath)
        {
            _path = filePath;
            Load();
        }

        /// <summary>
        /// Returns a copy of the custom-flag list in stored order. Callers may
        /// mutate freely.
        /// </summary>
        public static List<PedFlag> All()
        {
            // Each flag is cloned, so callers cannot change the stored instances.
            lock (_lock) return _customs.Select(f => f.Clone()).ToList();
        }

        /// <summary>Resolves a custom flag by id, or null if there's no custom flag
        /// with that id (which also covers ids that aren't custom at all).</summary>
        public static PedFlag ById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // The match is exact and case-sensitive, while IsCustom checks the prefix
            // case-insensitively.
            lock (_lock) return _customs.FirstOrDefault(f => f.Id == id)?.Clone();
        }

        /// <summary>True if <paramref name="id"/> names a user-defined custom flag
        /// (i.e. starts with the custom prefix).</summary>
        public static bool IsCustom(string id)
        {
            // The prefix check ignores case, so "CUSTOM-x" counts as custom even though generated
            // ids are always lower-case.
            return !string.IsNullOrEmpty(id) && id.StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Adds a new custom flag (optionally a history-based one) and returns its
        /// generated id. Only <paramref name="name"/> is required; the description
        /// may be empty. Severity is normalised to
        /// Info/Warning/Critical and
        /// probability clamped to 0–100. History-based flags pass
        /// <paramref name="triggerType"/>="History" plus a keyword list.
        /// </summary>
        public static string Add(string name, string description, string severity, int defaultProbability,
            string triggerType = null, List<string> triggerKeywords = null)
        {
            // A blank name returns null, and nothing is added or saved.
            if (string.IsNullOrWhiteSpace(name)) return null;

            severity = NormaliseSeverity(severity);
            defaultProbability = Clamp(defaultProbability);
            triggerType = NormaliseTriggerType(triggerType);

            lock (_lock)
            {
                // The id is minted inside the lock, so two concurrent Adds cannot claim the same
                // id.
                string id = UniqueId(name);
                var flag = new PedFlag
                {
                    Id = id,
                    Name = name.Trim(),
                    Description = (description ?? "").Trim(),
                    Severity = severity,
                    DefaultProbability = defaultProbability,
                    TriggerType = triggerType,
                    TriggerKeywords = NormaliseKeywordList(triggerKeywords)
                };
                _customs.Add(flag);
                // SaveUnsafe expects the caller to hold _lock. It reads _customs without taking
                // the lock itself.
                SaveUnsafe();
                return id;
            }
        }

        /// <summary>
        /// Canonicalises the trigger-type labels persisted on <see cref="PedFlag"/>.
        /// Anything that isn't case-insensitively "History" defaults to
        /// "Probability".
        /// </summary>
        private static string NormaliseTriggerType(string t)
        {
            if (string.IsNullOrWhiteSpace(t)) return "Probability";
            switch (t.Trim().ToLowerInvariant())
            {
                case "history": return "History";
                case "probability": return "Probability";
                // Unrecognised values fall back to "Probability" instead of being rejected.
                default: return "Probability";
            }
        }

        /// <summary>
        /// Trims, dedupes case-insensitively, and preserves the user's
        /// original phrasing for each keyword. Returns an empty list if
        /// the input is null or contains only whitespace — never returns
        /// null, so callers can rely on a non-null list.
        /// </summary>
        private static List<string> NormaliseKeywordList(List<string> input)
        {
            if (input == null) return new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var output = new List<string>(input.Count);
            foreach (var raw in input)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string trimmed = raw.Trim();
                // The first spelling wins. For example, "Gun" and " gun" keep only "Gun".
                if (seen.Add(trimmed)) output.Add(trimmed);
            }
            return output;
        }

        /// <summary>Edits an existing custom flag. Passing null for any field leaves
        /// it unchanged; passing "" for description clears it. Returns false if the
        /// id doesn't name a custom flag.</summary>
        public static bool Update(string id, string name, string description, string severity, int? defaultProbability)
        {
            // A non-custom id is rejected before locking, so built-in flags can never be edited
            // here.
            if (!IsCustom(id)) return false;

            lock (_lock)
            {
                var flag = _customs.FirstOrDefault(f => f.Id == id);
                if (flag == null) return false;

                // A blank name or severity is ignored rather than clearing the field. Description
                // is the only field "" can clear.
                if (!string.IsNullOrWhiteSpace(name)) flag.Name = name.Trim();
                if (description != null) flag.Description = description.Trim();
                if (!string.IsNullOrWhiteSpace(severity)) flag.Severity = NormaliseSeverity(severity);
                // Trigger type and keywords cannot be changed through Update.
                if (defaultProbability.HasValue) flag.DefaultProbability = Clamp(defaultProbability.Value);

                SaveUnsafe();
            }
            return true;
        }

        /// <summary>Deletes a custom flag. Returns false if the id doesn't name a
        /// custom flag (built-in flags can't be removed).</summary>
        public static bool Remove(string id)
        {
            if (!IsCustom(id)) return false;

            bool removed;
            lock (_lock)
            {
                int idx = _customs.FindIndex(f => f.Id == id);
                removed = idx >= 0;
                if (removed)
                {
                    _customs.RemoveAt(idx);
                    SaveUnsafe();
                }
            }
            return removed;
        }

        /// <summary>
        /// Example: -5 becomes 0, 150 becomes 100, and 42 stays 42.
        /// </summary>
        private static int Clamp(int p) => p < 0 ? 0 : (p > 100 ? 100 : p);

        private static string NormaliseSeverity(string sev)
        {
            if (string.IsNullOrWhiteSpace(sev)) return "Info";
            switch (sev.Trim().ToLowerInvariant())
            {
                case "critical": return "Critical";
                case "warning": return "Warning";
                case "info": return "Info";
                default: return "Info";
            }
        }

        /// <summary>
        /// Mints an id for a new flag from its name: slugified, prefixed, and made
        /// unique against both existing custom ids and the built-in catalog by
        /// appending a counter when needed.
        /// </summary>
        private static string UniqueId(string name)
        {
            string slug = Slug(name);
            // A name with no usable characters, such as "!!!", gets the slug "flag".
            if (string.IsNullOrEmpty(slug)) slug = "flag";

            string baseId = IdPrefix + slug;
            if (!IdInUse(baseId)) return baseId;

            // Counts 2 through Count+2 give Count+1 candidates. By pigeonhole at least one is free
            // of custom ids, so the fallback only runs if built-in ids fill the rest.
            for (int n = 2; n < _customs.Count + 3; n++)
            {
                string candidate = $"{IdPrefix}{slug}-{n}";
                if (!IdInUse(candidate)) return candidate;
            }
            // Pathological fallback — practically unreachable.
            return IdPrefix + slug + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        private static bool IdInUse(string id)
        {
            foreach (var f in _customs) if (f.Id == id) return true;
            // Also avoid colliding with a built-in id.
            if (PedFlagDefinitions.ById(id) != null) return true;
            return false;
        }

        private static string Slug(string s)
        {
            string lower = (s ?? "").ToLowerInvariant().Trim();
            // Spaces/underscores → hyphens, then drop anything that isn't a
            // lowercase letter, digit, or hyphen.
            lower = lower.Replace(' ', '-').Replace('_', '-');
            lower = _slugStrip.Replace(lower, "");
            // Collapse runs of hyphens and trim them off the ends.
            while (lower.IndexOf("--") >= 0) lower = lower.Replace("--", "-");
            return lower.Trim('-');
        }

        private static void Load()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                if (!File.Exists(_path))
                {
                    Log.Info("CustomPedFlags: no file at " + _path + " — none defined.");
                    lock (_lock) { _customs.Clear(); }
                    return;
                }
                string json = File.ReadAllText(_path);
                // JSON null yields no flags. Malformed JSON goes to the catch, which also empties
                // the list.
                var loaded = _json.Deserialize<List<PedFlag>>(json);
                lock (_lock)
                {
                    _customs.Clear();
                    if (loaded != null)
                    {
                        foreach (var f in loaded)
                        {
                            // Only accept entries that are actually custom ids — a
                            // hand-edited file shouldn't be able to shadow a built-in.
                            if (f == null || string.IsNullOrWhiteSpace(f.Id) || !IsCustom(f.Id)) continue;
                            // Loaded values go through the same normalisation as Add, so stored
                            // data always uses canonical labels.
                            f.Severity = NormaliseSeverity(f.Severity);
                            f.DefaultProbability = Clamp(f.DefaultProbability);
                            f.TriggerType = NormaliseTriggerType(f.TriggerType);
                            f.TriggerKeywords = NormaliseKeywordList(f.TriggerKeywords);
                            _customs.Add(f);
                        }
                    }
                }
                Log.Info($"CustomPedFlags: loaded {_customs.Count} flag(s) from {_path}.");
            }
            catch (Exception ex)
            {
                Log.Error("CustomPedFlagsStore.Load failed for " + _path + " — starting empty.", ex);
                // Any load failure leaves the store empty rather than partly filled.
                lock (_lock) { _customs.Clear(); }
            }
        }

        private static void SaveUnsafe()
        {
            if (string.IsNullOrEmpty(_path)) return;
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Plain array.
                string json = _json.Serialize(_customs);
                // The write goes to a temp file first, so a failed write leaves the old file
                // intact. There is a short window between Delete and Move where no file exists.
                string tmp = _path + ".tmp";
                File.WriteAllText(tmp, json);
                if (File.Exists(_path)) File.Delete(_path);
                File.Move(tmp, _path);
            }
            catch (Exception ex)
            {
                Log.Error("CustomPedFlagsStore.Save failed.", ex);
            }
        }
    }
}
