using System;
using System.Collections.Generic;
using System.Linq;
using Rage;
using EltaRen.Core;
using EltaRen.Integration;

namespace EltaRen.Callouts.Llm.Spawning
{
    /// <summary>
    /// THE SCENE BUILDER. Takes the AI's plan + an anchor position and physically spawns
    /// the world to match.
    /// </summary>
    internal static partial class WorldBuilder
    {
        public static WorldBuildResult Spawn(ScenarioPlan plan, Rage.Vector3 anchor, string calloutId)
        {
            WorldBuildResult result = new WorldBuildResult { CalloutId = calloutId };

            if (plan == null) return result;
            // Vector3.Zero stands for "no location", so a zero anchor returns an empty result and
            // the callout aborts. The same value is the "not found" marker in FindClearSpotNear.
            if (anchor == Rage.Vector3.Zero) return result;
            if (string.IsNullOrWhiteSpace(calloutId)) return result;

            try
            {
                // A missing scene_shape falls to pedestrian_only. Trimming and lower-casing lets
                // "Street_Fight " still match its case label.
                string shape = (plan.scene_shape ?? "pedestrian_only").Trim().ToLowerInvariant();

                // Aerial / foot-only scenarios must never spawn vehicles, even if the
                // AI emitted a vehicle scene_shape. Force pedestrian_only and log the
                // rejected shape.
                if (IsAerialOrFootOnlyScenario(plan) && shape != "pedestrian_only")
                {
                    Log.Info("WorldBuilder: scenario_type='" + plan.scenario_type +
                        "' indicates aerial/foot-only — overriding scene_shape '" + shape +
                        "' → 'pedestrian_only' to keep vehicles off the road.");
                    shape = "pedestrian_only";
                }

                // Each scene_shape has its own dispatch below; only the two
                // caller-only labels share a branch.
                int pedCount = 0;
                // Unrecognised shapes reach the default branch and spawn standalone pedestrians
                // instead of failing. Some shapes reuse another shape's spawner with a different
                // radius or scenario name.
                switch (shape)
                {
                    case "vehicle_with_driver":
                        pedCount = SpawnVehicleWithDriver(plan, anchor, calloutId, result);
                        break;

                    case "vehicle_with_occupants":
                        pedCount = SpawnVehicleWithOccupants(plan, anchor, calloutId, result);
                        break;

                    case "pedestrian_and_parked_vehicle":
                        pedCount = SpawnPedestriansThenParkedVehicle(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "multi_party_no_vehicle":
                        pedCount = SpawnClusteredPedestrians(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "crowd_disturbance":
                        pedCount = SpawnCrowdDisturbance(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "subject_down":
                        pedCount = SpawnSubjectDown(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "loiter_at_storefront":
                        pedCount = SpawnLoiterAtStorefront(plan, anchor, calloutId, result);
                        break;

                    case "street_fight":
                        pedCount = SpawnStreetFight(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "vehicle_in_ditch":
                        pedCount = SpawnVehicleInDitch(plan, anchor, calloutId, result);
                        break;

                    case "drug_deal_in_progress":
                        // The float is the huddle spacing in metres. Here it is 1.2, tighter than
                        // suspicious_meeting at 1.5 and looser than kidnapping_in_progress at 1.0.
                        pedCount = SpawnTightHuddle(plan, anchor, calloutId, result, 1.2f);
                        AddSceneDressing(anchor, result);
                        break;

                    case "public_intox_solo":
                        pedCount = SpawnSinglePedWithScenario(plan, anchor, calloutId, result, "WORLD_HUMAN_DRINKING");
                        AddSceneDressing(anchor, result);
                        break;

                    case "public_intox_group":
                        pedCount = SpawnTightHuddleWithScenario(plan, anchor, calloutId, result, 1.8f, "WORLD_HUMAN_DRINKING");
                        AddSceneDressing(anchor, result);
                        break;

                    case "panhandler_at_curb":
                        pedCount = SpawnSinglePedWithScenario(plan, anchor, calloutId, result, "WORLD_HUMAN_BUM_FREEWAY");
                        AddSceneDressing(anchor, result);
                        break;

                    case "graffiti_in_progress":
                        pedCount = SpawnPedsActingAt(plan, anchor, calloutId, result, "WORLD_HUMAN_BUM_WASH_WINDOW");
                        break;

                    case "breaking_into_building":
                        pedCount = SpawnPedsActingAt(plan, anchor, calloutId, result, "WORLD_HUMAN_HAMMERING");
                        break;

                    case "suspicious_meeting":
                        pedCount = SpawnTightHuddle(plan, anchor, calloutId, result, 1.5f);
                        AddSceneDressing(anchor, result);
                        break;

                    case "prowler_around_residence":
                        pedCount = SpawnSinglePedWithScenario(plan, anchor, calloutId, result, "WORLD_HUMAN_HANG_OUT_STREET");
                        break;

                    case "window_peeper":
                        pedCount = SpawnSinglePedWithScenario(plan, anchor, calloutId, result, "WORLD_HUMAN_PAPARAZZI");
                        break;

                    case "assault_with_assailant":
                        pedCount = SpawnAssaultWithAssailant(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "assault_solo_victim":
                        pedCount = SpawnSubjectDown(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "mental_health_episode":
                        pedCount = SpawnSinglePedWithScenario(plan, anchor, calloutId, result, "WORLD_HUMAN_STUPOR");
                        AddSceneDressing(anchor, result);
                        break;

                    case "lost_child":
                        pedCount = SpawnStandalonePedestrians(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "person_in_distress":
                        pedCount = SpawnSinglePedWithScenario(plan, anchor, calloutId, result, "WORLD_HUMAN_BUM_SLUMPED");
                        AddSceneDressing(anchor, result);
                        break;

                    case "brandishing_weapon_public":
                        pedCount = SpawnBrandishingWeapon(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "kidnapping_in_progress":
                        pedCount = SpawnTightHuddle(plan, anchor, calloutId, result, 1.0f);
                        AddSceneDressing(anchor, result);
                        break;

                    case "homeless_camp":
                        pedCount = SpawnHomelessCamp(plan, anchor, calloutId, result);
                        break;

                    case "shots_fired_no_subject":
                    case "noise_complaint_no_subject":
                        // Caller-only / no-subject-visible scenario_types. If the plan
                        // holds no peds and no vehicle, AnythingSpawned stays false and
                        // the callout aborts.
                        pedCount = SpawnOptionalCallerOnly(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "suspicious_phone_call":
                        pedCount = SpawnSinglePedWithScenario(plan, anchor, calloutId, result, "WORLD_HUMAN_STAND_MOBILE");
                        break;

                    case "abandoned_vehicle":
                        pedCount = SpawnAbandonedVehicle(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "vehicle_blocking_traffic":
                        pedCount = SpawnVehicleBlockingTraffic(plan, anchor, calloutId, result);
                        break;

                    case "vehicle_fire":
                        pedCount = SpawnVehicleFire(plan, anchor, calloutId, result);
                        break;

                    case "broken_down_motorist_outside":
                        pedCount = SpawnBrokenDownMotoristOutside(plan, anchor, calloutId, result);
                        break;

                    case "stranded_family_with_vehicle":
                        pedCount = SpawnStrandedFamilyWithVehicle(plan, anchor, calloutId, result);
                        break;

                    case "gas_pump_drive_off":
                        // Same machinery as abandoned_vehicle.
                        pedCount = SpawnAbandonedVehicle(plan, anchor, calloutId, result);
                        break;

                    case "driver_unconscious_in_vehicle":
                        pedCount = SpawnVehicleWithDriver(plan, anchor, calloutId, result);
                        break;

                    case "commercial_vehicle_violation":
                        pedCount = SpawnVehicleWithDriver(plan, anchor, calloutId, result);
                        break;

                    case "rolling_dispute_two_vehicles":
                        pedCount = SpawnRollingDispute(plan, anchor, calloutId, result);
                        break;

                    case "rear_end_collision":
                        pedCount = SpawnRearEndCollision(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "drag_racing":
                        pedCount = SpawnDragRacing(plan, anchor, calloutId, result);
                        break;

                    case "parking_lot_dispute_with_vehicles":
                        pedCount = SpawnParkingLotDispute(plan, anchor, calloutId, result);
                        break;

                    case "vehicle_pursuit":
                        pedCount = SpawnVehiclePursuit(plan, anchor, calloutId, result);
                        break;

                    case "road_rage_confrontation":
                        pedCount = SpawnRoadRageConfrontation(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    case "traffic_accident":
                        pedCount = SpawnTrafficAccident(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;

                    default:
                        pedCount = SpawnStandalonePedestrians(plan, anchor, calloutId, result);
                        AddSceneDressing(anchor, result);
                        break;
                }

                // Props + effects spawn runs for EVERY scene_shape (after the
                // per-shape dispatch above). The spawned props and effects are
                // added to result independently.
                SpawnProps(plan, anchor, result);
                SpawnEffects(plan, anchor, result);

                Log.Info(
                    $"WorldBuilder: scenario_type='{plan.scenario_type}', scene_shape='{shape}' " +
                    $"spawned {pedCount}/{plan.peds?.Count ?? 0} peds + {result.Vehicles.Count} vehicles " +
                    $"+ {result.Props.Count} props + {result.Effects.Count} effects " +
                    $"at ({anchor.X:F1}, {anchor.Y:F1}, {anchor.Z:F1}). calloutId={calloutId}");
                // When AnythingSpawned is false the caller aborts the callout. The warning records
                // the anchor and plan size so an empty scene can be traced.
                if (!result.AnythingSpawned)
                {
                    Log.Warn(
                        $"WorldBuilder: AnythingSpawned=false — callout will abort. " +
                        $"anchor=({anchor.X:F1},{anchor.Y:F1},{anchor.Z:F1}) " +
                        $"scene_shape='{shape}' planPedCount={plan.peds?.Count ?? 0}.");
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Warn("WorldBuilder.Spawn threw — " + ex.Message);
                // Cleanup despawns what was created before the throw but does not empty the lists.
                // Peds and Blips are cleared here so the returned result reads as nothing spawned
                // and nothing targetable.
                Cleanup(result);
                result.Peds.Clear();    // ensure AnythingSpawned is false
                result.Blips.Clear();   // ensure HasTargetableBlips is false
                return result;
            }
        }

        /// <summary>
        /// SOFT cleanup — deletes blips and releases effect particles only. Peds, vehicles
        /// and props stay in the world; peds keep their last assigned task.
        /// </summary>
        public static void SoftCleanup(WorldBuildResult result)
        {
            // A null result is ignored, so callers may clean up a callout whose Spawn never ran.
            if (result == null) return;
            try
            {
                foreach (Rage.Blip b in result.Blips)
                {
                    try { if (b != null && b.Exists()) b.Delete(); } catch { }
                }
                // Blips and effects are emptied, but Peds, Vehicles and Props stay listed. A later
                // Cleanup on the same result can still dismiss and delete them.
                result.Blips.Clear();

                try { SceneEffects.ReleaseAll(result.Effects); } catch { }
                result.Effects.Clear();

                foreach (Rage.Ped p in result.Peds)
                {
                    try
                    {
                        // Entities may already be gone from the world, so each one is checked
                        // before any native call. One failing ped is caught on its own and does
                        // not stop the loop.
                        if (p == null || !p.Exists()) continue;
                        // SET_PED_KEEP_TASK(ped, true) tells the engine to let the ped continue
                        // its last assigned task instead of reverting to a standing pose.
                        Rage.Native.NativeFunction.Natives.SET_PED_KEEP_TASK(p, true);
                    }
                    catch { }
                }
                Log.Info("WorldBuilder.SoftCleanup: scene preserved (blips + effects only).");
            }
            catch (Exception ex) { Log.Warn("WorldBuilder.SoftCleanup threw — " + ex.Message); }
        }

        /// <summary>
        /// HARD cleanup — releases vehicle hold, unlocks vehicles, dismisses peds, deletes
        /// props and releases effect particles. Preserved name for back-compat: callers
        /// that explicitly want a wipe use this.
        /// </summary>
        public static void HardCleanup(WorldBuildResult result)
        {
            Cleanup(result);
        }

        /// <summary>
        /// FULL cleanup — deletes blips, dismisses peds, releases and unlocks vehicles,
        /// deletes dressing vehicles and props, and releases effects.
        /// </summary>
        public static void Cleanup(WorldBuildResult result)
        {
            if (result == null) return;
            try
            {
                // Remove this CalloutId from the cast tracker FIRST so nothing
                // keeps querying a callout we're about to despawn.
                if (!string.IsNullOrEmpty(result.CalloutId))
                {
                    EltaRen.Integration.CalloutCastTracker.UnregisterCallout(result.CalloutId);
                }

                foreach (Rage.Blip b in result.Blips)
                {
                    try { if (b != null && b.Exists()) b.Delete(); } catch { }
                }

                // Persistence and event blocking are turned off before Dismiss, so the engine can
                // take the ped back into ambient behaviour and remove it in its own time.
                foreach (Rage.Ped p in result.Peds)
                {
                    try { if (p != null && p.Exists()) { p.IsPersistent = false; p.BlockPermanentEvents = false; p.Dismiss(); } }
                    catch { }
                }

                // Mission vehicles are released rather than deleted, so they stay in the world but
                // lose persistence, hotwire and undriveable flags and door locks.
                foreach (Rage.Vehicle v in result.Vehicles)
                {
                    try
                    {
                        if (v == null || !v.Exists()) continue;
                        // Each native runs in its own try, so one failing call does not skip the
                        // rest for that vehicle.
                        v.IsPersistent = false;

                        // Release engine hold so the next ambient call can drive the vehicle away
                        try { Rage.Native.NativeFunction.Natives.SET_VEHICLE_NEEDS_TO_BE_HOTWIRED(v, false); } catch { }
                        try { Rage.Native.NativeFunction.Natives.SET_VEHICLE_UNDRIVEABLE(v, false); } catch { }
                        try { v.LockStatus = Rage.VehicleLockStatus.None; } catch { }
                    }
                    catch { }
                }

                // DRESSING vehicles (parked background cars) get explicit DELETE
                // NOT MarkAsNoLongerNeeded. MarkAsNoLongerNeeded is asynchronous —
                // the engine decides when (if ever) to despawn, so residue cars
                // from abandoned callouts accumulated in the area. Hard-Delete:
                // the vehicle is gone the next render frame.
                foreach (Rage.Vehicle d in result.DressingVehicles)
                {
                    try { if (d != null && d.Exists()) { d.IsPersistent = false; d.Delete(); } }
                    catch { }
                }

                // Props are deleted outright, because they were made persistent on spawn and would
                // otherwise stay indefinitely.
                foreach (Rage.Object o in result.Props)
                {
                    try { if (o != null && o.Exists()) o.Delete(); }
                    catch { }
                }

                // None of the lists are cleared here. Calling Cleanup twice is harmless only
                // because every entity is checked with Exists first.
                try { SceneEffects.ReleaseAll(result.Effects); } catch { }
            }
            catch (Exception ex) { Log.Warn("WorldBuilder.Cleanup threw — " + ex.Message); }
        }

        /// <summary>Spawn-near-vehicle collision avoidance (shared helper).
        /// Returns a position >= minClearance m from any previously-spawned vehicle.
        /// Searches an expanding spiral in 15 degree steps up to maxSearchMeters. When
        /// that sweep saturates, pushes the origin away from the cluster centroid and
        /// searches again. Falls back to the desired spot itself.</summary>
        /// <param name="maxSearchMeters">
        /// Maximum spiral radius; defaults to 25.0.
        /// </param>
        private static Rage.Vector3 FindClearSpotNear(Rage.Vector3 desired, float minClearance,
                                                       WorldBuildResult result,
                                                       float maxSearchMeters = 25f)
        {
            // Helper: does this spot conflict with any previously-spawned vehicle?
            bool TooCloseToExisting(Rage.Vector3 n)
            {
                if (result != null)
                {
                    foreach (Rage.Vehicle v in result.Vehicles)
                    {
                        if (v == null) continue;
                        try { if (!v.Exists()) continue; }
                        catch { continue; }
                        if (Rage.Vector3.Distance(n, v.Position) < minClearance) return true;
                    }
                    foreach (Rage.Vehicle v in result.DressingVehicles)
                    {
                        if (v == null) continue;
                        try { if (!v.Exists()) continue; }
                        catch { continue; }
                        if (Rage.Vector3.Distance(n, v.Position) < minClearance) return true;
                    }
                }
                return false;
            }

            // Helper: search a 360-degree spiral around `origin` up to maxSearchMeters,
            // walking outward by 0.5 m at first then 1 m after 5 m, in 15 degree steps.
            // Returns the first non-overlapping position, or Vector3.Zero when no spot
            // was found.
            Rage.Vector3 SpiralSearch(Rage.Vector3 origin)
            {
                // The desired spot is returned unchanged when it is already clear, so no search
                // runs in the common case.
                if (!TooCloseToExisting(origin))
                    return origin;

                // Rings go 0.5, 1.0 … 5.0 m, then 6 … 25 m with the default cap: 10 + 20 = 30
                // rings of 24 angles, at most 720 checks. Steps of 0.5 add up exactly in float, so
                // 5.0 is reached and the step then switches to 1 m.
                for (float radius = 0.5f; radius <= maxSearchMeters; radius += (radius < 5f ? 0.5f : 1.0f))
                {
                    for (int angleDeg = 0; angleDeg < 360; angleDeg += 15)
                    {
                        double rad = angleDeg * Math.PI / 180.0;
                        Rage.Vector3 n = new Rage.Vector3(
                            (float)(origin.X + Math.Cos(rad) * radius),
                            (float)(origin.Y + Math.Sin(rad) * radius),
                            origin.Z);
                        if (!TooCloseToExisting(n))
                        {
                            Log.Info(string.Format(
                                "WorldBuilder.FindClearSpotNear: walked {0:F1}m to clear v2 of overlap.",
                                radius));
                            return n;
                        }
                    }
                }
                // Zero is the "not found" marker, so callers compare against Vector3.Zero rather
                // than a flag.
                return Rage.Vector3.Zero;
            }

            // First sweep: 360-degree spiral around the desired spot.
            Rage.Vector3 first = SpiralSearch(desired);
            if (first != Rage.Vector3.Zero) return first;

            // 360-degree sweep failed. Compute the cluster centroid and push the
            // origin from `desired` further away from it, then run a SECOND
            // 360-degree spiral from there.
            if (result != null && result.Vehicles.Count + result.DressingVehicles.Count > 0)
            {
                Rage.Vector3 centroid = Rage.Vector3.Zero;
                int n = 0;
                foreach (Rage.Vehicle v in result.Vehicles)
                {
                    if (v == null) continue;
                    try { if (!v.Exists()) continue; }
                    catch { continue; }
                    centroid += v.Position;
                    n++;
                }
                foreach (Rage.Vehicle v in result.DressingVehicles)
                {
                    if (v == null) continue;
                    try { if (!v.Exists()) continue; }
                    catch { continue; }
                    centroid += v.Position;
                    n++;
                }
                // n counts only vehicles that still exist, so the centroid can be undefined even
                // when the lists are not empty.
                if (n > 0)
                {
                    centroid /= n;
                    // Direction from centroid → desired (unit vector).
                    Rage.Vector3 dir = desired - centroid;
                    float len = dir.Length();
                    // When desired sits within 0.5 m of the centroid there is no usable direction
                    // to push in, so the second sweep is skipped.
                    if (len > 0.5f)
                    {
                        dir /= len;
                        // Push out from desired, away from the centroid, so the new
                        // origin lies outside the cluster footprint.
                        Rage.Vector3 newOrigin = new Rage.Vector3(
                            desired.X + dir.X * (minClearance + 15f),
                            desired.Y + dir.Y * (minClearance + 15f),
                            desired.Z);
                        Log.Info("WorldBuilder.FindClearSpotNear: first spiral exhausted, retrying from cluster-far side.");
                        Rage.Vector3 second = SpiralSearch(newOrigin);
                        if (second != Rage.Vector3.Zero) return second;
                    }
                }
            }

            // Last-resort fallback: accept the overlap at `desired` itself.
            Log.Warn(string.Format(
                "WorldBuilder.FindClearSpotNear: no clear spot within {0}m on either side — accepting overlap at desired.",
                maxSearchMeters));
            // The caller always gets a usable position, even if it overlaps a vehicle.
            return desired;
        }


        /// <summary>Prop spawn.
        /// Iterates plan.props; for each, resolves the model from
        /// PropModelCategoryRegistry.Pick(spec.category), creates the Rage.Object
        /// at anchor + (offset_x, offset_y) on the ground, places it on the ground
        /// properly and registers the prop in result.Props. Failures (model not found,
        /// construct threw) are logged and skipped — props are aesthetic, never block dispatch.</summary>
        private static void SpawnProps(ScenarioPlan plan, Rage.Vector3 anchor, WorldBuildResult result)
        {
            // An empty or null prop list adds nothing. The props of one spec that fails are
            // skipped without affecting the others.
            if (plan?.props == null || plan.props.Count == 0) return;

            foreach (PropSpec spec in plan.props)
            {
                if (spec == null) continue;

                try
                {
                    // The category is resolved to a model name here, so the same category can give
                    // different models across spawns.
                    string modelName = PropModelCategoryRegistry.Pick(spec.category);

                    Rage.Model model;
                    try
                    {
                        model = new Rage.Model(modelName);
                        model.LoadAndWait();
                    }
                    catch (Exception loadEx)
                    {
                        Log.Warn("WorldBuilder.SpawnProps: model '" + modelName + "' (category '" +
                            spec.category + "') load failed — " + loadEx.Message);
                        continue;
                    }

                    // Place at anchor + world-XY offset.
                    Rage.Vector3 target = new Rage.Vector3(
                        anchor.X + (float)spec.offset_x_meters,
                        anchor.Y + (float)spec.offset_y_meters,
                        anchor.Z);

                    try
                    {
                        float groundZ;
                        // The probe starts 5 m above the anchor height so the ground is found even
                        // when the anchor sits slightly below the surface. If the probe fails, the
                        // anchor's Z is kept.
                        if (Rage.Native.NativeFunction.Natives.GET_GROUND_Z_FOR_3D_COORD<bool>(
                            target.X, target.Y, target.Z + 5f, out groundZ, false))
                        {
                            target.Z = groundZ;
                        }
                    }
                    catch { }

                    Rage.Object obj;
                    try
                    {
                        obj = new Rage.Object(model, target);
                    }
                    catch (Exception cEx)
                    {
                        Log.Warn("WorldBuilder.SpawnProps: construct '" + modelName + "' threw — " + cEx.Message);
                        continue;
                    }

                    // A construct that silently yields no entity is skipped, so result.Props only
                    // ever holds objects that existed at spawn.
                    if (obj == null || !obj.Exists()) continue;

                    try { Rage.Native.NativeFunction.Natives.PLACE_OBJECT_ON_GROUND_PROPERLY(obj); }
                    catch { }

                    // Persistence stops the engine culling the prop while the scene is live. Only
                    // Cleanup deletes it.
                    obj.IsPersistent = true;
                    result.Props.Add(obj);

                    Log.Info(string.Format(
                        "WorldBuilder.SpawnProps: spawned '{0}' as '{1}' at offset ({2:F1},{3:F1}).",
                        modelName, spec.category, spec.offset_x_meters, spec.offset_y_meters));
                }
                catch (Exception ex)
                {
                    Log.Warn("WorldBuilder.SpawnProps: per-prop loop threw — " + ex.Message);
                }
            }
        }

        /// <summary>Effect spawn.
        /// Iterates plan.effects; for each, calls SceneEffects.Spawn with type/intensity.
        /// Failures are logged and skipped — effects are aesthetic, never block.</summary>
        private static void SpawnEffects(ScenarioPlan plan, Rage.Vector3 anchor, WorldBuildResult result)
        {
            // Effects are matched by type alone. Each spec is placed through
            // ComputeEffectPlacement, relative to the anchor.
            if (plan?.effects == null || plan.effects.Count == 0) return;

            // Fire spawn pass FIRST. The positions of spawned fires are collected
            // so the second pass can tell which effects sit next to a fire.
            var firesSpawned = new List<Rage.Vector3>();
            // Fires spawn in their own earlier pass so that pairing below sees every fire,
            // whatever order the plan lists them in.
            foreach (EffectSpec spec in plan.effects)
            {
                if (spec == null) continue;
                if (!string.Equals(spec.type, "fire", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    Rage.Vector3 effectPos = ComputeEffectPlacement(anchor, spec);
                    var handle = SceneEffects.Spawn(spec.type, effectPos, spec.intensity);
                    if (handle != null)
                    {
                        result.Effects.Add(handle);
                        // Only fires whose handle came back non-null are recorded, so an effect is
                        // never paired with a fire that failed to spawn.
                        firesSpawned.Add(effectPos);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("WorldBuilder.SpawnEffects (fire pass): " + ex.Message);
                }
            }

            // Now the rest. smoke_column, burn_mark and spark_shower effects that
            // lie within 5 m of a spawned fire are flagged PairedWithFire = true.
            foreach (EffectSpec spec in plan.effects)
            {
                if (spec == null) continue;
                if (string.Equals(spec.type, "fire", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    Rage.Vector3 effectPos = ComputeEffectPlacement(anchor, spec);
                    var handle = SceneEffects.Spawn(spec.type, effectPos, spec.intensity);
                    if (handle == null) continue;

                    // Pairing flag: if this non-fire effect's spawned Vector3
                    // is within 5 m of any spawned fire, mark paired.
                    string nt = (spec.type ?? "").Trim().ToLowerInvariant();
                    if (nt == "smoke_column" || nt == "burn_mark" || nt == "spark_shower")
                    {
                        foreach (var firePos in firesSpawned)
                        {
                            // The 5 m test measures from the computed effect position to the
                            // fire's computed position, not to any entity. The first fire in range
                            // is enough.
                            if (Rage.Vector3.Distance(effectPos, firePos) < 5f)
                            {
                                handle.PairedWithFire = true;
                                break;
                            }
                        }
                    }

                    result.Effects.Add(handle);
                }
                catch (Exception ex)
                {
                    Log.Warn("WorldBuilder.SpawnEffects (non-fire pass): " + ex.Message);
                }
            }
        }
    }
}
