using System;
using System.Collections.Generic;
using System.Linq;
using EltaRen.Customization;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// Lookup + roll surface for per-agency specialty playbooks.  Reads
    /// CustomDepartment.SpecialtyPlaybook from the store first; falls back
    /// to the curated built-in playbooks of this assembly;
    /// always appends the UNIVERSAL_POOL so any agency gets a roster of
    /// generic calls even if its playbook is empty or missing.
    ///
    /// Thread safety: callers should call EnsureBuilt() once early —
    /// the registry is read-only after that. The
    /// dictionary access inside ShellsFor/Roll is unlocked, so don't mutate
    /// the playbooks from a non-init thread.
    /// </summary>
    internal static class SpecialtyPlaybookRegistry
    {
        // ---------- Internal store ----------

        private static readonly Dictionary<string, SpecialtyPlaybook> _byDept =
            new Dictionary<string, SpecialtyPlaybook>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Checked outside the lock for speed and again inside it so two racing threads build the
        /// seeds only once.
        /// </summary>
        private static bool _initialized;
        private static readonly object _initLock = new object();

        // ---------- Public API ----------

        /// <summary>Build the built-in curated playbooks exactly once.  Safe to call repeatedly.</summary>
        public static void EnsureBuilt()
        {
            if (_initialized) return;
            lock (_initLock)
            {
                if (_initialized) return;
                // Keys are looked up case-insensitively, so "lspd" also finds this entry.
                _byDept["LSPD"] = SpecialtyPlaybookSeed.Lspd();
                _byDept["BCSO"] = SpecialtyPlaybookSeed.Bcso();
                _byDept["SAHP"] = SpecialtyPlaybookSeed.Sahp();
                _byDept["LSSD"] = SpecialtyPlaybookSeed.Lssd();
                _byDept["FIB"]  = SpecialtyPlaybookSeed.Fib();
                // Set only after all seeds are stored, so a thread seeing true never reads a
                // half-filled dictionary.
                _initialized = true;
                Core.Log.Info(string.Format("SpecialtyPlaybookRegistry: built {0} built-in playbooks (LSPD/BCSO/SAHP/LSSD/FIB).", _byDept.Count));
            }
        }

        /// <summary>
        /// Resolve shells for an agency code.  Priority order:
        ///   1. CustomDepartment.SpecialtyPlaybook (LLM-generated for the agency)
        ///   2. Built-in seed for this code, if any (LSPD / BCSO / SAHP / LSSD / FIB)
        ///   3. Universal fallback pool (always appended at the end)
        /// Always returns a non-empty list.
        /// </summary>
        public static IReadOnlyList<SpecialtyShell> ShellsFor(string deptCode)
        {
            EnsureBuilt();
            var pool = new List<SpecialtyShell>();

            // 1) Customisation-store playbook for this agency.
            //    Wrapped in try/catch so a store failure never blocks a spawn.
            try
            {
                // A blank code skips both store and built-in lookup and gets only the universal
                // pool.
                if (!string.IsNullOrWhiteSpace(deptCode))
                {
                    var cd = CustomDepartmentsStore.Find(deptCode);
                    // An empty custom playbook counts as absent so the built-in seed can still
                    // apply.
                    if (cd?.SpecialtyPlaybook?.Shells != null && cd.SpecialtyPlaybook.Shells.Count > 0)
                    {
                        pool.AddRange(cd.SpecialtyPlaybook.Shells);
                    }
                }
            }
            catch { /* store may be absent — fall through */ }

            // 2) Built-in curated playbook (used only if the custom store had nothing).
            if (pool.Count == 0 && !string.IsNullOrWhiteSpace(deptCode) && _byDept.TryGetValue(deptCode, out var pb))
            {
                if (pb.Shells != null) pool.AddRange(pb.Shells);
            }

            // 3) Always add the universal pool so any agency has fallback variety.
            pool.AddRange(SpecialtyPlaybookSeed.Universal());
            return pool;
        }

        /// <summary>Returns the mission statement for a dept, or a generic patrol description if unknown.</summary>
        public static string MissionFor(string deptCode)
        {
            EnsureBuilt();
            // Custom store first — agency-specific user narrative wins.
            try
            {
                if (!string.IsNullOrWhiteSpace(deptCode))
                {
                    var cd = CustomDepartmentsStore.Find(deptCode);
                    if (!string.IsNullOrWhiteSpace(cd?.SpecialtyPlaybook?.MissionStatement))
                        return cd.SpecialtyPlaybook.MissionStatement;
                }
            }
            catch { /* store unavailable */ }

            // A built-in entry with a null mission returns empty rather than the generic text.
            if (!string.IsNullOrWhiteSpace(deptCode) && _byDept.TryGetValue(deptCode, out var pb))
                return pb.MissionStatement ?? "";
            return "General patrol agency — responds to a typical mix of calls for service.";
        }

        /// <summary>
        /// Weighted-roll a shell for an agency and the current spawn conditions.
        /// 75% / 25% split: pre-defined shells (any
        /// id NOT starting with "uni_") get a 3x weight boost over
        /// universal-pool shells, so dept-specific calls dominate the
        /// rotation but the pool never goes stale.  The
        /// location/time filter is applied first and a match is preferred;
        /// falls through to a no-filter pass if nothing fits.  Returns null
        /// if the dept has no shells at all (basically impossible past
        /// EnsureBuilt() unless a corrupt custom payload arrived).
        /// </summary>
        public static SpecialtyShell Roll(string deptCode, string locationKind, string timeKind, Random rng = null)
        {
            // A fresh Random per call is seeded from the clock, so rapid calls without a shared
            // rng can repeat picks.
            rng = rng ?? new Random();
            var all = ShellsFor(deptCode);
            if (all == null || all.Count == 0) return null;

            // Null kinds become "any", which only matches shells hinted "any" or blank.
            string locKey = (locationKind ?? "any").ToLowerInvariant();
            string timKey = (timeKind ?? "any").ToLowerInvariant();

            List<SpecialtyShell> filtered = all.Where(sh =>
                sh != null &&
                (string.IsNullOrEmpty(sh.LocationHint) || sh.LocationHint.Equals("any", StringComparison.OrdinalIgnoreCase)
                    || sh.LocationHint.Equals(locKey, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrEmpty(sh.TimeHint) || sh.TimeHint.Equals("any", StringComparison.OrdinalIgnoreCase)
                    || sh.TimeHint.Equals(timKey, StringComparison.OrdinalIgnoreCase))
            ).ToList();

            // If filter dropped everything, fall through to the full set —
            // a "wrong" hint shouldn't kill the spawn, just lower fit quality.
            if (filtered.Count == 0)
            {
                // Null entries are dropped here too, since the weighting loops dereference every
                // shell.
                filtered = all.Where(sh => sh != null).ToList();
                if (filtered.Count == 0) return null;
            }

            // 75% / 25% bucket split via per-shell weights: any shell whose
            // id does NOT start with "uni_" is considered a "predefined"
            // (agency-specific) shell and assigned weight 3; everything
            // else has weight 1.  Total weight per agency stays ≈ 3x the
            // predefined count + 1x the universal count, so the predefined
            // bucket dominates ~75% of the time.
            int totalWeight = 0;
            foreach (var sh in filtered)
            {
                // Weight 3 for any id not prefixed "uni_" (ordinal, case-sensitive), otherwise 1.
                // The real share depends on counts: 50 custom plus 20 universal gives 150 of 170,
                // about 88%.
                bool isPredefined = !(sh.Id ?? "").StartsWith("uni_", StringComparison.Ordinal);
                totalWeight += isPredefined ? 3 : 1;
            }
            // totalWeight is at least 1 because filtered is non-empty, so Next never gets a zero
            // bound.
            int pick = rng.Next(0, totalWeight);
            int running = 0;
            foreach (var sh in filtered)
            {
                bool isPredefined = !(sh.Id ?? "").StartsWith("uni_", StringComparison.Ordinal);
                running += isPredefined ? 3 : 1;
                // pick lies in [0, totalWeight), so some shell always returns here; e.g. weights
                // 3,1 with pick 3 picks the second.
                if (pick < running) return sh;
            }
            // Reached only if the two weighting passes disagreed; kept as a guaranteed non-null
            // result.
            return filtered[filtered.Count - 1];
        }
    }
}
