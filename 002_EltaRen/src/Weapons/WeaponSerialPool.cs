namespace EltaRen.Weapons
{
    /// <summary>
    /// Deterministic SN and status generation from a seed, so the same
    /// weapon on the same ped yields the same serial each time.
    /// </summary>
    internal static class WeaponSerialPool
    {
        /// <summary>
        /// Synthesize a 3-letter + 7-digit serial from the seed.
        /// </summary>
        public static string SynthesizeSerial(string seed)
        {
            // The same seed always yields the same hash, so a ped's weapon keeps its serial across
            // sessions.
            uint h = WeaponCatalog.WeaponHash(seed ?? "default");
            // Five bits give 0..31 and % 26 folds 26..31 onto A..F, so those letters come up
            // slightly more often.
            char letter1 = (char)('A' + ((h >> 24) & 0x1F) % 26);
            char letter2 = (char)('A' + ((h >> 19) & 0x1F) % 26);
            char letter3 = (char)('A' + ((h >> 14) & 0x1F) % 26);
            // A second hash over a suffixed seed keeps the digits independent of the letters; D7
            // zero-pads, so 42 becomes 0000042.
            uint digits = WeaponCatalog.WeaponHash(seed + "|sn-digits") % 10000000u;
            return string.Format("{0}{1}{2}{3:D7}", letter1, letter2, letter3, digits);
        }

        /// <summary>
        /// Compute a status for a synthesized weapon: ~5% scratched,
        /// ~10% stolen, the rest clean.
        /// </summary>
        public static WeaponStatus SynthesizeStatus(string seed)
        {
            // The suffix separates this roll from the serial hashes of the same seed.
            uint h = WeaponCatalog.WeaponHash((seed ?? "default") + "|status-roll");
            // Buckets 0..4 give ScratchedSN and 5..14 give Stolen, i.e. about 5% and 10%.
            uint hb = h % 100u;
            if (hb < 5u) return WeaponStatus.ScratchedSN;
            if (hb < 15u) return WeaponStatus.Stolen;
            return WeaponStatus.Clean;
        }

        /// <summary>
        /// Stable seed: ped_id + item_name + source so the same item produces the same SN.
        /// </summary>
        public static string BuildSeed(string pedId, string itemName, string source)
        {
            // Null parts get fixed placeholders so the seed is never null and is still repeatable.
            return (pedId ?? "anon") + "|" + (itemName ?? "wpn") + "|" + (source ?? "src");
        }
    }
}
