using System;
using System.Collections.Generic;
using Rage;
using Rage.Native;
using NexusDispatch.Util;

namespace NexusDispatch.Signal
{
    /// <summary>
    /// Terrain attenuation: tunnel depth (ground-Z probe vs. actual Z), covered sky
    /// (upward probe for a close ceiling) and a flat multiplier for forest zones
    /// (ForestZones set below). The resulting multiplier is applied to tower strength
    /// in SignalCalculator.Compute before bands are assigned.
    /// </summary>
    internal static class EnvironmentalSignal
    {
        /// <summary>
        /// Zone codes are matched without regard to case against the game's zone-name native.
        /// </summary>
        private static readonly HashSet<string> ForestZones = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CHIL", "PALFOR", "TONGVAH", "RGLEN", "BRADP",
            "TATAMO", "PALCOV", "GREATC", "ZAN_RIV", "TONGVAV",
            "DESRT", "MTGORDO", "CHIHILLS"
        };

        // Thresholds.
        private const float TUNNEL_THRESHOLD_M    = 6f;    // below this, no penalty
        /// <summary>
        /// Tunnel depth ramps the multiplier linearly from 1 at 6 m down to 0.15 at 30 m; for
        /// example, 18 m gives t = 0.5 and m = 0.575.
        /// </summary>
        private const float TUNNEL_FULL_DAMPEN_M  = 30f;   // hits max dampen at this depth
        private const float TUNNEL_FLOOR_MULT     = 0.15f; // never fully blank in a tunnel
        /// <summary>
        /// The ray starts 2.5 m above pos, but the distance is measured from pos, so the closest
        /// ceiling that can count is about 2.5 m away.
        /// </summary>
        private const float CEILING_PROBE_M       = 100f;  // long probe so ramps still get measured
        private const float CEILING_THRESHOLD_M   = 50f;   // only "close" ceilings count
        private const float CEILING_FLOOR_MULT    = 0.3f;
        private const float FOREST_MULT           = 0.55f;

        /// <summary>Environmental reading. Multiplier in [0,1]; Reason empty when 1.</summary>
        public readonly struct Reading
        {
            public Reading(float multiplier, string reason)
            {
                Multiplier = multiplier;
                Reason = reason ?? "";
            }
            public float Multiplier { get; }
            public string Reason { get; }
        }

        public static Reading Compute(Vector3 pos)
        {
            float mult = 1f;
            string reason = "";

            // --- Tunnel (ground-Z probe) ---
            try
            {
                // Ground Z well above pos.Z = pos is under the terrain (tunnel/cave).
                Vector3 probe = new Vector3(pos.X, pos.Y, pos.Z + 200f);
                // Probing from 200 m above finds the top surface; when pos lies more than 6 m
                // below it, pos counts as under terrain.
                float? groundNullable = World.GetGroundZ(probe, true, false);
                if (groundNullable.HasValue)
                {
                    float tunnelDepth = groundNullable.Value - pos.Z;
                    if (tunnelDepth > TUNNEL_THRESHOLD_M)
                    {
                        float t = Math.Min(1f, (tunnelDepth - TUNNEL_THRESHOLD_M) / (TUNNEL_FULL_DAMPEN_M - TUNNEL_THRESHOLD_M));
                        float m = 1f - (1f - TUNNEL_FLOOR_MULT) * t; // 1 -> TUNNEL_FLOOR_MULT
                        // t is capped at 1, so this clamp only guards against floating-point
                        // rounding.
                        if (m < TUNNEL_FLOOR_MULT) m = TUNNEL_FLOOR_MULT;
                        mult *= m;
                        reason = "tunnel ~" + ((int)tunnelDepth) + "m";
                    }
                }
            }
            catch (Exception ex) { Logging.Debug("ground-Z probe threw: " + ex.Message, "EnvironmentalSignal"); }

            // --- Forest zone (zone-name probe) ---
            try
            {
                string zone = NativeFunction.Natives.GET_NAME_OF_ZONE<string>(pos.X, pos.Y, pos.Z);
                if (!string.IsNullOrEmpty(zone) && ForestZones.Contains(zone))
                {
                    // The forest factor stacks with the tunnel factor: 0.575 × 0.55 ≈ 0.32.
                    mult *= FOREST_MULT;
                    if (reason.Length == 0) reason = "forest";
                    else reason += " + forest";
                }
            }
            catch (Exception ex) { Logging.Debug("zone-name probe threw: " + ex.Message, "EnvironmentalSignal"); }

            // --- Covered sky (upward raycast) ---
            try
            {
                // World geometry only. 100m long so ramps and doorways still get measured;
                // only ceilings closer than 50m count.
                Vector3 startSky = new Vector3(pos.X, pos.Y, pos.Z + 2.5f);
                Vector3 endSky   = new Vector3(pos.X, pos.Y, pos.Z + CEILING_PROBE_M);
                HitResult r = World.TraceLine(startSky, endSky, TraceFlags.IntersectWorld);
                if (r.Hit)
                {
                    // A hit at 20 m gives t = 0.4 and m = 0.3 + 0.7 × 0.4 = 0.58; a hit at 50 m or
                    // beyond has no effect.
                    float dist = pos.DistanceTo(r.HitPosition);
                    if (dist > 0f && dist < CEILING_THRESHOLD_M)
                    {
                        float t = dist / CEILING_THRESHOLD_M;
                        float m = CEILING_FLOOR_MULT + (1f - CEILING_FLOOR_MULT) * t; // 0.3 -> ~1
                        mult *= m;
                        // The covered reason is only set when no earlier reason exists, so tunnel
                        // or forest text wins.
                        if (reason.Length == 0) reason = "covered ~" + ((int)dist) + "m";
                    }
                }
            }
            catch (Exception ex) { Logging.Debug("sky raycast threw: " + ex.Message, "EnvironmentalSignal"); }

            // Each factor stays within [0.15, 1], so these clamps only guard the stated [0,1]
            // range.
            if (mult < 0f) mult = 0f;
            if (mult > 1f) mult = 1f;
            return new Reading(mult, reason);
        }
    }
}
