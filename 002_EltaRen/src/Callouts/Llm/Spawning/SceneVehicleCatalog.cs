using System;
using EltaRen.Core;               // Log
using Rage;

// Small fixed catalog of ordinary civilian vehicle models used wherever a
// generic traffic vehicle is needed.

namespace EltaRen.Callouts.Llm.Spawning
{
    /// <summary>
    /// Every call reads the clock, so two calls in the same millisecond with the same nudge return
    /// the same model.
    /// </summary>
    internal static class SceneVehicleCatalog
    {
        // Plain civilian model names. These are deliberately common GTA:LS
        // sedans and compacts.
        private static readonly string[] _civilianModels = new[]
        {
            "asea", "premier", "intruder", "primo", "warrener",
            "regina", "stratum", "ingot", "fugitive", "stanier",
            "tailgater", "sentinel", "feltzer2", "issi2",
        };

        /// <summary>
        /// Pick a plausible traffic vehicle for any case where some
        /// generic GTA sedan is needed.
        ///
        /// Currently a hardcoded list. Number of entries kept small on
        /// purpose so traffic isn't dominated by one make.
        /// </summary>
        public static string Pick(int nudge)
        {
            // Deterministic but variable across calls — DateTime UTC
            // ticks divided by 10000 give enough entropy to differ
            // across spawn calls within a session.
            int idx = (int)((DateTime.UtcNow.Ticks / 10000 + nudge * 47) % _civilianModels.Length);
            // The long sum keeps its sign through %, so a negative nudge large enough to outweigh
            // the ticks yields an index in -13..-1; negating maps it back into 0..13.
            if (idx < 0) idx = -idx;
            return _civilianModels[idx];
        }
    }
}
