using EltaRen.Core;
using Rage;
using Rage.Native;
using System;
using System.Collections.Generic;

namespace EltaRen.Callouts.Llm.Spawning
{
    internal static class SceneDressing
    {
        public const int DefaultCount = 2;

        // Spawns a short row of parked vehicles along the curb nearest to the anchor.
        // modelCategory is optional; without it models come from SceneVehicleCatalog.
        public static List<Vehicle> SpawnParked(Vector3 anchor, int count = DefaultCount, string modelCategory = null)
        {
            var result = new List<Vehicle>();
            // A zero anchor is treated as unset, so nothing is spawned and an empty list is
            // returned.
            if (anchor == Vector3.Zero)
            {
                return result;
            }

            if (count <= 0)
            {
                return result;
            }

            // Resolve a road node near the anchor, with the road's natural tangent.
            if (!TryGetClosestRoadNode(anchor, out Vector3 nodePos, out float nodeHeading))
            {
                Log.Warn("SceneDressing: no road node near anchor — skipping parked cars.");
                return result;
            }

            // Tangent unit vector (road heading → direction of travel).
            double radians = nodeHeading * System.Math.PI / 180.0;
            // Converts the road heading in degrees to a forward unit vector. For example, heading
            // 0 gives (0, 1) and heading 90 gives (-1, 0).
            float tx = (float)(-System.Math.Sin(radians));
            float ty = (float)(System.Math.Cos(radians));
            // Curb-side unit vector (perpendicular to tangent, 90° clockwise).
            float cx = ty;
            float cy = -tx;

            // Bias toward whichever side of the road is closer to the anchor — that's
            // the curb cars will park on. Falls back to right-of-lane if anchor sits
            // directly on the centerline.
            Vector3 toAnchorXY = new Vector3(anchor.X - nodePos.X, anchor.Y - nodePos.Y, 0f);
            // Projects the anchor offset onto the curb vector; a positive or zero dot product
            // keeps the clockwise side, so an anchor exactly on the node parks on that side.
            float curbSign = (toAnchorXY.X * cx + toAnchorXY.Y * cy) >= 0f ? 1f : -1f;

            // Centres the row on the node: with count 2, halfSpaces is 1 and slots sit at -6.5m
            // and 0m; with count 3 they sit at -6.5, 0 and +6.5m.
            int halfSpaces = count / 2;
            for (int i = 0; i < count; i++)
            {
                // Step along the tangent by ~6.5m per slot, centered on the node so the
                // cluster sits roughly around the arrival point.
                float alongStep = (i - halfSpaces) * 6.5f;
                // Tiny irregularity so cars aren't bumper-perfect — natural-looking.
                float alongJitter = ((DateTime.UtcNow.Ticks / 10000L + i * 13) % 100) / 100f * 0.6f - 0.3f;
                // Jitter comes from the millisecond clock plus a per-slot offset, giving a value
                // in [-0.3, 0.3). Two slots in the same call can share a millisecond, so the
                // different multipliers (13 and 31) keep along and lateral jitter from matching.
                float offsetJitter = ((DateTime.UtcNow.Ticks / 10000L + i * 31) % 100) / 100f * 0.6f - 0.3f;

                float curbOffset = 8.0f + offsetJitter; // ~8m lateral from road centerline (on the curb side)

                Vector3 spacingPos = new Vector3(
                    nodePos.X + tx * (alongStep + alongJitter) + cx * curbSign * curbOffset,
                    nodePos.Y + ty * (alongStep + alongJitter) + cy * curbSign * curbOffset,
                    nodePos.Z);

                // Park aligned with the road; cars on the other side (curbSign<0)
                // face the opposite direction.
                float vehicleHeading = curbSign >= 0f ? nodeHeading : ((nodeHeading + 180f) % 360f);

                Vehicle parked = TrySpawnParkedAt(spacingPos, vehicleHeading, i, modelCategory);
                if (parked != null)
                {
                    result.Add(parked);
                }
            }

            Log.Info($"SceneDressing: requested {count}, spawned {result.Count} parked vehicles near anchor.");
            return result;
        }

        // Spawns a single parked vehicle at the exact position and heading.
        // Returns null if the position is unset or the spawn failed.
        public static Vehicle SpawnAtExact(Vector3 pos, float heading, string modelCategory)
        {
            if (pos == Vector3.Zero) return null;
            // Slot index 0 is used, so catalog picks here match the first slot of a row.
            return TrySpawnParkedAt(pos, heading, 0, modelCategory);
        }

        private static bool TryGetClosestRoadNode(Vector3 hint, out Vector3 pos, out float heading)
        {
            pos = Vector3.Zero;
            heading = 0f;
            try
            {
                // A nonzero native result means a node was found. Exceptions are logged and
                // reported as "no node", so callers only check the return value.
                if (NativeFunction.Natives.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING<int>(hint.X, hint.Y, hint.Z, out Vector3 found, out float foundHeading, 1, 3.0f, 0) != 0)
                {
                    pos = found;
                    heading = foundHeading;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("SceneDressing.TryGetClosestRoadNode threw — " + ex.Message);
            }
            return false;
        }

        // Returns null if the model could not be loaded or the vehicle could not be created.
        private static Vehicle TrySpawnParkedAt(Vector3 pos, float heading, int nudge, string modelCategory = null)
        {
            // A non-blank category takes priority. Otherwise the catalog pick is keyed by the slot
            // index, so different slots can get different models.
            string modelName = !string.IsNullOrWhiteSpace(modelCategory)
                ? VehicleModelCategoryRegistry.Pick(modelCategory)
                : SceneVehicleCatalog.Pick(nudge);

            Model model;
            try
            {
                model = new Model(modelName);
                // Load failures are logged and yield null, so one bad model name drops only that
                // slot, not the whole row.
                model.LoadAndWait();
            }
            catch (Exception ex)
            {
                Log.Warn($"SceneDressing: model '{modelName}' load failed — {ex.Message}");
                return null;
            }

            // Anchor Z from road node.
            float groundZ = pos.Z;

            // ----- ground-Z probing -----
            // Try GET_GROUND_Z_FOR_3D_COORD at multiple altitudes (+50/+20/+5/-5m) and
            // keep the lowest plausible ground height found.
            var probeFromAbove = new[] { pos.Z + 50f, pos.Z + 20f, pos.Z + 5f, pos.Z - 5f };
            // Positive infinity marks "no probe succeeded"; in that case the road node Z is kept
            // as the ground height.
            float bestProbedZ = float.PositiveInfinity;
            foreach (float probeZ in probeFromAbove)
            {
                try
                {
                    if (NativeFunction.Natives.GET_GROUND_Z_FOR_3D_COORD<bool>(pos.X, pos.Y, probeZ, out float probedZ, false))
                    {
                        // Readings outside -50..1000 are discarded before the lowest one is
                        // chosen. Taking the lowest prefers the road surface over a bridge or roof
                        // above it.
                        if (probedZ > -50.0f && probedZ < 1000.0f)
                        {
                            if (probedZ < bestProbedZ)
                            {
                                bestProbedZ = probedZ;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            if (!float.IsPositiveInfinity(bestProbedZ))
            {
                groundZ = bestProbedZ;
            }

            // The 0.3m lift spawns the body above the surface so it does not start inside the
            // ground before it is settled.
            Vector3 placed = new Vector3(pos.X, pos.Y, groundZ + 0.3f);

            Vehicle veh;
            try
            {
                veh = new Vehicle(model, placed, heading);
                // A vehicle that does not exist right after construction is treated as a failed
                // spawn and is not returned.
                if (!veh.Exists())
                {
                    Log.Warn($"SceneDressing: vehicle '{modelName}' Exists()=false post-spawn.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Warn($"SceneDressing: vehicle construct '{modelName}' threw — {ex.Message}");
                return null;
            }

            // ----- settle & enforce upright -----
            // SET_VEHICLE_ON_GROUND_PROPERLY snaps the chassis onto the ground under
            // the suspension; the rotation set afterwards keeps the vehicle level and
            // on the requested heading.
            try
            {
                try
                {
                    NativeFunction.Natives.SET_VEHICLE_ON_GROUND_PROPERLY(veh);
                }
                catch
                {
                }

                try
                {
                    // The rotation is reset after the ground snap, because snapping can tilt the
                    // chassis. Pitch and roll are zeroed and only the heading is kept.
                    veh.Rotation = new Rotator(0f, 0f, heading);
                }
                catch
                {
                }

                // Persistent, so the game does not clean the vehicle up while the scene is active.
                veh.IsPersistent = true;
                veh.IsEngineOn = false;
                veh.LockStatus = VehicleLockStatus.Locked;

                // Parked = weathered: health between 850 and 999 so the lot reads as
                // used, not new. nudge varies the value per slot.
                int targetHealth = 850 + (int)(((DateTime.UtcNow.Ticks / 10000L + nudge * 17) % 150L));
                veh.Health = targetHealth;

                // Parked cars have to be hotwired to be driven off.
                try
                {
                    NativeFunction.Natives.SET_VEHICLE_NEEDS_TO_BE_HOTWIRED(veh, true);
                }
                catch
                {
                }

                // Lock doors directly (value 2 = locked).
                try
                {
                    NativeFunction.Natives.SET_VEHICLE_DOORS_LOCKED(veh, 2);
                }
                catch
                {
                }
            }
            catch
            {
            }

            // ----- anti-flip watchdog -----
            // Samples Pitch/Roll 5 times every 500ms and re-settles the vehicle when
            // either exceeds 35° from level orientation.
            try
            {
                // The vehicle and heading are copied into locals for the fiber. The fiber runs
                // after this method returns, which is why it checks Exists() on every pass.
                Vehicle watchVeh = veh;
                float watchHeading = heading;
                GameFiber.StartNew(() =>
                {
                    // Five samples at 500ms cover about 2.5 seconds after spawn. After that, no
                    // further correction happens.
                    for (int s = 0; s < 5; s++)
                    {
                        try
                        {
                            GameFiber.Sleep(500);
                        }
                        catch
                        {
                            // A sleep that throws, for example when the fiber is aborted, ends the
                            // watchdog instead of continuing the loop.
                            break;
                        }
                        try
                        {
                            if (watchVeh == null || !watchVeh.Exists())
                            {
                                break;
                            }
                            Rotator rot = watchVeh.Rotation;
                            float pitchDeg = System.Math.Abs(rot.Pitch);
                            float rollDeg = System.Math.Abs(rot.Roll);
                            // 35° in either pitch or roll counts as tipped. Smaller lean from
                            // slopes or suspension is left alone.
                            if (pitchDeg > 35f || rollDeg > 35f)
                            {
                                Log.Info($"SceneDressing: anti-flip watchdog re-snapping '{watchVeh.Model.Name}' (pitch={pitchDeg:F0}, roll={rollDeg:F0}).");
                                try
                                {
                                    NativeFunction.Natives.SET_VEHICLE_ON_GROUND_PROPERLY(watchVeh);
                                }
                                catch
                                {
                                }
                                try
                                {
                                    watchVeh.Rotation = new Rotator(0f, 0f, watchHeading);
                                }
                                catch
                                {
                                }
                            }
                        }
                        catch
                        {
                            break;
                        }
                    }
                });
            }
            catch
            {
            }

            return veh;
        }
    }
}
