using System;
using System.Collections.Generic;
using NexusDispatch.Handlers;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Signal
{
    /// <summary>
    /// Per-channel signal calculation.
    /// Jammers are a hard zero for non-matching channels; signal towers are
    /// best-strength wins (NOT summed).
    /// </summary>
    internal static class SignalCalculator
    {
        public readonly struct Reading
        {
            public Reading(int level, float strength, bool jammed, string nearestTower)
            {
                Level = level;
                Strength = strength;
                Jammed = jammed;
                NearestTower = nearestTower;
            }

            public int Level { get; }
            public float Strength { get; }
            public bool Jammed { get; }
            public string NearestTower { get; }
        }

        /// <summary>
        /// Level 4 is 0.85 or more, 3 is 0.6 or more, 2 is 0.35 or more, 1 is anything above zero,
        /// and 0 means no signal.
        /// </summary>
        public static Reading Compute(DispatchChannel channel)
        {
            // Signal loss disabled: always full strength.
            if (!ConfigHandler.EnableSignalLoss)
                return new Reading(level: 4, strength: 1f, jammed: false, nearestTower: "");

            Vector3 pos;
            try
            {
                // A missing player ped reads as zero signal and is not marked jammed.
                var ped = Game.LocalPlayer?.Character;
                if (ped == null || (object)ped == null)
                    return new Reading(level: 0, strength: 0f, jammed: false, nearestTower: "");
                pos = ped.Position;
            }
            catch
            {
                return new Reading(level: 0, strength: 0f, jammed: false, nearestTower: "");
            }

            // Jammers first: any zone hit with a mismatched channel forces a no-signal read.
            for (int j = 0; j < SignalConfig.Jammers.Count; j++)
            {
                // Only the first zone in list order that contains pos is considered; when it
                // allows this channel, later overlapping zones are not checked.
                var zone = SignalConfig.Jammers[j];
                if (zone.Contains(pos))
                {
                    if (zone.AllowedChannel != channel)
                        return new Reading(level: 0, strength: 0f, jammed: true, nearestTower: "");
                    break; // Matching allowed channel keeps normal signal resolution below.
                }
            }

            float best = 0f;
            string bestTower = "";
            List<SignalTower> towers;
            // A channel with no entry in Towers keeps best at 0 and reads as level 0.
            if (SignalConfig.Towers.TryGetValue(channel, out towers))
            {
                for (int i = 0; i < towers.Count; i++)
                {
                    var t = towers[i];
                    float s = t.StrengthAt(pos);
                    // The strict greater-than means that on a tie the earlier tower in the list
                    // keeps the name.
                    if (s > best) { best = s; bestTower = t.Name; }
                }
            }

            // Environmental attenuation: tunnel + covered-sky reduce strength, surface lower
            // levels. Forest zone multiplier also applied here.
            var env = EnvironmentalSignal.Compute(pos);
            if (env.Multiplier < 1f)
            {
                // The multiplier scales tower strength, so a zero best stays zero; the reason is
                // still shown as the label.
                best *= env.Multiplier;
                // Surface the env reason even when no tower is in range — a dead-zone
                // description is more useful than an empty tower name. We append the
                // env reason as a bracketed suffix so the tower info (if any) is still readable.
                if (env.Reason.Length > 0)
                {
                    bestTower = string.IsNullOrEmpty(bestTower)
                        ? env.Reason
                        : $"{bestTower} [{env.Reason}]";
                }
            }

            // Map strength to a 0..4 bar level.
            int level;
            // Level 0 can come from no tower in range or from environment factors; jammed stays
            // false in both cases.
            if (best <= 0f)        level = 0;   // no tower in range
            else if (best >= 0.85f) level = 4;   // strong
            else if (best >= 0.6f)  level = 3;   // decent
            else if (best >= 0.35f) level = 2;   // fair
            else                    level = 1;   // barely alive

            return new Reading(level: level, strength: best, jammed: false, nearestTower: bestTower);
        }
    }
}
