using System;
using EltaRen.Core;               // Log
using Rage;
using Rage.Native;

namespace EltaRen.Callouts.Llm.Spawning
{
    /// <summary>
    /// Picks a spawn point for a scene ped roughly 100–450 m from the officer
    /// along a road. Uses GTA V's built-in GetNextPositionOnStreet so we don't
    /// need to author navigation mesh points.
    /// </summary>
    internal static class SpawnLocationFinder
    {
        private const float MinDistance = 100f;
        private const float MaxDistance = 450f;

        /// <summary>
        /// Returns Vector3.Zero when nothing usable is found; callers must treat zero as failure.
        /// </summary>
        public static Vector3 FindPedestrianSpawn()
        {
            try
            {
                var player = Rage.Game.LocalPlayer?.Character;
                if (player == null || !player.Exists()) return Vector3.Zero;
                var origin = player.Position;

                // Try up to 8 headings until GetNextPositionOnStreet returns
                // a non-zero point between 50 m and 500 m away. The first
                // such road point is remembered as a fallback in case no
                // sidewalk point is found near any candidate.
                Vector3 bestRoadCandidate = Vector3.Zero;
                // All eight attempts run within milliseconds, so headings differ mainly by the
                // attempt * 47 term; a zero return means no player, no road point or an exception.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    // Random-ish heading each call, deterministic for same
                    // call but variable across stops.
                    float headingDeg = (float)((DateTime.UtcNow.Ticks / 10000 + attempt * 47) % 360);
                    // MaxDistance - MinDistance is 350, so dist falls in 100..450 m; this uses a
                    // finer tick unit than the heading, so heading and distance don't move in
                    // lockstep.
                    float dist = MinDistance + (float)((DateTime.UtcNow.Ticks / 100 + attempt * 37) % (MaxDistance - MinDistance));
                    var probe = OffsetByAngle(origin, headingDeg, dist);
                    var candidate = World.GetNextPositionOnStreet(probe);
                    if (candidate == Vector3.Zero) continue;
                    if (candidate.Z < -10f) continue; // underwater

                    var distFromPlayer = Vector3.Distance(candidate, origin);
                    // The road point can drift from the probe, so the 50..500 m band is wider than
                    // the 100..450 m probe range to avoid rejecting near misses.
                    if (distFromPlayer < 50f || distFromPlayer > 500f) continue;

                    // Only the first road point that passes the filters is kept; later ones are
                    // used only for sidewalk probing.
                    if (bestRoadCandidate == Vector3.Zero) bestRoadCandidate = candidate;

                    // Sidewalk-first pass. Instead of returning the road-edge
                    // point directly (which would leave peds standing in the
                    // street), snap to a pedestrian surface near the road
                    // candidate and return that if one is found.
                    var sidewalkSpawn = TryFindSidewalkPoint(candidate);
                    // A sidewalk point is held to the same underwater cutoff as road candidates.
                    if (sidewalkSpawn != Vector3.Zero && sidewalkSpawn.Z >= -10f)
                    {
                        Log.Info("SpawnLocationFinder: sidewalk hit on attempt #" + (attempt + 1) +
                                 " — road=(" + candidate.X.ToString("F1") + "," + candidate.Y.ToString("F1") + "), " +
                                 "sidewalk=(" + sidewalkSpawn.X.ToString("F1") + "," + sidewalkSpawn.Y.ToString("F1") + "), " +
                                 "offset=" + Vector3.Distance(candidate, sidewalkSpawn).ToString("F1") + "m, " +
                                 "distFromPlayer=" + Vector3.Distance(sidewalkSpawn, origin).ToString("F0") + "m.");
                        return sidewalkSpawn;
                    }
                }

                // Sidewalk/shoulder fallback. Run the SnapToSidewalkOrShoulder
                // pipeline on the first road candidate: try sidewalk first,
                // then push off the lane onto the shoulder (~7 m) so peds
                // don't land in the middle of the road.
                if (bestRoadCandidate != Vector3.Zero)
                {
                    Log.Warn("SpawnLocationFinder: no sidewalk found in 8 attempts — using shoulder-pushed road fallback.");
                    // This repeats the sidewalk lookup on the first candidate, then falls back to
                    // road or shoulder.
                    return SnapToSidewalkOrShoulder(bestRoadCandidate);
                }

                Log.Warn("SpawnLocationFinder: every pedestrian-spawn candidate failed.");
                return Vector3.Zero;
            }
            catch (Exception ex)
            {
                Log.Warn("SpawnLocationFinder.FindPedestrianSpawn threw — " + ex.Message);
                return Vector3.Zero;
            }
        }

        /// <summary>
        /// Three-tier snap: 1) sidewalk via <see cref="TryFindSidewalkPoint"/>;
        /// 2) raw road via GetNextPositionOnStreet (the hint itself if none);
        /// 3) road shoulder, pushed off the lane using the heading from
        /// GET_CLOSEST_VEHICLE_NODE_WITH_HEADING.
        /// </summary>
        public static Vector3 SnapToSidewalkOrShoulder(Vector3 hint)
        {
            try
            {
                // Tier 1 — sidewalk
                var sidewalk = TryFindSidewalkPoint(hint);
                if (sidewalk != Vector3.Zero) return sidewalk;

                // Tier 2 — raw road via GetNextPositionOnStreet
                var road = World.GetNextPositionOnStreet(hint);
                // Returning the hint unchanged means the result may be off-road or anywhere the
                // caller aimed.
                if (road == Vector3.Zero) return hint;

                // Tier 3 — shoulder bump: shift the road point ~7 m perpendicular
                // to the driving lane so it never lands in the middle of the
                // street.
                float heading = 0f;
                // If the native throws, heading stays 0, so the push goes toward +X rather than
                // across the lane.
                try
                {
                    Vector3 roadNode;
                    NativeFunction.Natives.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING<bool>(
                        road.X, road.Y, road.Z, out roadNode, out heading, 1, 3.0f, 0);
                }
                catch { /* heading available is best-effort */ }

                // Game heading (0 = +Y) read as a math angle (0 = +X) points sideways to the lane;
                // e.g. heading 0 moves the point 7 m along +X.
                double rad = heading * Math.PI / 180.0;
                return new Vector3(
                    road.X + (float)(Math.Cos(rad) * 7.0),
                    road.Y + (float)(Math.Sin(rad) * 7.0),
                    road.Z);
            }
            catch (Exception ex)
            {
                Log.Warn("SpawnLocationFinder.SnapToSidewalkOrShoulder threw — " + ex.Message);
                // On failure the untouched hint is returned, never Vector3.Zero.
                return hint;
            }
        }

        /// <summary>
        /// Look for a footpath/sidewalk spawn point near a hint position.
        /// Order of preference:
        ///   1. x_GET_SAFE_COORD_FOR_PED with flag 16.
        ///   2. GET_SAFE_COORD_FOR_PED with the same arguments.
        /// Returns Vector3.Zero if neither call found a point.
        /// </summary>
        private static Vector3 TryFindSidewalkPoint(Vector3 hint)
        {
            // 1. x_GET_SAFE_COORD_FOR_PED — flag 16
            try
            {
                Vector3 point;
                bool found = NativeFunction.Natives.x_GET_SAFE_COORD_FOR_PED<bool>(
                    hint.X, hint.Y, hint.Z, true, out point, 16);
                // The returned point is not checked for depth or distance here;
                // FindPedestrianSpawn applies the Z check itself.
                if (found) return point;
            }
            catch { /* fall through to legacy */ }

            // 2. GET_SAFE_COORD_FOR_PED
            try
            {
                Vector3 point;
                bool found = NativeFunction.Natives.GET_SAFE_COORD_FOR_PED<bool>(
                    hint.X, hint.Y, hint.Z, true, out point, 16);
                if (found) return point;
            }
            catch (Exception ex)
            {
                Log.Warn("SpawnLocationFinder.TryFindSidewalkPoint: native call threw — " + ex.Message);
            }
            // Zero signals "no sidewalk" to both callers, so a real point at the origin would be
            // treated as a miss.
            return Vector3.Zero;
        }

        /// <summary>
        /// Shift a position by `angleDeg` (0 = +X, 90 = +Y) and `distance` m.
        /// GTA V's world space is a 3D Cartesian coordinate (Z up), so this is
        /// a sin/cos projection on the XY plane.
        /// </summary>
        private static Vector3 OffsetByAngle(Vector3 origin, float angleDeg, float distance)
        {
            // Z is kept from origin, so the probe can sit above or below the ground;
            // GetNextPositionOnStreet resolves the actual road height.
            double rad = angleDeg * Math.PI / 180.0;
            float dx = (float)(Math.Cos(rad) * distance);
            float dy = (float)(Math.Sin(rad) * distance);
            return new Vector3(origin.X + dx, origin.Y + dy, origin.Z);
        }
    }
}
