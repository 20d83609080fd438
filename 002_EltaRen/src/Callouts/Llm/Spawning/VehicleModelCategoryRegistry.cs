using System;
using System.Collections.Generic;
using EltaRen.Core;

// Vehicle category → model name registry.
//
// Maps category names (sedan, suv, motorcycle, ...) to lists of GTA:LS
// model names. Callers ask for a vehicle category by string name; the
// registry resolves that category to one of its models.
//
// If a category isn't in the mapping, falls back to a neutral sedan
// (well-known GTA:LS name) and logs a WARN so the mapping can be
// extended.

namespace EltaRen.Callouts.Llm.Spawning
{
    /// <summary>
    /// Category keys are case-insensitive; a category maps to a pool, and a model may sit in
    /// several pools.
    /// </summary>
    internal static class VehicleModelCategoryRegistry
    {
        /// <summary>
        /// Category map. Categories and model lists are populated on first
        /// access via EnsureBuilt(). Starts empty so EnsureBuilt's check
        /// fires before any lookup.
        /// </summary>
        private static readonly Dictionary<string, string[]> _byCategory =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        private static bool _initialized;

        public static void EnsureBuilt()
        {
            // Fast path without the lock; the second check inside the lock stops two threads from
            // both building.
            if (_initialized) return;
            lock (_initLock)
            {
                if (_initialized) return;
                BuildCategories();
                // Set only after BuildCategories finishes, so an exception there leaves the
                // registry unbuilt and the next call retries.
                _initialized = true;
                Log.Info("VehicleModelCategoryRegistry: built with " + _byCategory.Count +
                         " categories.");
            }
        }

        /// <summary>All known category names.</summary>
        public static List<string> AllCategories()
        {
            EnsureBuilt();
            // A copy is returned, so callers can't add or remove categories through it.
            return new List<string>(_byCategory.Keys);
        }

        /// <summary>
        /// Pick uses this when a category has no pool; it must never be empty or the % in Pick
        /// divides by zero.
        /// </summary>
        private static readonly string[] _fallback = new[] {
            "asea", "premier", "intruder", "fugitive", "stanier",
        };

        /// <summary>
        /// Pick a model name from the given category. If the
        /// category is unknown, falls back to the hardcoded sedan
        /// fallback list and logs a WARN so the registry can be
        /// extended.
        /// </summary>
        public static string Pick(string category)
        {
            EnsureBuilt();
            string[] pool = null;
            if (!string.IsNullOrWhiteSpace(category))
                _byCategory.TryGetValue(category, out pool);
            // Null, blank and unknown categories all take this path and log a WARN each call.
            if (pool == null || pool.Length == 0)
            {
                Log.Warn("VehicleModelCategoryRegistry: NO MAPPING for '" + category +
                         "' — falling back to sedan. Consider adding this category " +
                         "to BuildCategories().");
                pool = _fallback;
            }
            // Deterministic variety across successive calls within a session
            // — same DateTime-based nudge pattern SceneVehicleCatalog.Pick uses.
            int idx = (int)((DateTime.UtcNow.Ticks / 10000) % pool.Length);
            return pool[idx];
        }

        /// <summary>
        /// Static fields initialize in textual order, but this runs before any method call, so the
        /// lock object exists when EnsureBuilt first runs.
        /// </summary>
        private static readonly object _initLock = new object();

        /// <summary>
        /// Hardcoded GTA:LS category mapping.
        /// Each entry is a category name plus the list of actual model
        /// names; lookups are case-insensitive, exact match.
        /// </summary>
        private static void BuildCategories()
        {
            // ----- Sedans and cars -----
            Add("sedan",        new[] { "asea","premier","intruder","fugitive","stanier","tailgater","schafter2","warrener" });
            Add("compact_hatch",   new[] { "issi2","blista","dilettante","panto","prairie" });
            Add("compact_sedan",   new[] { "primo","warrener","issi2" });
            Add("station_wagon",   new[] { "regina","stratum","ingot" });
            Add("sports_coupe",   new[] { "feltzer2","sentinel","surge","ruston","kuruma" });
            Add("luxury_coupe",   new[] { "feltzer2","sentinel","windsor","cognoscenti" });
            Add("luxury_sedan",   new[] { "cognoscenti","schafter2","asterope","windsor" });
            Add("muscle_car",     new[] { "buccaneer","dukes","picador","vigero","tampa" });

            // ----- SUVs and pickups -----
            Add("suv",          new[] { "cavalcade","baller2","granger","landstalker","huntley" });
            Add("pickup_truck",    new[] { "bobcatxl","bison","sadler","rebel","bodhi2" });
            Add("offroad_truck",   new[] { "rebel","bodhi2","sandking","bifta" });

            // ----- Vans and utility vehicles -----
            Add("panel_van",       new[] { "burrito","burrito2","rumpo","mule" });
            Add("delivery_van",    new[] { "speedo","mule","pony2","boxville" });
            Add("cargo_van",       new[] { "burrito","rumpo3","boxville" });
            Add("rv",           new[] { "journey","camper" });
            // "rv", "camper" and "motorhome" are separate keys pointing at overlapping pools; each
            // must be listed to resolve.
            Add("camper",          new[] { "camper","journey" });
            Add("motorhome",    new[] { "camper" });

            // ----- Civilian-specialized vehicles -----
            Add("taxi",         new[] { "taxi" });
            Add("tow_truck",       new[] { "towtruck","towtruck2" });
            Add("hippie_van",      new[] { "journey","surfer","youga" });
            Add("limo",         new[] { "stretch" });
            Add("convertible",  new[] { "feltzer2","windsor2","surfer" });

            // ----- Motorcycles and two-wheelers -----
            Add("motorcycle",      new[] { "ruffian","pcj","bagger","bati","akuma" });
            Add("sport_bike",      new[] { "bati","bati2","akuma","double","hakuchou","pcj" });
            Add("cruiser_bike",    new[] { "bagger","daemon","daemon2" });
            Add("chopper",      new[] { "daemon","daemon2","hexer","wolfsbane" });
            Add("dirt_bike",    new[] { "sanchez","sanchez2" });
            Add("scooter",      new[] { "faggio2","faggio" });
            Add("bicycle",      new[] { "bmx","cruiser","fixter" });
            Add("atv",          new[] { "blazer","blazer2","blazer4","blazer5" });
            // "atv" and "quad" share the same pool; "4_wheeler" is a narrower subset.
            Add("quad",         new[] { "blazer","blazer2","blazer4","blazer5" });
            Add("4_wheeler",       new[] { "blazer","blazer4" });

            // ----- Stylized vintage / specialty categories -----
            Add("beater_sedan",    new[] { "asea","stanier","intruder","fugitive" });
            Add("old_pickup",      new[] { "sadler","bobcatxl","rebel" });
            Add("old_van",         new[] { "burrito","rumpo","mule" });
        }

        private static void Add(string category, params string[] models)
        {
            // Empty or null entries are skipped silently, so Pick would treat such a category as
            // unknown and use the fallback.
            if (string.IsNullOrWhiteSpace(category) || models == null ||
                models.Length == 0) return;
            // The indexer overwrites, so adding a category twice keeps the last list; the array is
            // stored by reference, not copied.
            _byCategory[category] = models;
        }
    }
}
