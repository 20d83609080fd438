/*
 * Pick builds the category table on first use through EnsureBuilt, looks the name up without
 * regard to case, swaps in a gendered default list when the name is blank or unlisted, then
 * indexes the chosen array by the current millisecond count. The table is filled once and only
 * read afterwards.
 */
using System;
using System.Collections.Generic;
using Rage;
using EltaRen.Core;

namespace EltaRen.Callouts.Llm.Spawning
{
    /// <summary>
    /// Resolves an LLM-proposed ped category (e.g. "homeless_male_50s") to a
    /// concrete GTA model string. Mirrors the PropModelCategoryRegistry
    /// shape. Unknown categories fall back to a generic casual male, or a
    /// casual female when the gender hint is "female".
    ///
    /// Each category carries 1–8 candidate models; Pick selects one per call
    /// using the current tick count so back-to-back spawns diversify rather
    /// than all picking the same index-zero ped.
    /// </summary>
    internal static class PedModelCategoryRegistry
    {
        /// <summary>
        /// Each value is the very array passed to Add, not a copy.
        /// </summary>
        private static readonly Dictionary<string, string[]> _byCategory =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Also registered under "male", so that category and the unknown-name path draw from this
        /// same array instance.
        /// </summary>
        private static readonly string[] _fallbackMale   = new[]
        {
            "a_m_y_business_03", "a_m_m_business_01",
            "a_m_y_stbla_01", "a_m_y_skater_02",
            "a_m_m_eastsa_02"
        };
        /// <summary>
        /// Used when the gender hint equals "female" in any letter case; also registered under
        /// "female".
        /// </summary>
        private static readonly string[] _fallbackFemale = new[]
        {
            "a_f_y_business_02", "a_f_m_business_02",
            "a_f_y_eastsa_01", "a_f_y_skater_01",
            "a_f_m_soucent_01"
        };

        /// <summary>
        /// Set only after BuildCategories returns, so a build that threw would run again on the
        /// next call.
        /// </summary>
        private static bool _initialized;
        private static readonly object _initLock = new object();

        public static void EnsureBuilt()
        {
            // Unlocked fast path; the repeat check under the lock stops a thread that waited on
            // the lock from rebuilding and logging twice.
            if (_initialized) return;
            lock (_initLock)
            {
                if (_initialized) return;
                BuildCategories();
                _initialized = true;
                Log.Info($"PedModelCategoryRegistry: built with {_byCategory.Count} categories.");
            }
        }

        public static string Pick(string category, string genderHint)
        {
            EnsureBuilt();
            string[] candidates = null;
            // Blank or null names skip the lookup, since Dictionary.TryGetValue throws on a null
            // key.
            if (!string.IsNullOrWhiteSpace(category))
            {
                _byCategory.TryGetValue(category, out candidates);
            }
            if (candidates == null || candidates.Length == 0)
            {
                // Any other hint, including null or "male", selects the male list.
                candidates = string.Equals(genderHint, "female", StringComparison.OrdinalIgnoreCase)
                    ? _fallbackFemale
                    : _fallbackMale;
                Log.Info("PedModelCategoryRegistry: unknown category '" + category + "' (gender=" + genderHint + ") — using fallback.");
            }
            // With five candidates a millisecond count ending in 3 gives index 3; a one-entry
            // category such as business_male_50s always returns its only model.
            int idx = (int)((DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond) % candidates.Length);
            return candidates[idx];
        }

        /// <summary>
        /// A model listed under several categories is simply shared; adding a name already present
        /// replaces its earlier array.
        /// </summary>
        private static void BuildCategories()
        {
            // ---- Young / casual males ----
            Add("casual_male_young",       "a_m_y_stbla_01", "a_m_y_stbla_02", "a_m_y_skater_01",
                                            "a_m_y_skater_02", "a_m_y_hipster_01", "a_m_y_hipster_02",
                                            "a_m_y_soucent_01", "a_m_y_soucent_04");
            Add("casual_male_30s",         "a_m_y_business_03", "a_m_y_eastsa_01", "a_m_y_eastsa_02",
                                            "a_m_y_genstreet_02", "a_m_y_soucent_01");
            Add("casual_male_40s",         "a_m_m_business_01", "a_m_m_eastsa_02", "a_m_m_soucent_01",
                                            "a_m_m_soucent_03", "a_m_m_stlat_02");
            Add("casual_male_50s",         "a_m_m_business_01", "a_m_o_genstreet_01", "a_m_m_indian_01",
                                            "a_m_m_eastsa_02");
            Add("casual_male_60s",         "a_m_o_genstreet_01", "a_m_o_soucent_03", "a_m_o_acult_01");

            // ---- Business / office ----
            Add("business_male",           "a_m_y_business_01", "a_m_y_business_02", "a_m_y_business_03",
                                            "a_m_m_business_01");
            Add("business_male_30s",       "a_m_y_business_01", "a_m_y_business_03");
            Add("business_male_40s",       "a_m_m_business_01", "a_m_y_business_02");
            Add("business_male_50s",       "a_m_m_business_01");

            // ---- Homeless ----
            Add("homeless_male",           "a_m_y_vinewood_03", "a_m_o_tramp_01", "a_m_m_tramp_01",
                                            "a_m_y_vindouche_01");
            Add("homeless_male_50s",       "a_m_o_tramp_01", "a_m_m_tramp_01");

            // ---- Truckers / blue collar ----
            Add("trucker_male_40s",        "a_m_m_eastsa_02", "a_m_m_indian_01", "a_m_m_soucent_01");
            Add("trucker_male_50s",        "a_m_m_eastsa_02", "a_m_o_genstreet_01");
            Add("blue_collar_male",        "a_m_y_genstreet_01", "a_m_y_genstreet_02",
                                            "a_m_m_soucent_01", "a_m_m_eastsa_02");
            Add("blue_collar_male_30s",    "a_m_y_genstreet_01", "a_m_y_soucent_01");

            // ---- Hipster / youth ----
            Add("hipster_male",            "a_m_y_hipster_01", "a_m_y_hipster_02", "a_m_y_hipster_03");
            Add("skater_male",             "a_m_y_skater_01", "a_m_y_skater_02");
            Add("athletic_male",           "a_m_y_runner_01", "a_m_y_musclbeac_01", "a_m_y_musclbeac_02");

            // ---- Females ----
            Add("casual_female_young",     "a_f_y_hipster_01", "a_f_y_hipster_02",
                                            "a_f_y_skater_01", "a_f_y_eastsa_01");
            Add("casual_female_30s",       "a_f_y_business_02", "a_f_y_eastsa_02");
            Add("casual_female_40s",       "a_f_m_business_02", "a_f_m_soucent_01");
            Add("casual_female_50s",       "a_f_m_business_02", "a_f_m_eastsa_01");
            Add("business_female",         "a_f_y_business_01", "a_f_y_business_02", "a_f_m_business_02");
            Add("business_female_30s",     "a_f_y_business_01", "a_f_y_business_02");
            Add("business_female_40s",     "a_f_m_business_02");
            Add("homeless_female",         "a_f_m_tramp_01", "a_f_o_genstreet_01");
            Add("blue_collar_female",      "a_f_y_genhot_01", "a_f_m_eastsa_01");
            Add("hipster_female",          "a_f_y_hipster_01", "a_f_y_hipster_02", "a_f_y_hipster_04");

            // ---- Generic buckets (reuse the fallback sets) ----
            Add("male",                    _fallbackMale);
            Add("female",                  _fallbackFemale);
        }

        private static void Add(string category, params string[] models)
        {
            // Refusing empty lists keeps every stored array non-empty, so the modulo in Pick never
            // divides by zero.
            if (string.IsNullOrWhiteSpace(category) || models == null || models.Length == 0) return;
            _byCategory[category] = models;
        }
    }
}
