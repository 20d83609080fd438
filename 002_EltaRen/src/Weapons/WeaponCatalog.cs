/*
 * Maps weapon names to records of make, model, type and caliber. An asset name is first looked up
 * in a fixed table that ignores case. A name not in that table goes to ClassifyByName, which
 * searches the name for a catalog make and then for one of that make's models. If no make is
 * found, it guesses a category from keywords with HintTypeFromName and lets RandomByType choose
 * within that category. RandomByType makes a weighted choice driven by the FNV-1a hash of a seed
 * string, so the same seed and the same catalog always give the same entry. The only state is two
 * static collections built when the type initializes, which the methods here read but never
 * modify.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EltaRen.Weapons
{
    /// <summary>
    /// Metadata for weapons (real-world make/model + caliber).
    /// Known asset names map to fixed entries. Unknown weapons are classified by a make
    /// keyword in their name, otherwise by a type hint → a seeded weighted pick from
    /// the same category.
    /// </summary>
    internal static class WeaponCatalog
    {
        /// <summary>
        /// One weapon record. Entry is a class, so every lookup returns the shared catalog object
        /// itself; changing a field on a returned Entry changes what every later caller sees.
        /// </summary>
        public class Entry
        {
            public string Make;      // "Glock", "Beretta", etc.
            public string Model;     // "17", "92FS", etc.
            public string Type;      // "Pistol", "Revolver", "Rifle", "Shotgun", "SMG"
            public string Caliber;   // "9mm", ".45 ACP", "5.56×45mm", etc.
            /// <summary>
            /// Read only by RandomByType, and only for entries in the catalog list. Entries keyed
            /// by asset name leave it at 0, and RandomByType counts any value below 1 as 1.
            /// </summary>
            public int Weight;       // Relative probability for random fallback classification
            /// <summary>
            /// Built on each read from Make and Model, e.g. "Sig Sauer" and "P320" give "Sig Sauer
            /// P320".
            /// </summary>
            public string DisplayName => Make + " " + Model;
        }

        /// <summary>
        /// HintTypeFromName returns these strings and RandomByType compares them against
        /// Entry.Type. That comparison ignores case, so a catalog entry is only reachable by
        /// category if its Type matches one of these spellings apart from case.
        /// </summary>
        public static class Types
        {
            public const string Pistol = "Pistol";
            public const string Revolver = "Revolver";
            public const string Rifle = "Rifle";
            public const string Shotgun = "Shotgun";
            public const string Smg = "SMG";
        }

        // ── REAL-WORLD WEAPON CATALOG ────────────────────────────────────────
        // Unknown weapons are mapped to ONE of these entries: by a make keyword
        // found in the name, or else by a weighted pick from the hinted category.
        //
        // Weights: higher = more likely random pick for fallback.
        private static readonly List<Entry> _all = new List<Entry>
        {
            // ── PISTOLS (semi-auto sidearms) ──
            new Entry { Make = "Glock", Model = "17", Type = Types.Pistol, Caliber = "9mm", Weight = 30 },
            new Entry { Make = "Glock", Model = "19", Type = Types.Pistol, Caliber = "9mm", Weight = 30 },
            new Entry { Make = "Glock", Model = "22", Type = Types.Pistol, Caliber = ".40 S&W", Weight = 12 },
            new Entry { Make = "Glock", Model = "26", Type = Types.Pistol, Caliber = "9mm", Weight = 8 },
            new Entry { Make = "Glock", Model = "43", Type = Types.Pistol, Caliber = "9mm", Weight = 10 },
            new Entry { Make = "Beretta", Model = "92FS", Type = Types.Pistol, Caliber = "9mm", Weight = 14 },
            new Entry { Make = "Beretta", Model = "M9", Type = Types.Pistol, Caliber = "9mm", Weight = 6 },
            new Entry { Make = "Sig Sauer", Model = "P226", Type = Types.Pistol, Caliber = "9mm", Weight = 8 },
            new Entry { Make = "Sig Sauer", Model = "P320", Type = Types.Pistol, Caliber = "9mm", Weight = 12 },
            new Entry { Make = "Sig Sauer", Model = "P365", Type = Types.Pistol, Caliber = "9mm", Weight = 10 },
            new Entry { Make = "Smith & Wesson", Model = "M&P9", Type = Types.Pistol, Caliber = "9mm", Weight = 12 },
            new Entry { Make = "Smith & Wesson", Model = "M&P Shield", Type = Types.Pistol, Caliber = "9mm", Weight = 10 },
            new Entry { Make = "Colt", Model = "M1911", Type = Types.Pistol, Caliber = ".45 ACP", Weight = 8 },
            new Entry { Make = "Colt", Model = "Defender", Type = Types.Pistol, Caliber = ".45 ACP", Weight = 4 },
            new Entry { Make = "Springfield", Model = "XD-9", Type = Types.Pistol, Caliber = "9mm", Weight = 6 },
            new Entry { Make = "Springfield", Model = "Hellcat", Type = Types.Pistol, Caliber = "9mm", Weight = 7 },
            new Entry { Make = "Ruger", Model = "LCP", Type = Types.Pistol, Caliber = ".380 ACP", Weight = 5 },
            new Entry { Make = "Ruger", Model = "SR9", Type = Types.Pistol, Caliber = "9mm", Weight = 6 },
            new Entry { Make = "Heckler & Koch", Model = "VP9", Type = Types.Pistol, Caliber = "9mm", Weight = 5 },
            new Entry { Make = "FN", Model = "Five-seveN", Type = Types.Pistol, Caliber = "5.7×28mm", Weight = 2 },
            new Entry { Make = "Taurus", Model = "G3", Type = Types.Pistol, Caliber = "9mm", Weight = 6 },

            // ── REVOLVERS ──
            new Entry { Make = "Smith & Wesson", Model = "Model 686", Type = Types.Revolver, Caliber = ".357 Magnum", Weight = 6 },
            new Entry { Make = "Smith & Wesson", Model = "Model 642", Type = Types.Revolver, Caliber = ".38 Special", Weight = 8 },
            new Entry { Make = "Smith & Wesson", Model = "Model 500", Type = Types.Revolver, Caliber = ".500 S&W Magnum", Weight = 1 },
            new Entry { Make = "Ruger", Model = "GP100", Type = Types.Revolver, Caliber = ".357 Magnum", Weight = 5 },
            new Entry { Make = "Ruger", Model = "LCR", Type = Types.Revolver, Caliber = ".38 Special", Weight = 6 },
            new Entry { Make = "Colt", Model = "Python", Type = Types.Revolver, Caliber = ".357 Magnum", Weight = 3 },
            new Entry { Make = "Taurus", Model = "Judge", Type = Types.Revolver, Caliber = ".45 Colt / .410", Weight = 4 },

            // ── RIFLES (semi-auto / assault) ──
            new Entry { Make = "Colt", Model = "AR-15", Type = Types.Rifle, Caliber = "5.56×45mm NATO", Weight = 12 },
            new Entry { Make = "Smith & Wesson", Model = "M&P15", Type = Types.Rifle, Caliber = "5.56×45mm NATO", Weight = 8 },
            new Entry { Make = "Daniel Defense", Model = "DDM4", Type = Types.Rifle, Caliber = "5.56×45mm NATO", Weight = 4 },
            new Entry { Make = "Ruger", Model = "10/22", Type = Types.Rifle, Caliber = ".22 LR", Weight = 10 },
            new Entry { Make = "Ruger", Model = "Mini-14", Type = Types.Rifle, Caliber = "5.56×45mm NATO", Weight = 4 },
            new Entry { Make = "Remington", Model = "700", Type = Types.Rifle, Caliber = ".308 Winchester", Weight = 6 },
            new Entry { Make = "Springfield", Model = "M1A", Type = Types.Rifle, Caliber = "7.62×51mm NATO", Weight = 3 },
            new Entry { Make = "Norinco", Model = "AK-47", Type = Types.Rifle, Caliber = "7.62×39mm", Weight = 8 },
            new Entry { Make = "Century Arms", Model = "AK-74", Type = Types.Rifle, Caliber = "5.45×39mm", Weight = 2 },

            // ── SHOTGUNS ──
            new Entry { Make = "Mossberg", Model = "500", Type = Types.Shotgun, Caliber = "12 gauge", Weight = 14 },
            new Entry { Make = "Mossberg", Model = "590", Type = Types.Shotgun, Caliber = "12 gauge", Weight = 6 },
            new Entry { Make = "Remington", Model = "870", Type = Types.Shotgun, Caliber = "12 gauge", Weight = 14 },
            new Entry { Make = "Benelli", Model = "M4", Type = Types.Shotgun, Caliber = "12 gauge", Weight = 3 },
            new Entry { Make = "Winchester", Model = "SXP", Type = Types.Shotgun, Caliber = "12 gauge", Weight = 4 },
            new Entry { Make = "Beretta", Model = "1301", Type = Types.Shotgun, Caliber = "12 gauge", Weight = 2 },

            // ── SMG / PDW ──
            new Entry { Make = "Heckler & Koch", Model = "MP5", Type = Types.Smg, Caliber = "9mm", Weight = 4 },
            new Entry { Make = "IWI", Model = "Uzi", Type = Types.Smg, Caliber = "9mm", Weight = 3 },
            new Entry { Make = "FN", Model = "P90", Type = Types.Smg, Caliber = "5.7×28mm", Weight = 1 },
            new Entry { Make = "CZ", Model = "Scorpion EVO 3", Type = Types.Smg, Caliber = "9mm", Weight = 2 },
            new Entry { Make = "Sig Sauer", Model = "MPX", Type = Types.Smg, Caliber = "9mm", Weight = 3 },
        };

        // Asset-name → Entry map.
        // Anything not in this map falls through to name-based classification.
        private static readonly Dictionary<string, Entry> _byAssetName = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase)
        {
            // Pistols
            { "weapon_pistol",          new Entry { Make = "Hawk & Little", Model = "Pistol", Type = Types.Pistol, Caliber = "9mm" } },
            { "weapon_pistol_mk2",      new Entry { Make = "Hawk & Little", Model = "Pistol Mk II", Type = Types.Pistol, Caliber = "9mm" } },
            { "weapon_combatpistol",    new Entry { Make = "Hawk & Little", Model = "Combat Pistol", Type = Types.Pistol, Caliber = ".45 ACP" } },
            { "weapon_appistol",        new Entry { Make = "Vom Feuer", Model = "AP Pistol", Type = Types.Pistol, Caliber = "9mm" } },
            { "weapon_pistol50",        new Entry { Make = "Vom Feuer", Model = "Pistol .50", Type = Types.Pistol, Caliber = ".50 AE" } },
            { "weapon_snspistol",       new Entry { Make = "Hawk & Little", Model = "SNS Pistol", Type = Types.Pistol, Caliber = ".380 ACP" } },
            { "weapon_snspistol_mk2",   new Entry { Make = "Hawk & Little", Model = "SNS Pistol Mk II", Type = Types.Pistol, Caliber = ".380 ACP" } },
            { "weapon_heavypistol",     new Entry { Make = "Vom Feuer", Model = "Heavy Pistol", Type = Types.Pistol, Caliber = ".45 ACP" } },
            { "weapon_vintagepistol",   new Entry { Make = "Hawk & Little", Model = "Vintage Pistol", Type = Types.Pistol, Caliber = ".32 ACP" } },
            { "weapon_ceramicpistol",   new Entry { Make = "Vom Feuer", Model = "Ceramic Pistol", Type = Types.Pistol, Caliber = ".22 LR" } },
            { "weapon_marksmanpistol",  new Entry { Make = "Vom Feuer", Model = "Marksman Pistol", Type = Types.Pistol, Caliber = "5.56×45mm" } },

            // Revolvers
            { "weapon_doubleaction",    new Entry { Make = "Hawk & Little", Model = "Double-Action Revolver", Type = Types.Revolver, Caliber = ".45 Colt" } },
            { "weapon_revolver",        new Entry { Make = "Vom Feuer", Model = "Heavy Revolver", Type = Types.Revolver, Caliber = ".44 Magnum" } },
            { "weapon_revolver_mk2",    new Entry { Make = "Vom Feuer", Model = "Heavy Revolver Mk II", Type = Types.Revolver, Caliber = ".44 Magnum" } },
            { "weapon_navyrevolver",    new Entry { Make = "Vom Feuer", Model = "Navy Revolver", Type = Types.Revolver, Caliber = ".44 Magnum" } },

            // SMGs
            { "weapon_microsmg",        new Entry { Make = "Hawk & Little", Model = "Micro SMG", Type = Types.Smg, Caliber = "9mm" } },
            { "weapon_smg",             new Entry { Make = "Hawk & Little", Model = "SMG", Type = Types.Smg, Caliber = "9mm" } },
            { "weapon_smg_mk2",         new Entry { Make = "Hawk & Little", Model = "SMG Mk II", Type = Types.Smg, Caliber = "9mm" } },
            { "weapon_assaultsmg",      new Entry { Make = "Hawk & Little", Model = "Assault SMG", Type = Types.Smg, Caliber = "9mm" } },
            { "weapon_combatpdw",       new Entry { Make = "Hawk & Little", Model = "Combat PDW", Type = Types.Smg, Caliber = "9mm" } },
            { "weapon_machinepistol",   new Entry { Make = "Vom Feuer", Model = "Machine Pistol", Type = Types.Smg, Caliber = "9mm" } },
            { "weapon_minismg",         new Entry { Make = "Hawk & Little", Model = "Mini SMG", Type = Types.Smg, Caliber = "9mm" } },
            { "weapon_gusenberg",       new Entry { Make = "Shrewsbury", Model = "Gusenberg Sweeper", Type = Types.Smg, Caliber = ".45 ACP" } },

            // Rifles
            { "weapon_assaultrifle",    new Entry { Make = "Vom Feuer", Model = "Assault Rifle", Type = Types.Rifle, Caliber = "7.62×39mm" } },
            { "weapon_assaultrifle_mk2", new Entry { Make = "Vom Feuer", Model = "Assault Rifle Mk II", Type = Types.Rifle, Caliber = "7.62×39mm" } },
            { "weapon_carbinerifle",    new Entry { Make = "Vom Feuer", Model = "Carbine Rifle", Type = Types.Rifle, Caliber = "5.56×45mm NATO" } },
            { "weapon_carbinerifle_mk2", new Entry { Make = "Vom Feuer", Model = "Carbine Rifle Mk II", Type = Types.Rifle, Caliber = "5.56×45mm NATO" } },
            { "weapon_advancedrifle",   new Entry { Make = "Vom Feuer", Model = "Advanced Rifle", Type = Types.Rifle, Caliber = "5.56×45mm NATO" } },
            { "weapon_specialcarbine",  new Entry { Make = "Vom Feuer", Model = "Special Carbine", Type = Types.Rifle, Caliber = "5.56×45mm NATO" } },
            { "weapon_specialcarbine_mk2", new Entry { Make = "Vom Feuer", Model = "Special Carbine Mk II", Type = Types.Rifle, Caliber = "5.56×45mm NATO" } },
            { "weapon_bullpuprifle",    new Entry { Make = "Vom Feuer", Model = "Bullpup Rifle", Type = Types.Rifle, Caliber = "5.56×45mm NATO" } },
            { "weapon_bullpuprifle_mk2", new Entry { Make = "Vom Feuer", Model = "Bullpup Rifle Mk II", Type = Types.Rifle, Caliber = "5.56×45mm NATO" } },
            { "weapon_compactrifle",    new Entry { Make = "Vom Feuer", Model = "Compact Rifle", Type = Types.Rifle, Caliber = "7.62×39mm" } },
            { "weapon_militaryrifle",   new Entry { Make = "Vom Feuer", Model = "Military Rifle", Type = Types.Rifle, Caliber = "5.56×45mm NATO" } },
            { "weapon_heavyrifle",      new Entry { Make = "Vom Feuer", Model = "Heavy Rifle", Type = Types.Rifle, Caliber = "7.62×51mm NATO" } },
            { "weapon_sniperrifle",     new Entry { Make = "Vom Feuer", Model = "Sniper Rifle", Type = Types.Rifle, Caliber = ".338 Lapua" } },
            { "weapon_heavysniper",     new Entry { Make = "Vom Feuer", Model = "Heavy Sniper", Type = Types.Rifle, Caliber = ".50 BMG" } },
            { "weapon_heavysniper_mk2", new Entry { Make = "Vom Feuer", Model = "Heavy Sniper Mk II", Type = Types.Rifle, Caliber = ".50 BMG" } },
            { "weapon_marksmanrifle",   new Entry { Make = "Vom Feuer", Model = "Marksman Rifle", Type = Types.Rifle, Caliber = "7.62×51mm NATO" } },
            { "weapon_marksmanrifle_mk2", new Entry { Make = "Vom Feuer", Model = "Marksman Rifle Mk II", Type = Types.Rifle, Caliber = "7.62×51mm NATO" } },
            { "weapon_mg",              new Entry { Make = "Shrewsbury", Model = "MG", Type = Types.Rifle, Caliber = "7.62mm" } },
            { "weapon_combatmg",        new Entry { Make = "Shrewsbury", Model = "Combat MG", Type = Types.Rifle, Caliber = "7.62×51mm NATO" } },
            { "weapon_combatmg_mk2",    new Entry { Make = "Shrewsbury", Model = "Combat MG Mk II", Type = Types.Rifle, Caliber = "7.62×51mm NATO" } },

            // Shotguns
            { "weapon_pumpshotgun",     new Entry { Make = "Vom Feuer", Model = "Pump Shotgun", Type = Types.Shotgun, Caliber = "12 gauge" } },
            { "weapon_pumpshotgun_mk2", new Entry { Make = "Vom Feuer", Model = "Pump Shotgun Mk II", Type = Types.Shotgun, Caliber = "12 gauge" } },
            { "weapon_sawnoffshotgun",  new Entry { Make = "Hawk & Little", Model = "Sawed-Off Shotgun", Type = Types.Shotgun, Caliber = "12 gauge" } },
            { "weapon_assaultshotgun",  new Entry { Make = "Vom Feuer", Model = "Assault Shotgun", Type = Types.Shotgun, Caliber = "12 gauge" } },
            { "weapon_bullpupshotgun",  new Entry { Make = "Vom Feuer", Model = "Bullpup Shotgun", Type = Types.Shotgun, Caliber = "12 gauge" } },
            { "weapon_dbshotgun",       new Entry { Make = "Hawk & Little", Model = "Double Barrel Shotgun", Type = Types.Shotgun, Caliber = "12 gauge" } },
            { "weapon_autoshotgun",     new Entry { Make = "Vom Feuer", Model = "Sweeper Shotgun", Type = Types.Shotgun, Caliber = "12 gauge" } },
            { "weapon_combatshotgun",   new Entry { Make = "Vom Feuer", Model = "Combat Shotgun", Type = Types.Shotgun, Caliber = "12 gauge" } },
            { "weapon_heavyshotgun",    new Entry { Make = "Vom Feuer", Model = "Heavy Shotgun", Type = Types.Shotgun, Caliber = "12 gauge" } },
            { "weapon_musket",          new Entry { Make = "Antique", Model = "Musket", Type = Types.Shotgun, Caliber = "10 gauge" } },
        };

        // ── PUBLIC API ────────────────────────────────────────────────────────

        /// <summary>
        /// Lookup by weapon asset name (e.g., "weapon_pistol_mk2").
        /// Returns null if not found — caller should fall through to ClassifyByName.
        /// </summary>
        public static Entry LookupByAssetName(string assetName)
        {
            // Null, empty or whitespace-only names return null without touching the table.
            if (string.IsNullOrWhiteSpace(assetName)) return null;
            Entry e;
            // The key is trimmed and the table compares ignoring case, so " WEAPON_Pistol " finds
            // the "weapon_pistol" entry. On a miss TryGetValue leaves e null, and that null is the
            // "not found" result.
            _byAssetName.TryGetValue(assetName.Trim(), out e);
            return e;
        }

        /// <summary>
        /// All asset names known to the lookup map.
        /// </summary>
        public static IEnumerable<string> AllAssetNames()
        {
            // Returns the dictionary's live key collection rather than a copy; its order follows
            // the dictionary, not any sorted order.
            return _byAssetName.Keys;
        }

        /// <summary>
        /// Classify an unknown weapon by its name.
        /// If a known make appears in the name, returns that make's matching model (or its
        /// highest-weighted model); otherwise assigns a seeded real-world equivalent of the hinted type.
        /// </summary>
        public static Entry ClassifyByName(string itemName, string seedForRandom = null)
        {
            // Lower-casing and trimming once here lets every later Contains check compare
            // lower-case text with lower-case text. A null name is treated as empty.
            string n = (itemName ?? "").ToLowerInvariant().Trim();
            // An empty or whitespace-only name skips make matching. With no seed, the seed becomes
            // "default", so every such call returns the same pistol.
            if (n.Length == 0)
                return RandomByType(Types.Pistol, seedForRandom ?? "default");

            // 1) Explicit make keyword in name (e.g., "glock", "mossberg")?
            string hitMake = _all.Select(e => e.Make).Distinct()
                .OrderByDescending(m => m.Length) // longest first
                .FirstOrDefault(m => n.Contains(m.ToLowerInvariant()));
            // Makes are tested as plain substrings, longest first, so when several makes occur in
            // one name the longest wins. OrderByDescending is stable, so makes of equal length
            // keep their catalog order. A null hitMake means no make occurs anywhere in the name,
            // and control falls to the type-hint step at the end, seeded by the given seed or else
            // by the original, un-lowered item name.
            if (hitMake != null)
            {
                // The matched make's models are tried in catalog order, and the first whose
                // lower-cased model text occurs in the name wins. For example, "glock 19 custom"
                // skips "17" and returns Glock 19.
                var exact = _all.Where(e => e.Make == hitMake)
                    .FirstOrDefault(e => n.Contains(e.Model.ToLowerInvariant()));
                // If no model of the make occurs in the name, the make's highest-weighted model is
                // returned. Ties keep catalog order, so "glock_pistol" gives Glock 17 (weight 30)
                // ahead of Glock 19 (also 30). First() always finds an entry there because hitMake
                // was taken from the catalog itself.
                if (exact != null) return exact;
                // same make, highest-weighted model (make matches but model not in name)
                return _all.Where(e => e.Make == hitMake)
                    .OrderByDescending(e => e.Weight)
                    .First();
            }

            // 2) Type hint (automatic vs revolver vs rifle etc.)
            return RandomByType(HintTypeFromName(n), seedForRandom ?? itemName);
        }

        /// <summary>
        /// Return a random entry of given type, seeded for stability.
        /// If no weapons match the type, falls back to Pistol category.
        /// </summary>
        public static Entry RandomByType(string type, string seed)
        {
            // The category match ignores case, so "smg" selects the SMG entries. The pool keeps
            // catalog order, and that order decides which entry each hash value lands on; adding,
            // removing or reordering entries changes what a given seed returns.
            var pool = _all.Where(e => string.Equals(e.Type, type, StringComparison.OrdinalIgnoreCase)).ToList();
            // An unknown or null type falls back to the pistol entries, so the pool is never
            // empty.
            if (pool.Count == 0)
                pool = _all.Where(e => e.Type == Types.Pistol).ToList();

            // Each weight is clamped to at least 1. This keeps every entry in the pool pickable
            // and keeps totalWeight positive, so the modulo below never divides by zero.
            int totalWeight = pool.Sum(e => Math.Max(1, e.Weight));
            // The hash taken modulo the total gives a pick from 0 to totalWeight − 1. A null seed
            // is hashed as "default"; an empty seed hashes to 0 and so picks the first entry in
            // the pool.
            int pick = (int)(WeaponHash(seed ?? "default") % (uint)totalWeight);
            // Running total of the weights walked so far. Each entry owns the band from the total
            // before it up to, but not including, the total after it.
            int acc = 0;
            // Shotgun example: the weights 14, 6, 14, 3, 4 and 2 total 43. A pick of 20 passes
            // Mossberg 500 (acc 14) and Mossberg 590 (acc 20, since 20 < 20 is false) and lands on
            // Remington 870 (acc 34).
            foreach (var e in pool)
            {
                acc += Math.Max(1, e.Weight);
                if (pick < acc) return e;
            }
            // Because pick is below totalWeight and acc reaches totalWeight at the last entry, the
            // loop returns first; this line only gives the method a return value on every path.
            return pool[0];
        }

        /// <summary>
        /// Detect weapon type from lower-case name keywords.
        /// E.g., "p320_pistol" → Pistol, "ar_15_rifle" → Rifle, "double_barrel_shotgun" → Shotgun.
        /// </summary>
        public static string HintTypeFromName(string lower)
        {
            // Expects lower-case text, because the checks are case-sensitive: "RIFLE" falls
            // through to Pistol. Null or empty input gives Pistol.
            if (string.IsNullOrEmpty(lower)) return Types.Pistol;
            // The order of the checks settles names that hold several keywords: revolver beats
            // shotgun, shotgun beats rifle, and rifle beats SMG. So "shotgun_rifle" is a Shotgun
            // and "smg_rifle" is a Rifle.
            if (lower.Contains("revolver")) return Types.Revolver;
            if (lower.Contains("shotgun")) return Types.Shotgun;
            if (lower.Contains("rifle") || lower.Contains("ak-47") || lower.Contains("ak47") || lower.Contains("ar-15") || lower.Contains("ar15")) return Types.Rifle;
            // Model keywords count as SMG hints, and all matches are substrings, so a keyword such
            // as "p90" also hits when it sits inside a longer token.
            if (lower.Contains("smg") || lower.Contains("submachine") || lower.Contains("mp5") || lower.Contains("uzi") || lower.Contains("p90") || lower.Contains("mpx")) return Types.Smg;
            // fallback: pistol (most common)
            return Types.Pistol;
        }

        // FNV-1a 32-bit hash — deterministic, so the same seed always picks the same entry.
        internal static uint WeaponHash(string input)
        {
            // Null or empty input returns 0, not the offset basis that the loop would otherwise
            // leave.
            if (string.IsNullOrEmpty(input)) return 0u;
            // unchecked lets the multiplication wrap modulo 2^32 instead of throwing when the
            // project builds in a checked context.
            unchecked
            {
                // The standard FNV-1a 32-bit offset basis, with the FNV prime used below. Changing
                // either value changes every seeded pick.
                uint h = 2166136261u;
                foreach (char c in input)
                {
                    // Each UTF-16 char is XORed in whole before the multiply; XOR first is the 1a
                    // ordering. A char above 255 contributes all 16 of its bits, not the bytes of
                    // some encoding.
                    h ^= (uint)c;
                    h *= 16777619u;
                }
                return h;
            }
        }
    }
}
