/*
 * Loads a JSON pack of world positions, grouped by zone key and then by category, into memory
 * once, and answers distance queries over it. Every public query calls EnsureLoaded first, so the
 * file is read on first use and never again; a missing or unreadable file leaves an empty store
 * instead of an error. The expected shape is an object of objects of arrays, e.g.
 * {"Z1":{"bar":[[10.5,20,30],[1,2,3]]}}, each inner array being x, y, z. Queries ignore zone
 * boundaries: they scan every zone's list for the category and compare straight-line distance to
 * the anchor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rage;
using EltaRen.Core;

namespace EltaRen.Callouts.Llm.Spawning
{
    internal static class LocationPackStore
    {
        /// <summary>
        /// Zone key to category to positions; both levels compare keys without regard to case, so
        /// "Bar" and "bar" share one entry and a later key differing only in case replaces the
        /// earlier one.
        /// </summary>
        private static Dictionary<string, Dictionary<string, List<Vector3>>> _byZone =
            new Dictionary<string, Dictionary<string, List<Vector3>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Counts only triples that converted; it stays 0 when the file is absent, is not an
        /// object, or the load throws before the final assignment.
        /// </summary>
        public static int TotalCount { get; private set; }

        /// <summary>
        /// Raises the serializer's length cap to 16 * 1024 * 1024 = 16,777,216 characters so a
        /// large pack can be parsed; longer input throws, which Load catches and logs.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer _json =
            new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        private static volatile bool _initialized;
        private static readonly object _initLock = new object();

        public static void EnsureLoaded()
        {
            // Unlocked fast path once loaded; the repeat check under the lock stops a second
            // thread that passed this line from loading twice.
            if (_initialized) return;
            lock (_initLock)
            {
                if (_initialized) return;
                Load();
                // Set even when Load returned early or logged a failure, so a bad or missing file
                // is not retried on later calls.
                _initialized = true;
            }
        }

        private static void Load()
        {
            string path = null;
            try
            {
                path = Path.Combine(PluginPaths.PluginRoot, "callout-locations.json");
                if (!File.Exists(path))
                {
                    Log.Warn("LocationPackStore: file not found at '" + path + "' — store will be empty.");
                    return;
                }
                string json = File.ReadAllText(path);
                // DeserializeObject turns JSON objects into string-keyed dictionaries and arrays
                // into object[]; a top-level array or scalar gives null here.
                var root = _json.DeserializeObject(json) as IDictionary<string, object>;
                if (root == null)
                {
                    Log.Warn("LocationPackStore: top-level JSON wasn't an object — store will be empty.");
                    return;
                }
                int total = 0;
                foreach (var zonePair in root)
                {
                    var zoneObj = zonePair.Value as IDictionary<string, object>;
                    if (zoneObj == null) continue;
                    var zoneMap = new Dictionary<string, List<Vector3>>(StringComparer.OrdinalIgnoreCase);
                    // Registered before its categories are filled, so a zone with no usable
                    // categories still counts in the logged zone total.
                    _byZone[zonePair.Key] = zoneMap;
                    foreach (var catPair in zoneObj)
                    {
                        var arr = catPair.Value as object[];
                        if (arr == null) continue;
                        var list = new List<Vector3>(arr.Length);
                        foreach (var item in arr)
                        {
                            var xyz = item as object[];
                            // Drops entries that are not arrays or hold fewer than three values;
                            // values past the third are ignored.
                            if (xyz == null || xyz.Length < 3) continue;
                            // A value that fails to convert, such as an unparsable numeric string,
                            // throws in here and drops just that triple, leaving the rest of the
                            // list intact.
                            try
                            {
                                float x = ToFloat(xyz[0]);
                                float y = ToFloat(xyz[1]);
                                float z = ToFloat(xyz[2]);
                                list.Add(new Vector3(x, y, z));
                                total++;
                            }
                            catch { /* skip malformed triple */ }
                        }
                        zoneMap[catPair.Key] = list;
                    }
                }
                TotalCount = total;
                Log.Info(string.Format("LocationPackStore: loaded {0} locations across {1} zones from {2}.",
                    total, _byZone.Count, path));
            }
            catch (Exception ex)
            {
                Log.Warn("LocationPackStore: load failed (path='" + path + "') — " + ex.Message);
            }
        }

        /// <summary>
        /// Numeric types are cast, strings are parsed with the invariant culture so "1.5" reads the
        /// same on any locale, and anything else, including null, becomes 0f, so [null,2,3] yields
        /// (0,2,3).
        /// </summary>
        private static float ToFloat(object o)
        {
            if (o is double d) return (float)d;
            if (o is decimal m) return (float)m;
            if (o is float f) return f;
            if (o is int i) return i;
            if (o is long l) return l;
            var s = o as string;
            if (s != null) return float.Parse(s, CultureInfo.InvariantCulture);
            return 0f;
        }

        /// <summary>
        /// Returns every category that has at least one spot within
        /// <paramref name="maxRange"/> yards of <paramref name="anchor"/>.
        /// Scans the flat in-memory dictionary — O(zones × categories × spots).
        /// </summary>
        public static IReadOnlyList<string> CategoriesNear(Vector3 anchor, float maxRange = 1500f)
        {
            EnsureLoaded();
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var zoneMap in _byZone.Values)
            {
                foreach (var catPair in zoneMap)
                {
                    // A category already found in an earlier zone is not rescanned, so each name
                    // appears once even when several zones hold it.
                    if (found.Contains(catPair.Key)) continue;
                    foreach (var v in catPair.Value)
                    {
                        if (Vector3.Distance(v, anchor) <= maxRange)
                        {
                            found.Add(catPair.Key);
                            break;
                        }
                    }
                }
            }
            return found.ToList();
        }

        /// <summary>
        /// Returns the nearest spot to <paramref name="anchor"/> whose
        /// category equals <paramref name="category"/> (case-insensitive),
        /// within <paramref name="maxRange"/> yards. Zone-agnostic by design:
        /// proximity to the anchor is what matters. Returns
        /// <see cref="Vector3.Zero"/> when nothing in range — caller MUST
        /// guard.
        /// </summary>
        public static Vector3 FindNearest(string category, Vector3 anchor, float maxRange = 2000f)
        {
            EnsureLoaded();
            if (string.IsNullOrWhiteSpace(category)) return Vector3.Zero;

            Vector3 best = Vector3.Zero;
            float bestDist = float.MaxValue;
            foreach (var zoneMap in _byZone.Values)
            {
                List<Vector3> spots;
                if (!zoneMap.TryGetValue(category, out spots)) continue;
                foreach (var v in spots)
                {
                    float d = Vector3.Distance(v, anchor);
                    // Strict less-than keeps the first spot met at a tied distance.
                    if (d <= maxRange && d < bestDist)
                    {
                        bestDist = d;
                        best = v;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Returns a spot with matching category within
        /// <paramref name="maxRange"/> of the anchor — picks one of the
        /// nearest 30 so each instance involving the same anchor still
        /// scatters across nearby pavement. Zone-agnostic, like FindNearest.
        /// Returns Vector3.Zero when nothing in range.
        /// </summary>
        public static Vector3 FindNearby(string category, Vector3 anchor, float maxRange = 2000f)
        {
            EnsureLoaded();
            if (string.IsNullOrWhiteSpace(category)) return Vector3.Zero;
            // Find spots within range across ALL zones, sorted by distance.
            var candidates = new List<(Vector3 v, float d)>();
            foreach (var zoneMap in _byZone.Values)
            {
                List<Vector3> spots;
                if (!zoneMap.TryGetValue(category, out spots)) continue;
                foreach (var v in spots)
                {
                    float d = Vector3.Distance(v, anchor);
                    if (d <= maxRange) candidates.Add((v, d));
                }
            }
            if (candidates.Count == 0) return Vector3.Zero;
            candidates.Sort((a, b) => a.d.CompareTo(b.d));
            int topK = System.Math.Min(30, candidates.Count);
            // Uses total milliseconds modulo topK as a spread instead of a random generator. With
            // 12 candidates and a count of 1,234,567, 1,234,567 % 12 = 7, so the eighth-nearest
            // spot is returned; two calls in the same millisecond get the same spot.
            int pick = (int)((DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond) % topK);
            return candidates[pick].v;
        }

        /// <summary>
        /// Counts, per category, the spots within <paramref name="maxRange"/>
        /// of the anchor, summed across all zones, so callers can log what's
        /// near them.
        /// </summary>
        public static Dictionary<string, int> CountsNear(Vector3 anchor, float maxRange = 1500f)
        {
            EnsureLoaded();
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var zoneMap in _byZone.Values)
            {
                foreach (var catPair in zoneMap)
                {
                    int n = 0;
                    foreach (var v in catPair.Value)
                    {
                        if (Vector3.Distance(v, anchor) <= maxRange) n++;
                    }
                    // Only categories with a spot in range get a key; totals add across zones, so
                    // 3 spots in one zone and 2 of the same category in another give 5.
                    if (n > 0)
                    {
                        int prev;
                        counts[catPair.Key] = (counts.TryGetValue(catPair.Key, out prev) ? prev : 0) + n;
                    }
                }
            }
            return counts;
        }
    }
}
