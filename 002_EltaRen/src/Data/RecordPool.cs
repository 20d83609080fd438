using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EltaRen.Core;

namespace EltaRen.Data
{
    /// <summary>
    /// Static pool of possible charges and citations, loaded once at plugin startup
    /// from charges.xml and citations.xml. When a ped's record is generated, we roll
    /// against the enabled pool (weighted random) to create a believable criminal history.
    /// </summary>
    internal static class RecordPool
    {
        /// <summary>
        /// The loaded pools feed only the editor surface and the empty check in GenerateHistory;
        /// generation itself draws from the live settings snapshots.
        /// </summary>
        private static List<PossibleCharge> _charges = new List<PossibleCharge>();
        private static List<PossibleCitation> _citations = new List<PossibleCitation>();
        // Citation name → CitationGroup name.
        private static Dictionary<string, string> _citationGroup =
            new Dictionary<string, string>();
        /// <summary>
        /// Computed at load but never read by the roll helpers, which recompute totals from the
        /// live snapshots each time.
        /// </summary>
        private static int _chargesTotalWeight;
        private static int _citationsTotalWeight;
        private static bool _loaded;

        // ---- Tiered generation ------------------------------------------------
        // Every ped rolls for each tier INDEPENDENTLY, so the roll is a presence/
        // absence thing first ("does this person have ANY history in this tier?")
        // rather than a sum across categories: 50% roll citations, 30% a
        // misdemeanor, 10% a felony, 5% a high-impact
        // (violent/sex/weapon/domestic) felony.
        //
        // Counts per tier are themselves sub-rolled from small fixed buckets:
        //   Infraction:  1 | 2 | 3
        //   Misdemeanor: 1 | 1 | 2
        //   Felony:      1
        //   HighFelony:  1
        private const int InfractionTierPct   = 50;
        /// <summary>
        /// Each tier rolls its own rng.Next(100), so a ped can land in several tiers at once. With
        /// 30% and 10% alone, about 37% of peds get at least one misdemeanor or low-felony arrest.
        /// </summary>
        private const int MisdemeanorTierPct  = 30;
        private const int FelonyTierPct       = 10;
        private const int HighFelonyTierPct   = 5;
        private static readonly int[] InfractionTierCounts   = { 1, 2, 3 };
        /// <summary>
        /// Picking uniformly from this bucket gives one arrest two times in three and two arrests
        /// one time in three.
        /// </summary>
        private static readonly int[] MisdemeanorTierCounts  = { 1, 1, 2 };
        private static readonly int[] FelonyTierCounts       = { 1 };
        private static readonly int[] HighFelonyTierCounts   = { 1 };

        // When picking within the misdemeanor and low-felony tiers, charges
        // from low-impact groups get their weight multiplied so softer
        // charges are the common case.
        private const int LowImpactBoostMultiplier = 4;
        /// <summary>
        /// Group names are compared ignoring case, so "traffic" in the XML still gets the boost.
        /// </summary>
        private static readonly HashSet<string> LowImpactGroups =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Traffic", "Public Order", "Animal", "Property", "Justice"
        };
        /// <summary>
        /// Only felonies in these groups can be drawn by the HighFelony tier. If none are enabled,
        /// that tier yields nothing.
        /// </summary>
        private static readonly HashSet<string> HighImpactGroups =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Violent", "Sex Crimes", "Weapons", "Domestic"
        };

        // ---- Settings-aware public options ----------------------------------

        /// <summary>
        /// Enabled citation Name strings for the Citation form, in settings
        /// order, followed by the enabled citable charges. Disabled entries
        /// are filtered out and duplicate names appear only once.
        /// </summary>
        public static IReadOnlyList<(string Name, int Fine, string Group)> GetCitationOptions()
        {
            // Keyed ignoring case, so a citable charge named like an existing citation is dropped
            // and the citation's fine is the one shown.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var list = new List<(string, int, string)>();

            // Pass 1 — citation entries.
            foreach (var ec in CitationSettingsStore.EffectiveSettings())
            {
                if (!ec.Enabled) continue;
                if (!seen.Add(ec.Name)) continue;
                list.Add((ec.Name, ec.Fine, ec.Group ?? ""));
            }
            // Pass 2 — citable charges merged into the
            // dropdown so the cop can write a charge as a citation.
            foreach (var ec in ChargeSettingsStore.EffectiveSettings())
            {
                if (!ec.Enabled) continue;
                if (!ec.Citable) continue;
                if (!seen.Add(ec.Name)) continue;
                // A citable charge is offered at its CitationFine, which defaults to 0 when the
                // XML omits it.
                list.Add((ec.Name, ec.CitationFine, ec.Group ?? ""));
            }
            return list;
        }

        /// <summary>
        /// Enabled charge Name strings (severity-tagged) for the Arrest
        /// form, in settings order.
        /// </summary>
        public static IReadOnlyList<(string Name, string Severity, string Group)> GetChargeOptions()
        {
            var list = new List<(string, string, string)>();
            foreach (var ec in ChargeSettingsStore.EffectiveSettings())
            {
                if (!ec.Enabled) continue;
                // Missing severity is shown as a misdemeanor, matching the default used at load.
                list.Add((ec.Name, ec.Severity ?? "misdemeanor", ec.Group ?? ""));
            }
            return list;
        }

        // ---- Settings-editor surface ----------------------------------------

        /// <summary>Lightweight charge record for the editor UI.</summary>
        public class BuiltInCharge
        {
            public string Group    { get; set; }
            public string Name     { get; set; }
            public int    Weight   { get; set; }
            public string Severity { get; set; }
            public bool   Citable { get; set; }
            public int    CitationFine { get; set; }
        }

        /// <summary>Lightweight citation record for the editor UI.</summary>
        public class BuiltInCitation
        {
            public string Group { get; set; }
            public string Name  { get; set; }
            public int    Fine  { get; set; }
            public int    Weight { get; set; }
        }

        /// <summary>
        /// Return all charges currently loaded from charges.xml as a flat,
        /// ordered list (preserving the on-disk order, which groups them
        /// by ChargeGroup).
        /// </summary>
        public static IReadOnlyList<BuiltInCharge> GetBuiltInCharges()
        {
            return _charges.Select(c => new BuiltInCharge
            {
                Group    = c.Group ?? "",
                Name     = c.Name,
                Weight   = c.Weight,
                Severity = c.Severity ?? "misdemeanor",
                Citable  = c.Citable,
                CitationFine = c.CitationFine,
            }).ToList();
        }

        /// <summary>
        /// Return all citations currently loaded from citations.xml. Group
        /// is recovered from a per-name dictionary built during load.
        /// </summary>
        public static IReadOnlyList<BuiltInCitation> GetBuiltInCitations()
        {
            return _citations.Select(c =>
            {
                // Citations never seen in citations.xml get no group entry, so g stays null and
                // becomes "".
                _citationGroup.TryGetValue(c.Name, out var g);
                return new BuiltInCitation
                {
                    Group  = g ?? "",
                    Name   = c.Name,
                    Fine   = c.Fine,
                    Weight = c.Weight,
                };
            }).ToList();
        }

        /// <summary>
        /// Load XML files. Called once during plugin initialization. Wipes
        /// any previously loaded charges and citations first.
        /// </summary>
        public static void LoadFrom(string assetsDir)
        {
            try
            {
                // _citationGroup is cleared in LoadCitations instead, so a missing citations.xml
                // leaves the old group map in place.
                _charges.Clear();
                _citations.Clear();

                var chargesPath = Path.Combine(assetsDir, "charges.xml");
                var citationsPath = Path.Combine(assetsDir, "citations.xml");

                // A missing file only warns; the other file still loads and _loaded is still set.
                if (File.Exists(chargesPath))   LoadCharges(chargesPath);
                else Log.Warn($"charges.xml not found at {chargesPath} — arrest history will be empty.");

                if (File.Exists(citationsPath)) LoadCitations(citationsPath);
                else Log.Warn($"citations.xml not found at {citationsPath} — citation history will be empty.");

                _chargesTotalWeight = _charges.Sum(c => c.Weight);
                _citationsTotalWeight = _citations.Sum(c => c.Weight);
                // If parsing throws, this is skipped and _loaded keeps its previous value, with
                // the lists possibly half filled.
                _loaded = true;
                int citableCount = _charges.Count(c => c.Citable);
                Log.Info($"Record pool loaded: {_charges.Count} charges ({citableCount} citable), {_citations.Count} citations.");
            }
            catch (Exception ex)
            {
                Log.Error("Failed to load record pool XML.", ex);
            }
        }

        private static void LoadCharges(string path)
        {
            var doc = XDocument.Load(path);
            foreach (var cg in doc.Descendants("ChargeGroup"))
            {
                string cgName = (string)cg.Attribute("name") ?? "";
                foreach (var ch in cg.Elements("Charge"))
                {
                    string sev = (string)ch.Attribute("severity") ?? "misdemeanor";
                    // Only the literal "true", in any case, counts; "1" or "yes" give false.
                    bool citable = ((string)ch.Attribute("citable"))?.ToLowerInvariant() == "true";
                    // Felonies are never citable.
                    if (sev == "felony") citable = false;
                    _charges.Add(new PossibleCharge
                    {
                        Group        = cgName,
                        Name         = (string)ch.Attribute("name") ?? "(unnamed)",
                        Weight       = (int?)ch.Attribute("weight") ?? 1,
                        Severity     = sev,
                        Citable      = citable,
                        CitationFine = (int?)ch.Attribute("citationFine") ?? 0,
                    });
                }
            }
        }

        private static void LoadCitations(string path)
        {
            _citationGroup.Clear();
            var doc = XDocument.Load(path);
            foreach (var cg in doc.Descendants("CitationGroup"))
            {
                string cgName = (string)cg.Attribute("name") ?? "";
                foreach (var c in cg.Elements("Citation"))
                {
                    string nm = (string)c.Attribute("name") ?? "(unnamed)";
                    _citations.Add(new PossibleCitation
                    {
                        Name   = nm,
                        Fine   = (int?)c.Attribute("fine") ?? 0,
                        Weight = (int?)c.Attribute("weight") ?? 1,
                    });
                    // A later citation with the same name overwrites the group, while both entries
                    // stay in _citations.
                    _citationGroup[nm] = cgName;
                }
            }
        }

        /// <summary>
        /// Generate a believable criminal history for the given ped based on probability.
        /// </summary>
        /// <param name="fullName">Name — used to seed the RNG so the same ped always yields the same history.</param>
        /// <param name="birthday">Birthday — same seeding role.</param>
        /// <param name="onProbation">If true, force at least one arrest and mark the first one Convicted.</param>
        /// <param name="onParole">If true, force at least one felony and mark the first arrest Convicted.</param>
        /// <param name="wanted">If true, force at least one arrest.</param>
        public static (List<Citation>, List<Arrest>) GenerateHistory(string fullName, DateTime birthday, bool onProbation = false, bool onParole = false, bool wanted = false)
        {
            // Only the XML pools are checked here. Non-empty XML with everything disabled in
            // settings still gets past this; the tiers then return null and nothing is added.
            if (!_loaded || (_charges.Count == 0 && _citations.Count == 0))
                return (new List<Citation>(), new List<Arrest>());

            // Deterministic per-ped RNG: hash name+birthday so the same ped produces the same sheet.
            var rng = new Random(DeterministicSeed(fullName, birthday));

            var citations = new List<Citation>();
            var arrests = new List<Arrest>();

            // ---------------- Citations (Infractions tier) ------------------
            // Roll once for presence; pick a count bucket only when present.
            if (rng.Next(100) < InfractionTierPct)
            {
                // Checked before drawing a count so an empty pool doesn't consume an rng value.
                // Each skipped Next shifts every later roll for this ped.
                bool hasInfractionPool = CitationSettingsStore.EffectiveSettings()
                    .Any(c => c.Enabled && c.Weight > 0);
                if (hasInfractionPool)
                {
                    // Each count is 1, 2 or 3 with equal chance; duplicate citations are allowed.
                    int target = InfractionTierCounts[rng.Next(InfractionTierCounts.Length)];
                    for (int i = 0; i < target; i++)
                    {
                        var c = MakeCitation(rng);
                        if (c != null) citations.Add(c);
                    }
                }
            }

            // ---------------- Arrests (Misdemeanor tier) -------------------
            if (rng.Next(100) < MisdemeanorTierPct)
            {
                int target = MisdemeanorTierCounts[rng.Next(MisdemeanorTierCounts.Length)];
                for (int i = 0; i < target; i++)
                {
                    var a = MakeArrestInTier(rng, ChargeTier.Misdemeanor);
                    if (a != null) arrests.Add(a);
                }
            }
            // ---------------- Arrests (Low Felony tier) --------------------
            if (rng.Next(100) < FelonyTierPct)
            {
                int target = FelonyTierCounts[rng.Next(FelonyTierCounts.Length)];
                for (int i = 0; i < target; i++)
                {
                    var a = MakeArrestInTier(rng, ChargeTier.LowFelony);
                    if (a != null) arrests.Add(a);
                }
            }
            // ---------------- Arrests (High Felony tier) -------------------
            if (rng.Next(100) < HighFelonyTierPct)
            {
                int target = HighFelonyTierCounts[rng.Next(HighFelonyTierCounts.Length)];
                for (int i = 0; i < target; i++)
                {
                    var a = MakeArrestInTier(rng, ChargeTier.HighFelony);
                    if (a != null) arrests.Add(a);
                }
            }

            // ---------------- Post-roll forcing -----------------------------
            // "On Probation" — guaranteed at least one charge (any severity).
            // "On Parole"   — guaranteed at least one felony specifically.
            // "WANTED"      — guaranteed at least one prior charge.
            if (onParole)
            {
                // Checks the arrest's own severity, taken from its primary charge.
                bool hasFelony = arrests.Any(a => string.Equals(a.Severity, "felony", StringComparison.OrdinalIgnoreCase));
                if (!hasFelony)
                {
                    // If no felony is enabled, parole adds nothing and the conviction below falls
                    // on whatever arrest exists.
                    var a = MakeArrestInTier(rng, ChargeTier.LowFelony);
                    if (a != null) arrests.Add(a);
                }
            }
            // Runs after the parole step, so a parole felony already satisfies probation and
            // wanted.
            if (onProbation && arrests.Count == 0)
            {
                var a = MakeArrestInTier(rng, ChargeTier.Misdemeanor);
                if (a != null) arrests.Add(a);
            }
            if (wanted && arrests.Count == 0)
            {
                // Forced WANTED ped with no existing charges — use a
                // misdemeanor.
                var a = MakeArrestInTier(rng, ChargeTier.Misdemeanor);
                if (a != null) arrests.Add(a);
            }
            // Probation / parole requires a conviction: mark the first
            // arrest as Convicted.
            if (onProbation || onParole)
            {
                // Set before sorting, so the Convicted arrest is the first one generated, not
                // necessarily the newest one after the sort.
                if (arrests.Count > 0)
                    arrests[0].Outcome = "Convicted";
            }

            // Sort citations and arrests newest first.
            citations.Sort((a, b) => b.IssuedAt.CompareTo(a.IssuedAt));
            // Dates come from DateTime.Now, so the same seed gives the same offsets in days but
            // different absolute dates on different days.
            arrests.Sort((a, b) => b.ArrestedAt.CompareTo(a.ArrestedAt));

            Log.Info($"Generated history for {fullName} (probation={onProbation}, parole={onParole}, wanted={wanted}): " +
                     $"{citations.Count} citations, {arrests.Count} arrests (tiers fired: {DescribeTiers(arrests)}).");

            return (citations, arrests);
        }

        /// <summary>Snapshot of the currently-enabled charge pool, in the
        /// runtime's PossibleCharge form.</summary>
        private static List<PossibleCharge> LiveCharges() =>
            ChargeSettingsStore.EffectiveSettings()
                .Where(c => c.Enabled && c.Weight > 0)
                .Select(c => new PossibleCharge
                {
                    Group = c.Group, Name = c.Name, Weight = c.Weight,
                    Severity = c.Severity, Citable = c.Citable,
                    CitationFine = c.CitationFine,
                })
                .ToList();

        /// <summary>Snapshot of the currently-enabled citation pool.</summary>
        private static List<PossibleCitation> LiveCitations() =>
            CitationSettingsStore.EffectiveSettings()
                .Where(c => c.Enabled && c.Weight > 0)
                .Select(c => new PossibleCitation
                {
                    Name = c.Name, Fine = c.Fine, Weight = c.Weight,
                })
                .ToList();

        /// <summary>
        /// Roll a charge of the requested severity tier, biased by group:
        ///   * Misdemeanor / Low Felony: low-impact groups (Traffic, Public
        ///     Order, Animal, Property, Justice) get a 4x weight bonus.
        ///   * High Felony: felonies from high-impact groups only, with no
        ///     group bias.
        /// Returns a fresh Arrest or null if the tier has no eligible
        /// charges.
        /// </summary>
        private static Arrest MakeArrestInTier(Random rng, ChargeTier tier)
        {
            // Rebuilt from settings on every call, so edits made in the settings editor apply to
            // the next generated ped.
            var live = LiveCharges();
            List<PossibleCharge> pool;
            bool preferLow;
            switch (tier)
            {
                case ChargeTier.HighFelony:
                    pool = live.Where(c => string.Equals(c.Severity, "felony", StringComparison.OrdinalIgnoreCase)
                                           && HighImpactGroups.Contains(c.Group ?? "")).ToList();
                    // High-impact groups never overlap the low-impact set, so the boost would have
                    // no effect here anyway.
                    preferLow = false;     // every high-impact felony rolls by weight alone
                    break;
                case ChargeTier.LowFelony:
                    // Includes high-impact felonies, which can still win here but at a quarter of
                    // the relative weight of boosted low-impact ones.
                    pool = live.Where(c => string.Equals(c.Severity, "felony", StringComparison.OrdinalIgnoreCase)).ToList();
                    preferLow = true;
                    break;
                case ChargeTier.Misdemeanor:
                default:
                    pool = live.Where(c => string.Equals(c.Severity, "misdemeanor", StringComparison.OrdinalIgnoreCase)).ToList();
                    preferLow = true;
                    break;
            }
            if (pool.Count == 0) return null;
            var primary = PickWeightedBiased(pool, rng, preferLow);
            var charges = new List<string> { primary.Name };
            // Draws 0 to 2 extras; a repeat of a name is dropped, so AllCharges holds 1 to 3
            // distinct names.
            int extras = rng.Next(0, 3);
            for (int i = 0; i < extras; i++)
            {
                // Pull another sample from the same pool in the same tier so a
                // misdemeanor record never sneaks a felony into AllCharges.
                var extra = PickWeightedBiased(pool, rng, preferLow);
                if (!charges.Contains(extra.Name)) charges.Add(extra.Name);
            }
            var arrest = new Arrest
            {
                ArrestedAt = DaysAgo(rng, 0, 3650),
                PrimaryCharge = primary.Name,
                AllCharges = charges,
                Severity = primary.Severity,
                Outcome = PickStatus(rng, new[]
                {
                    ("Convicted", 55),
                    ("Pled Down", 20),
                    ("Pending",   15),
                    ("Dismissed", 10),
                }),
            };
            return arrest;
        }

        /// <summary>
        /// Weighted pick with an optional 'prefer low-impact' multiplier.
        ///
        /// Picks are weighted in two ways together:
        ///  1. Per-charge `weight` attribute (at least 1) — common-vs-rare
        ///     within a group.
        ///  2. 4x boost on charges whose `Group` is in LowImpactGroups, only
        ///     when preferLow is true.
        /// </summary>
        private static PossibleCharge PickWeightedBiased(List<PossibleCharge> candidates, Random rng, bool preferLow)
        {
            int total = 0;
            foreach (var c in candidates)
            {
                // Live charges already have weight above 0; the floor protects callers passing raw
                // pools. Example: weight 2 in "Traffic" with preferLow counts as 8, and weight 3
                // in "Drugs" counts as 3, so the Traffic charge wins 8 times in 11.
                int w = Math.Max(1, c.Weight);
                if (preferLow && LowImpactGroups.Contains(c.Group ?? "")) w *= LowImpactBoostMultiplier;
                total += w;
            }
            // Never reached with a non-empty list, since every weight adds at least 1.
            if (total <= 0) return candidates[rng.Next(candidates.Count)];
            int pick = rng.Next(0, total);
            int acc = 0;
            foreach (var c in candidates)
            {
                // This must compute the same weight as the first loop, or picks near total would
                // fall through to the last candidate.
                int w = Math.Max(1, c.Weight);
                if (preferLow && LowImpactGroups.Contains(c.Group ?? "")) w *= LowImpactBoostMultiplier;
                acc += w;
                if (pick < acc) return c;
            }
            return candidates[candidates.Count - 1];
        }

        private static string DescribeTiers(List<Arrest> arrests)
        {
            int misd = 0, fel = 0;
            foreach (var a in arrests)
            {
                // Anything other than "felony", including a null severity, is counted as a
                // misdemeanor.
                if (string.Equals(a.Severity, "felony", StringComparison.OrdinalIgnoreCase)) fel++;
                else misd++;
            }
            return $"misd={misd}, fel={fel}";
        }

        private static Citation MakeCitation(Random rng)
        {
            var live = LiveCitations();
            if (live.Count == 0) return null;
            // LiveCitations drops weights of 0 or less, so this total is positive for a non-empty
            // list.
            int total = live.Sum(x => x.Weight);
            var info = PickWeighted(live, c => c.Weight, total, rng);
            return new Citation
            {
                IssuedAt = DaysAgo(rng, 0, 1825), // 0-5 years ago
                Charge = info.Name,
                Fine = info.Fine,
                Status = PickStatus(rng, new[]
                {
                    ("Paid", 60),
                    ("Pending", 25),
                    ("Overdue", 10),
                    ("Dismissed", 5),
                }),
            };
        }

        private static T PickWeighted<T>(List<T> items, Func<T, int> weightOf, int totalWeight, Random rng)
        {
            // The floor of 1 keeps rng.Next from throwing when the total is 0; the fallback then
            // returns the last item.
            int pick = rng.Next(0, Math.Max(1, totalWeight));
            int acc = 0;
            foreach (var item in items)
            {
                acc += weightOf(item);
                if (pick < acc) return item;
            }
            return items[items.Count - 1];
        }

        private static DateTime DaysAgo(Random rng, int minDays, int maxDays)
        {
            // maxDays itself is never produced because the upper bound is exclusive.
            int days = rng.Next(minDays, maxDays);
            return DateTime.Now.AddDays(-days);
        }

        private static string PickStatus(Random rng, (string, int)[] options)
        {
            int total = options.Sum(o => o.Item2);
            // Example: weights 55/20/15/10 give total 100; picks 0 to 54 give "Convicted" and 55
            // to 74 give "Pled Down".
            int pick = rng.Next(0, total);
            int acc = 0;
            foreach (var o in options)
            {
                acc += o.Item2;
                if (pick < acc) return o.Item1;
            }
            return options[options.Length - 1].Item1;
        }

        private static int DeterministicSeed(string name, DateTime dob)
        {
            int h1 = (name ?? "").GetHashCode();
            int h2 = dob.GetHashCode();
            // Mix in a constant salt.
            int h3 = "devtag-eltaren-2026".GetHashCode();
            // Unchecked int arithmetic; overflow wraps instead of throwing. Random takes the
            // absolute value of a negative seed.
            return ((h1 * 397) ^ h2) * 397 ^ h3;
        }

        private class PossibleCharge
        {
            public string Group { get; set; }
            public string Name { get; set; }
            public int Weight { get; set; }
            public string Severity { get; set; }
            public bool Citable { get; set; }
            public int CitationFine { get; set; }
        }

        private class PossibleCitation
        {
            public string Name { get; set; }
            public int Fine { get; set; }
            public int Weight { get; set; }
        }

        // ---- Internal tier enum --------------------------------------------
        // Arrest generation tiers, rolled independently per ped.
        private enum ChargeTier { Misdemeanor, LowFelony, HighFelony }
    }
}
