using System;
using System.Linq;
using EltaRen.Core;
using Rage;
using Rage.Native;

namespace EltaRen.Callouts.Llm.Spawning
{
    /// <summary>
    /// Realizes a ScenarioPlan as actual GTA 5 peds, vehicles, and paperwork.
    ///
    /// Design intent:
    ///   - The JSON scenario content should BECOME the atmosphere. No decorative
    ///     transient spawners (ambulance, tow truck, random fire).
    ///   - The scene should be a shuffled combination of 2 to 6 scenario
    ///     components, each drawn from its own pool (focal_scene, focal_person,
    ///     crowd_modifier, environment_hazard in ScenarioCatalog).
    ///   - Max 3 concurrent emergency lights at the scene.
    ///   - At least one object/vehicle related to the LLM content is present
    ///     (SceneDressing anchors itself to the focal vehicle, or to a large
    ///     prop at the scene anchor for non-vehicle scenarios).
    ///   - If the LLM content contains a medical emergency, a fire, a report to
    ///     write, a charge to file, or evidence to collect — this is passed through
    ///     as LLM ambience (paperwork notes) so the scene feels authored.
    /// </summary>
    internal static partial class WorldBuilder
    {
        // ---- Category-specific scene layouts ----

        /// <summary>
        /// Rear-end collision. Two vehicles end-to-end, 1-2 peds milling.
        /// </summary>
        private static int SpawnRearEndCollision(ScenarioPlan plan, Vector3 anchor,
            string calloutId, WorldBuildResult result)
        {
            if (plan.vehicles == null || plan.vehicles.Count < 2) return 0;

            // First vehicle — the one being rear-ended; becomes focal.
            var veh1List = SceneDressing.SpawnParked(anchor, 1, plan.vehicles[0]?.model_category);
            var veh1 = veh1List.Count > 0 ? veh1List[0] : null;
            if (veh1 == null) return 0;
            result.Vehicles.Add(veh1);

            // Second vehicle — rearward of the first, along the road. Spawn
            // behind the first vehicle's rear bumper, offset along the lane.
            double head1Rad = veh1.Heading * Math.PI / 180.0;
            // Forward unit vector built from the heading in degrees; with heading 0 it is (0, -1,
            // 0), so adding it moves the point 5 m along -Y.
            Vector3 fwd1 = new Vector3(
                (float)Math.Sin(head1Rad),
                -(float)Math.Cos(head1Rad),
                0f);
            // Rear-bumper offset ~5 m behind veh1.
            Vector3 rearOffset = veh1.Position + fwd1 * 5f;
            // The search is bounded to 5 m and takes the result so spots already used by this
            // scene are avoided, so veh2 may land off the exact bumper point.
            Vector3 rearSpot = FindClearSpotNear(rearOffset, 5f, result, 25f);
            var veh2 = SceneDressing.SpawnAtExact(rearSpot, veh1.Heading,
                plan.vehicles.Count > 1 ? plan.vehicles[1]?.model_category : null);
            if (veh2 != null)
            {
                // Give the rear-ender extra damage so the collision reads clearly.
                try { veh1.Health = 800; } catch { }
                try { veh2.Health = 700; } catch { }
                try { veh2.EngineHealth = 400f; } catch { }
                result.Vehicles.Add(veh2);
            }

            // 1-2 peds standing near the impact — LLM driver + passenger.
            int peds = 0;
            if (plan.peds != null)
            {
                // At most two peds, even when the plan lists more; extra peds are ignored in this
                // layout.
                for (int i = 0; i < plan.peds.Count && i < 2; i++)
                {
                    var p = plan.peds[i];
                    // Peds line up on a line 2.5 m off veh1 in X, each 4 m further in -Y; for i =
                    // 0 and 1 that is Y offsets of 0 and -4 m.
                    var spot = new Vector3(veh1.Position.X + 2.5f, veh1.Position.Y - i * 4f, veh1.Position.Z);
                    var ped = SpawnPed(p, spot, i, plan, calloutId, result);
                    if (ped != null) peds++;
                }
            }
            // Returns the number of peds spawned, not vehicles; a scene with both vehicles but no
            // peds returns 0.
            return peds;
        }

        /// <summary>
        /// Drag racing. Two vehicles side by side with the same heading;
        /// each has a driver behind the wheel.
        /// </summary>
        private static int SpawnDragRacing(ScenarioPlan plan, Vector3 anchor,
            string calloutId, WorldBuildResult result)
        {
            // Both guards run before any spawn, so a plan short on peds or vehicles leaves the
            // world untouched.
            if (plan.peds == null || plan.peds.Count < 2) return 0;
            if (plan.vehicles == null || plan.vehicles.Count < 2) return 0;

            // Vehicle A at anchor via SpawnParked.
            var veh1List = SceneDressing.SpawnParked(anchor, 1, plan.vehicles[0]?.model_category);
            var veh1 = veh1List.Count > 0 ? veh1List[0] : null;
            if (veh1 == null) return 0;
            result.Vehicles.Add(veh1);

            double head1Rad = veh1.Heading * Math.PI / 180.0;
            // Offset is (cos, sin) of the heading times 5 m, which runs perpendicular to the
            // heading-based forward vector used for rear-end layouts, giving a side-by-side start.
            var veh2Spot = FindClearSpotNear(
                new Vector3(veh1.Position.X + (float)(Math.Cos(head1Rad) * 5.0),
                            veh1.Position.Y + (float)(Math.Sin(head1Rad) * 5.0),
                            veh1.Position.Z),
                5f, result, 25f);
            var veh2 = SceneDressing.SpawnAtExact(veh2Spot, veh1.Heading,
                plan.vehicles.Count > 1 ? plan.vehicles[1]?.model_category : null);
            if (veh2 != null) result.Vehicles.Add(veh2);

            int ok = 0;
            // Driver 1 in the driver's seat of veh1.
            var ped1 = SpawnPedRaw(plan.peds[0], veh1.Position, plan, calloutId, result);
            if (ped1 != null)
            {
                try { ped1.WarpIntoVehicle(veh1, -1); } catch { }
                // Clearing tasks after the warp drops any task the spawn gave the ped, so the
                // driver just sits.
                try { ped1.Tasks.Clear(); } catch { }
                ok++;
            }
            // Driver 2 in the driver's seat of veh2.
            if (veh2 != null)
            {
                // The second driver is only spawned when veh2 exists, so a failed veh2 gives a
                // count of at most 1.
                var ped2 = SpawnPedRaw(plan.peds[1], veh2.Position, plan, calloutId, result);
                if (ped2 != null)
                {
                    try { ped2.WarpIntoVehicle(veh2, -1); } catch { }
                    try { ped2.Tasks.Clear(); } catch { }
                    ok++;
                }
            }
            return ok;
        }

        /// <summary>
        /// Parking-lot / crowded-lot disputes. Two vehicles close together in
        /// the same parking area; peds gesturing, milling between them.
        /// </summary>
        private static int SpawnParkingLotDispute(ScenarioPlan plan, Vector3 anchor,
            string calloutId, WorldBuildResult result)
        {
            if (plan.peds == null || plan.peds.Count < 2) return 0;
            if (plan.vehicles == null || plan.vehicles.Count < 2) return 0;

            var veh1List = SceneDressing.SpawnParked(anchor, 1, plan.vehicles[0]?.model_category);
            var veh1 = veh1List.Count > 0 ? veh1List[0] : null;
            if (veh1 == null) return 0;
            result.Vehicles.Add(veh1);

            double head1Rad = veh1.Heading * Math.PI / 180.0;
            // Same side-by-side offset as drag racing but 6 m apart, giving a little more room
            // between the cars.
            var veh2Spot = FindClearSpotNear(
                new Vector3(veh1.Position.X + (float)(Math.Cos(head1Rad) * 6.0),
                            veh1.Position.Y + (float)(Math.Sin(head1Rad) * 6.0),
                            veh1.Position.Z),
                5f, result, 25f);
            // A 10 degree heading change makes the pair look parked at a slight angle rather than
            // in a perfect row.
            var veh2 = SceneDressing.SpawnAtExact(veh2Spot, veh1.Heading + 10f,
                plan.vehicles.Count > 1 ? plan.vehicles[1]?.model_category : null);
            if (veh2 != null) result.Vehicles.Add(veh2);

            // Peds gather between the two vehicles.
            var gatherSpot = new Vector3(
                (veh1.Position.X + (veh2 != null ? veh2.Position.X : veh1.Position.X)) / 2f,
                (veh1.Position.Y + (veh2 != null ? veh2.Position.Y : veh1.Position.Y)) / 2f,
                veh1.Position.Z);
            int ok = 0;
            // At most three peds, all sent to the same gather spot; SpawnPed gets the index i to
            // tell them apart.
            int pedCount = Math.Min(3, plan.peds.Count);
            for (int i = 0; i < pedCount; i++)
            {
                var spot = gatherSpot;
                var ped = SpawnPed(plan.peds[i], spot, i, plan, calloutId, result);
                if (ped != null) ok++;
            }
            return ok;
        }

        /// <summary>
        /// Apply a GTA 5 native scenario (sit-down, drunk-stagger, etc.) IMMEDIATELY
        /// after spawn — no intervening SET_PED_AS_ENEMY or weapon calls that would
        /// cancel the task.
        ///
        /// Order matters:
        ///   1) Tasks.Clear() to drop the ambient-wander scenario.
        ///   2) TASK_START_SCENARIO_IN_PLACE — plays the scenario in one spot.
        ///   3) SET_PED_KEEP_TASK(ped, true) — locks the scenario in place.
        /// </summary>
        private static void ApplyScenarioAnim(Ped ped, string scenarioName)
        {
            if (ped == null || string.IsNullOrEmpty(scenarioName)) return;
            // Exists is wrapped in a try so a stale handle counts as gone instead of throwing out
            // of the caller.
            try { if (!EntityExtensions.Exists((IHandleable)ped)) return; } catch { return; }
            try { ped.Tasks.Clear(); } catch { }
            try
            {
                // Call order matches the summary: a scenario started before Tasks.Clear would be
                // wiped by it.
                NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(ped, scenarioName, 0, true);
                // A failed keep-task call is ignored so the scenario, already started, is not
                // reported as failed.
                try { NativeFunction.Natives.SET_PED_KEEP_TASK(ped, true); } catch { }
            }
            catch (Exception anim) { Log.Warn("WorldBuilder.ApplyScenarioAnim: scenario '" + scenarioName + "' threw — " + anim.Message); }
        }

        /// <summary>
        /// Pin the ped to the ground using TASK_START_SCENARIO_IN_PLACE with a
        /// ground-sleep/bum scenario, plus SET_PED_KEEP_TASK to lock it in.
        ///
        /// Order:
        ///   1) Tasks.Clear() — clean slate.
        ///   2) BlockPermanentEvents, SET_PED_CAN_RAGDOLL(false), SET_PED_KEEP_TASK(true).
        ///   3) TASK_START_SCENARIO_IN_PLACE with the first scenario that starts.
        /// </summary>
        private static void ApplyOnGroundBehavior(Ped ped)
        {
            if (ped == null) return;
            try { if (!EntityExtensions.Exists((IHandleable)ped)) return; } catch { return; }
            try { ped.Tasks.Clear(); } catch { }

            // Make the ped hard to knock around via cover/ambient events.
            try { ped.BlockPermanentEvents = true; } catch { }

            // Disable ragdoll as belt-and-braces with the ground-scenario task.
            try { NativeFunction.Natives.SET_PED_CAN_RAGDOLL(ped, false); } catch { }
            // Keep-task and ragdoll are set before the scenario starts, unlike ApplyScenarioAnim
            // which sets keep-task afterwards.
            try { NativeFunction.Natives.SET_PED_KEEP_TASK(ped, true); } catch { }

            // Try the scenario-in-place tasks in order; the first that starts wins.
            string[] primaryScenarios = new[]
            {
                "WORLD_HUMAN_BUM_SLUMPED",        // classic slumped-over bum pose
                "WORLD_HUMAN_DRUG_DEALER",
                "WORLD_HUMAN_BUM_FREEWAY"         // freeway bum sit-and-slump
            };
            bool scenarioStarted = false;
            foreach (string scn in primaryScenarios)
            {
                try
                {
                    // Only a thrown exception moves on to the next name; a call that returns
                    // without starting anything still counts as started.
                    NativeFunction.Natives.TASK_START_SCENARIO_IN_PLACE(ped, scn, 0, true);
                    Log.Info("WorldBuilder.ApplyOnGroundBehavior: scenario '" + scn + "' started.");
                    scenarioStarted = true;
                    break;
                }
                catch { continue; }
            }

            // With no scenario the ped is left with cleared tasks, blocked events and no ragdoll,
            // so it still stays put.
            if (!scenarioStarted)
            {
                Log.Info("WorldBuilder.ApplyOnGroundBehavior: no scenario succeeded — relying on cleared tasks.");
            }
        }

        private static int SpawnStandalonePedestrians(ScenarioPlan plan, Vector3 anchor,
            string calloutId, WorldBuildResult result)
        {
            int ok = 0;
            if (plan.peds == null) return 0;
            foreach (var p in plan.peds)
            {
                if (p == null) continue;
                // Every ped gets the same anchor; the success count is passed as the index, so a
                // failed spawn leaves its index to the next ped.
                var ped = SpawnPed(p, anchor, ok, plan, calloutId, result);
                if (ped != null) ok++;
            }
            return ok;
        }

        private static int SpawnClusteredPedestrians(ScenarioPlan plan, Vector3 anchor,
            string calloutId, WorldBuildResult result)
        {
            int ok = 0;
            if (plan.peds == null) return 0;
            int n = plan.peds.Count;
            for (int i = 0; i < n; i++)
            {
                var p = plan.peds[i];
                if (p == null) continue;
                // Peds are spread evenly on a 2.2 m circle; with 4 peds they sit at 0, 90, 180 and
                // 270 degrees. Max guards against n of 0.
                double angle = ((double)i / Math.Max(1, n)) * 2.0 * Math.PI;
                var spot = new Vector3(
                    anchor.X + (float)(Math.Cos(angle) * 2.2),
                    anchor.Y + (float)(Math.Sin(angle) * 2.2),
                    anchor.Z);
                // The loop index is passed, not the success count, so a skipped null entry leaves
                // a gap in the circle.
                var ped = SpawnPedAt(p, spot, i, plan, calloutId, result);
                if (ped != null)
                {
                    // Adds 90 degrees to the angle from the centre so each ped turns back toward
                    // the anchor and the group faces inward.
                    try { ped.Heading = (float)((angle * 180.0 / Math.PI) + 90.0); } catch { }
                    ok++;
                }
            }
            return ok;
        }

        private static int SpawnPedestriansThenParkedVehicle(ScenarioPlan plan, Vector3 anchor,
            string calloutId, WorldBuildResult result)
        {
            // Vehicle first (designated-driver anchor) — peds offset around it
            // via the standard crowd offset path. SceneDressing.SpawnParked handles the
            // offset relative to anchor.
            if (plan.vehicles != null && plan.vehicles.Count > 0)
            {
                // A vehicle spawn failure is logged and swallowed so the peds are still spawned.
                try
                {
                    string model = plan.vehicles[0]?.model_category;
                    var spawned = SceneDressing.SpawnParked(anchor, 1, model);
                    foreach (var v in spawned) { if (v != null) result.Vehicles.Add(v); }
                }
                catch (Exception ex) { Log.Warn("WorldBuilder.SpawnPedestriansThenParkedVehicle: focal vehicle threw — " + ex.Message); }
            }
            // Peds use the same anchor as the vehicle and rely on SpawnPed's own placement.
            return SpawnStandalonePedestrians(plan, anchor, calloutId, result);
        }

        private static int SpawnVehicleWithDriver(ScenarioPlan plan, Vector3 anchor,
            string calloutId, WorldBuildResult result)
        {
            if (plan.peds == null || plan.peds.Count == 0) return 0;

            var p = plan.peds[0];
            string model = plan.vehicles != null && plan.vehicles.Count > 0 ? plan.vehicles[0]?.model_category : null;
            var spawned = SceneDressing.SpawnParked(anchor, 1, model);
            Vehicle focal = null;
            foreach (var v in spawned)
            {
                // Only the first existing vehicle is kept as focal and recorded.
                if (v != null && EntityExtensions.Exists((IHandleable)v)) { focal = v; result.Vehicles.Add(v); break; }
            }
            if (focal == null)
            {
                Log.Warn("WorldBuilder.SpawnVehicleWithDriver: focal vehicle failed — falling back to standalone ped.");
                // Without a vehicle the first ped is still placed at the anchor, so the callout
                // still has a subject.
                return SpawnPedAt(p, anchor, 0, plan, calloutId, result) != null ? 1 : 0;
            }

            // The vehicle condition is applied before the driver exists; its return value forces
            // the slumped branch below.
            bool rolledOff = ApplyVehicleConditionFromScenarioType(focal, plan.scenario_type);
            var driver = SpawnPedRaw(p, focal.Position, plan, calloutId, result);
            // When the driver fails the vehicle stays in result, but the method reports 0 peds.
            if (driver == null) return 0;

            try { driver.WarpIntoVehicle(focal, -1); }
            catch (Exception wx) { Log.Warn("WorldBuilder: WarpIntoVehicle threw — " + wx.Message); }

            try { driver.Tasks.Clear(); } catch { }

            // --- Driver behavior: driving vs. locked-up slumped ---
            bool isIncapacitated = rolledOff || IsDriverIncapacitatedScenario(plan.scenario_type);
            if (isIncapacitated)
            {
                // Disabled / medical / dead vehicle — driver stays locked slumped.
                ApplySlumpedDriverBehavior(driver);
                Log.Info("WorldBuilder.SpawnVehicleWithDriver: driver locked slumped in disabled vehicle.");
            }
            else if (IsMovingVehicleScene(plan))
            {
                // Moving vehicle — driver is in motion; push toward a real drive task.
                ApplyMovingVehicleBehavior(driver, focal, plan.scenario_type);
                Log.Info("WorldBuilder.SpawnVehicleWithDriver: driver in motion — moving vehicle scenario.");
            }
            // Stopped/parked vehicle without a medical scenario: driver stays
            // seated with cleared tasks.

            Log.Info("WorldBuilder.SpawnVehicleWithDriver: driver warped into '" + focal.Model.Name + "', tasks cleared.");
            return 1;
        }

        /// <summary>
        /// Returns true when the scenario_type indicates the focal vehicle / driver
        /// should be in motion (driving emphasis, moving environment, etc.).
        /// </summary>
        private static bool IsMovingVehicleScene(ScenarioPlan plan)
        {
            if (plan == null) return false;

            // Prefer the explicit scene_motion hint from the LLM or plan final pass.
            if (string.Equals(plan.scene_motion, "moving_focal_vehicle", StringComparison.OrdinalIgnoreCase))
                return true;

            // Fall back to scenario_type keyword sweep.
            string st = (plan.scenario_type ?? "").ToLowerInvariant();
            // A substring sweep: "drag_racing" is already covered by "racing", and any type
            // containing these words counts, whatever else it says.
            return st.Contains("wrong_way") || st.Contains("wrongway")
                || st.Contains("reckless")  || st.Contains("speeding")
                || st.Contains("drag_racing") || st.Contains("racing")
                || st.Contains("high_speed") || st.Contains("highspeed")
                || st.Contains("fleeing")   || st.Contains("eluding")
                || st.Contains("pursuit")   || st.Contains("chase")
                || st.Contains("street_takeover") || st.Contains("burnout")
                || st.Contains("careless_driver") || st.Contains("erratic_driver")
                || st.Contains("swerving_driver");
        }

        /// <summary>
        /// Set a moving-scene driver in motion and give the vehicle a real drive
        /// style so it actually rolls down the street, using TASK_VEHICLE_DRIVE_WANDER
        /// with a speed and drive style chosen from the scenario type.
        /// </summary>
        private static void ApplyMovingVehicleBehavior(Ped driver, Vehicle veh, string scenarioType)
        {
            if (driver == null || veh == null) return;
            try
            {
                // Both entities must still exist; a stale handle throwing here is treated the same
                // as missing.
                if (!EntityExtensions.Exists((IHandleable)driver) || !EntityExtensions.Exists((IHandleable)veh)) return;
            }
            catch { return; }

            // Unlock engine / hot-wire so the car can actually be driven away.
            try { veh.LockStatus = VehicleLockStatus.None; } catch { }
            // The lock, hot-wire and engine steps come before the drive task so the driver can
            // pull away at once.
            try { NativeFunction.Natives.SET_VEHICLE_NEEDS_TO_BE_HOTWIRED(veh, false); } catch { }
            try { veh.IsEngineOn = true; } catch { }

            try { driver.Tasks.Clear(); } catch { }
            // Events are unblocked so a moving driver can still react to traffic and police,
            // unlike the slumped and on-ground paths.
            try { driver.BlockPermanentEvents = false; } catch { }

            // Drive style selection:
            //   wrong-way              → style 54, 14
            //   reckless / erratic     → style 20, 16
            //   drag-racing / takeover → style 20, 22
            //   fleeing / pursuit      → style 52, 18
            //   default moving         → style 4, 12
            int driveStyle;
            float cruiseSpeed;
            string st = (scenarioType ?? "").ToLowerInvariant();
            // Checked in this order, so the first match wins: a type with both "wrong_way" and
            // "fleeing" gets the wrong-way style.
            if (st.Contains("wrong_way") || st.Contains("wrongway"))
            {
                driveStyle = 54;
                cruiseSpeed = 14f;
            }
            else if (st.Contains("reckless") || st.Contains("erratic") || st.Contains("swerving"))
            {
                driveStyle = 20;
                cruiseSpeed = 16f;
            }
            else if (st.Contains("drag_racing") || st.Contains("racing") || st.Contains("street_takeover"))
            {
                driveStyle = 20;
                cruiseSpeed = 22f;
            }
            else if (st.Contains("fleeing") || st.Contains("pursuit") || st.Contains("chase") || st.Contains("eluding"))
            {
                driveStyle = 52;
                cruiseSpeed = 18f;
            }
            else
            {
                // Any moving scene matched only by words like "speeding", "burnout" or the
                // scene_motion hint falls through to this slower default.
                driveStyle = 4;
                cruiseSpeed = 12f;
            }

            try
            {
                // TASK_VEHICLE_DRIVE_WANDER is the reliable "drive somewhere" task.
                NativeFunction.Natives.TASK_VEHICLE_DRIVE_WANDER(driver, veh, cruiseSpeed, driveStyle);
            }
            catch (Exception dx)
            {
                // A failed drive task leaves the driver seated with the engine running and cleared
                // tasks.
                Log.Warn("WorldBuilder.ApplyMovingVehicleBehavior: drive_wander threw — " + dx.Message);
            }
        }

        /// <summary>Scenario types where the driver is incapacitated and should stay slumped.</summary>
        private static bool IsDriverIncapacitatedScenario(string scenarioType)
        {
            string st = (scenarioType ?? "").ToLowerInvariant();
            // Substring matches on the lowercased type, so spelling variants like "passed_out" and
            // "passedout" are both listed.
            return st.Contains("slumped")   || st.Contains("unresponsive")
                || st.Contains("passed_out") || st.Contains("passedout")
                || st.Contains("asleep_at") || st.Contains("unconscious")
                || st.Contains("welfare_check") || st.Contains("medical_emergency")
                || st.Contains("overdose");
        }
    }
}
