using System;
using System.Drawing;
using EltaRen.Core;

namespace EltaRen.Callouts.Llm.Spawning
{
    internal static partial class WorldBuilder
    {
        private static global::Rage.Ped SpawnPedAt(PedSpec spec, global::Rage.Vector3 slot, int index, ScenarioPlan plan, string calloutId, WorldBuildResult result)
        {
            // SpawnPed is called with index 0, so it never applies the cluster offset or the
            // per-index caller spread; the ped is then moved onto the given slot. For a caller,
            // the index-0 mode position is computed and then overwritten by the slot.
            global::Rage.Ped ped = SpawnPed(spec, slot, 0, plan, calloutId, result);
            if (ped == null) return null;
            // A failed move is ignored and the ped is still returned, where SpawnPed placed it.
            try { ped.Position = slot; } catch { }
            return ped;
        }

        private static void AddSceneDressing(global::Rage.Vector3 anchor, WorldBuildResult result)
        {
            try
            {
                int ambientVehicles = 0;
                try
                {
                    foreach (global::Rage.Entity e in global::Rage.World.GetEntities(anchor, 35f,
                        global::Rage.GetEntitiesFlags.ConsiderAllPeds |
                        global::Rage.GetEntitiesFlags.ConsiderAllVehicles |
                        global::Rage.GetEntitiesFlags.ConsiderAllObjects))
                    {
                        global::Rage.Vehicle v = e as global::Rage.Vehicle;
                        if (v == null) continue;
                        try { if (v.Exists()) ambientVehicles++; } catch { }
                        // Two vehicles are enough to decide; the scan stops there instead of
                        // walking every entity in range.
                        if (ambientVehicles >= 2) break;
                    }
                }
                catch { }
                // Even one existing vehicle within 35m skips dressing, so parked cars are only
                // added to an empty stretch.
                if (ambientVehicles >= 1)
                {
                    Log.Info(string.Format(
                        "WorldBuilder.AddSceneDressing: SKIPPED — {0} ambient vehicle(s) already within 35m (populated road).",
                        ambientVehicles));
                    return;
                }

                foreach (global::Rage.Vehicle v in SceneDressing.SpawnParked(anchor, 2, null))
                {
                    // Only non-null vehicles are recorded in DressingVehicles.
                    if (v != null) result.DressingVehicles.Add(v);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("WorldBuilder.AddSceneDressing: SceneDressing threw — " + ex.Message);
            }
        }

        private static bool IsAerialOrFootOnlyScenario(ScenarioPlan plan)
        {
            if (plan == null) return false;
            // Null fields count as empty strings, and the four fields are joined with spaces so a
            // keyword is matched in any of them.
            string hay = ((plan.scenario_type ?? "") + " " +
                          (plan.scenario_summary ?? "") + " " +
                          (plan.scenario_display_name ?? "") + " " +
                          (plan.dispatch_text ?? "")).ToLowerInvariant();
            // A plain substring test, so any word containing a keyword also matches (for example
            // "helicopters").
            if (hay.Contains("drone") ||
                hay.Contains("aerial") ||
                hay.Contains("aircraft") ||
                hay.Contains("helicopter") ||
                hay.Contains("perimeter") ||
                hay.Contains("trespass") ||
                hay.Contains("peeping") ||
                hay.Contains("prowler") ||
                hay.Contains("voyeur") ||
                hay.Contains("welfare check") ||
                hay.Contains("welfare_check") ||
                hay.Contains("wellness check") ||
                hay.Contains("wellness_check"))
                return true;
            return false;
        }

        private static bool IsCallerRole(string role)
        {
            if (string.IsNullOrWhiteSpace(role)) return false;
            string r = role.ToLowerInvariant();
            // Substring match, except "rp", which must be the whole role; matching "rp" as a
            // substring would catch unrelated roles.
            return r.Contains("caller") ||
                   r.Contains("witness") ||
                   r.Contains("reporter") ||
                   r.Contains("reporting_party") ||
                   r.Contains("complainant") ||
                   r == "rp" ||
                   r.Contains("concerned") ||
                   r.Contains("who_called");
        }

        // Mode-aware caller position:
        //   "" / "default"  → side offset
        //   "across_road"   → step across the road, on the opposite sidewalk
        //   "at_distance"   → ~60m away, walk-up on dispatch
        private static global::Rage.Vector3 CallerSpawnFor(global::Rage.Vector3 anchor, int index)
        {
            return CallerSpawnFor(anchor, index, "default");
        }

        private static global::Rage.Vector3 CallerSpawnFor(global::Rage.Vector3 anchor, int index, string positionMode)
        {
            // Null is treated as "default". Any unknown mode also gets the default offset.
            string mode = (positionMode ?? "default").Trim().ToLowerInvariant();

            // across_road: find nearest road node heading, then place the caller
            // ~20m perpendicular to that heading on the opposite side
            if (mode == "across_road")
            {
                global::Rage.Vector3 hint = ComputeAcrossRoadHint(anchor, 20f);
                // Vector3.Zero means no road node was found; control then falls through.
                // Across_road is not at_distance, so the caller gets the 45m default offset.
                if (hint != global::Rage.Vector3.Zero)
                {
                    // Tiny per-index spread so multiple callers don't stack
                    double jitter = (index * 30.0) * Math.PI / 180.0;
                    global::Rage.Vector3 jit = new global::Rage.Vector3(
                        hint.X + (float)(Math.Cos(jitter) * 2.0),
                        hint.Y + (float)(Math.Sin(jitter) * 2.0),
                        hint.Z);
                    return SpawnLocationFinder.SnapToSidewalkOrShoulder(jit);
                }
                // fallthrough to default offset on failure
            }

            // at_distance: 60m away. walk-up style.
            if (mode == "at_distance")
            {
                // The bearing starts at 35° and adds 25° per index: index 0 is at 35°, index 2 at
                // 85°, all 60m from the anchor.
                double a = (35.0 + index * 25.0) * Math.PI / 180.0;
                global::Rage.Vector3 far = new global::Rage.Vector3(
                    anchor.X + (float)(Math.Cos(a) * 60.0),
                    anchor.Y + (float)(Math.Sin(a) * 60.0),
                    anchor.Z);
                return SpawnLocationFinder.SnapToSidewalkOrShoulder(far);
            }

            // default: 45m walking-distance offset.
            double defAngle = (35.0 + index * 25.0) * Math.PI / 180.0;
            global::Rage.Vector3 near = new global::Rage.Vector3(
                anchor.X + (float)(Math.Cos(defAngle) * 45.0),
                anchor.Y + (float)(Math.Sin(defAngle) * 45.0),
                anchor.Z);
            return SpawnLocationFinder.SnapToSidewalkOrShoulder(near);
        }

        /// <summary>
        /// Scenarios where the victim at the scene is also the caller. When
        /// caller_position is empty or "default" AND the scenario matches one of
        /// these, the caller keeps the default offset instead of being moved
        /// across the road.
        /// </summary>
        private static bool IsAtSceneVictimCallerScenario(string scenarioType)
        {
            // Null is treated as empty. The match is a substring test on the type alone, not the
            // summary or dispatch text.
            string n = (scenarioType ?? "").ToLowerInvariant();
            return n.Contains("assault_victim")
                || n.Contains("mugging_victim")
                || n.Contains("victim_calling")
                || n.Contains("victim_reporting")
                || n.Contains("being_attacked")
                || n.Contains("under_attack");
        }

        /// <summary>
        /// Compute a point ~distanceMeters from the nearest vehicle node,
        /// perpendicular to its heading (the opposite side of the road).
        /// Returns Vector3.Zero if nothing found; caller treats that as failure.
        /// </summary>
        private static global::Rage.Vector3 ComputeAcrossRoadHint(global::Rage.Vector3 anchor, float distanceMeters)
        {
            try
            {
                global::Rage.Vector3 nodePos;
                float heading;
                // Flag 1 and 3.0 are passed through to the native as they stand; a false return is
                // reported as Zero.
                if (!global::Rage.Native.NativeFunction.Natives.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING<bool>(
                        anchor.X, anchor.Y, anchor.Z, out nodePos, out heading, 1, 3.0f, 0))
                {
                    return global::Rage.Vector3.Zero;
                }
                // perpendicular (opposite side of road)
                double relHeadingToNorth = heading;
                double rad = relHeadingToNorth * Math.PI / 180.0;
                global::Rage.Vector3 across = new global::Rage.Vector3(
                    nodePos.X + (float)(Math.Cos(rad) * distanceMeters),
                    nodePos.Y + (float)(Math.Sin(rad) * distanceMeters),
                    nodePos.Z);
                return across;
            }
            catch { return global::Rage.Vector3.Zero; }
        }

        private static global::Rage.Ped SpawnPed(PedSpec spec, global::Rage.Vector3 anchor, int index, ScenarioPlan plan, string calloutId, WorldBuildResult result)
        {
            bool isCaller = IsCallerRole(spec.role);

            global::Rage.Vector3 spawnPos = anchor;
            if (isCaller)
            {
                // A null plan or a null caller_position acts as an empty mode.
                string rawMode = plan != null ? plan.caller_position : null;
                if (rawMode == null) rawMode = "";
                string mode = rawMode.Trim().ToLowerInvariant();
                // At-scene-victim scenarios (assault_victim, mugging_victim,
                // victim_calling, etc.) where the caller IS the injured party
                // keep the default offset when no mode was given.
                if ((mode == "" || mode == "default") &&
                    IsAtSceneVictimCallerScenario(plan != null ? plan.scenario_type : null))
                {
                    // Empty skips across_road, so an at-scene victim who is also the caller stays
                    // at the 45m default offset.
                    mode = "";  // empty → CallerSpawnFor uses the default offset
                }
                else if (mode == "" || mode == "default")
                {
                    // Callers stand across the road by default: 20m
                    // perpendicular to the nearest road node on the opposite side.
                    mode = "across_road";
                }
                spawnPos = CallerSpawnFor(anchor, index, mode);
            }
            else if (index > 0)
            {
                // Non-caller peds keep the old tight cluster.
                spawnPos = new global::Rage.Vector3(
                    anchor.X + index * 1.6f,
                    anchor.Y + (index % 2 == 0 ? 1f : -1f),
                    anchor.Z);
            }

            // A bad category surfaces below as a model construct or load failure, and that ped is
            // skipped with null.
            string modelName = PedModelCategoryRegistry.Pick(spec.model_category, spec.gender);

            global::Rage.Model model;
            try { model = new global::Rage.Model(modelName); }
            catch (Exception ex)
            {
                Log.Warn("WorldBuilder: bad model '" + modelName + "' for category '" + spec.model_category + "' — " + ex.Message);
                return null;
            }

            try { model.LoadAndWait(); }
            catch (Exception ex)
            {
                Log.Warn("WorldBuilder: model load failed for '" + modelName + "' — " + ex.Message);
                return null;
            }

            global::Rage.Ped ped;
            try
            {
                // Heading is always 0; each ped faces the same way no matter where it stands.
                ped = new global::Rage.Ped(model, spawnPos, 0.0f);
                if (!ped.Exists())
                {
                    Log.Warn("WorldBuilder: Ped.Exists() = false right after spawn ('" + modelName + "').");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.Warn("WorldBuilder: ped construct threw ('" + modelName + "') — " + ex.Message);
                return null;
            }

            // Persistence hardening — our peds should stay until the callout ends.
            HardenPedPersistence(ped);

            // Map blip. The caller gets a larger cyan blip labelled
            // "CALLER (WITNESS)"; every other ped gets a small yellow blip.
            global::Rage.Blip blip = null;
            try
            {
                // If AttachBlip throws, blip stays null and is not added to result.Blips; the ped
                // is still kept.
                blip = ped.AttachBlip();
                if (isCaller)
                {
                    blip.Color = System.Drawing.Color.Cyan;
                    blip.Scale = 1.05f;
                    // Set the blip sprite, then override the hover name via
                    // BEGIN_TEXT_COMMAND_SET_BLIP_NAME. Failures here are ignored.
                    try
                    {
                        // Failure of the sprite or name natives leaves the cyan colour and scale
                        // already set.
                        global::Rage.Native.NativeFunction.Natives.SET_BLIP_SPRITE(blip, 280);
                        global::Rage.Native.NativeFunction.Natives.BEGIN_TEXT_COMMAND_SET_BLIP_NAME("STRING");
                        global::Rage.Native.NativeFunction.Natives.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME("CALLER (WITNESS)");
                        global::Rage.Native.NativeFunction.Natives.END_TEXT_COMMAND_SET_BLIP_NAME(blip);
                    }
                    catch { }
                }
                else
                {
                    blip.Color = System.Drawing.Color.Yellow;
                    blip.Scale = 0.8f;
                }
            }
            catch (Exception bex) { Log.Warn("WorldBuilder: blip attach threw — " + bex.Message); }

            // Cast identity register — hidden_truth, escalation tags and
            // summary are recorded for every cast ped.
            try
            {
                // Keyed by the ped handle, so later dialogue lookups need the same handle. A
                // failed register is logged and the ped stays in the scene.
                EltaRen.Integration.CalloutCastTracker.Register(
                    ped.Handle.Value,
                    calloutId,
                    GuessScenarioName(plan, calloutId),
                    spec.role,
                    spec.hidden_truth,
                    spec.behavior_hint,
                    spec.speech_style,
                    spec.escalation_trigger,
                    spec.escalation_reason);
            }
            catch (Exception cex) { Log.Warn("WorldBuilder: CalloutCastTracker.Register threw — " + cex.Message); }

            // Behavior + tasks: callers get the "report information" treatment,
            // subjects / suspects get whatever posture the LLM chose.
            if (isCaller)
            {
                // Callers never get PedBehaviorAssigner or scenario_anim, even when the spec sets
                // them.
                ApplyCallerWaveBehavior(ped);
            }
            else
            {
                // Native task dispatch FIRST — sets AI to an actual action (drink, smoke, idle).
                try { PedBehaviorAssigner.Apply(ped, spec, plan); }
                catch (Exception sex) { Log.Warn("WorldBuilder: PedBehaviorAssigner.Apply threw — " + sex.Message); }

                // Explicit scenario_anim runs AFTER the task assignment.
                if (!string.IsNullOrWhiteSpace(spec.scenario_anim))
                {
                    // This runs second so the named animation replaces whatever the assigner
                    // started.
                    try { ApplyScenarioAnim(ped, spec.scenario_anim.Trim()); }
                    catch (Exception asex) { Log.Warn("WorldBuilder: scenario_anim override threw — " + asex.Message); }
                }
            }

            // Peds must stand off the road, not in the middle of it.
            EnforcePedOffRoad(ped);

            // A caller is added to both Peds and CallerPeds.
            result.Peds.Add(ped);
            if (isCaller) result.CallerPeds.Add(ped);
            if (blip != null) result.Blips.Add(blip);

            Log.Info(string.Format(
                "WorldBuilder: spawned '{0}' as role='{1}' handle=0x{2:X}{3}{4}.",
                modelName, spec.role, ped.Handle.Value,
                isCaller ? " [CALLER, offset, waving]" : "",
                string.IsNullOrWhiteSpace(spec.scenario_anim) ? "" : " [anim=" + spec.scenario_anim + "]"));
            return ped;
        }

        /// <summary>Caller ped: holds its spot and waves in a loop so the officer sees who called.</summary>
        private static void ApplyCallerWaveBehavior(global::Rage.Ped ped)
        {
            try
            {
                if (ped == null || !ped.Exists()) return;
                ped.Tasks.Clear();
                ped.BlockPermanentEvents = true;
                new global::Rage.AnimationDictionary("friends@frj@ig_1").LoadAndWait();
                global::Rage.Native.NativeFunction.Natives.TASK_PLAY_ANIM(ped, "friends@frj@ig_1", "wave_a", 4f, -4f, -1, 1, 0f, false, false, false);
                global::Rage.Native.NativeFunction.Natives.SET_PED_KEEP_TASK(ped, true);
            }
            catch (Exception ex) { Log.Warn("WorldBuilder.ApplyCallerWaveBehavior threw — " + ex.Message); }
        }

        /// <summary>
        /// Moves a ped that stands on or near a road off to the side:
        ///   - skip peds that don't exist or sit in a vehicle
        ///   - get nearest road node at the ped pos (within 10m)
        ///   - if ped is within 7m of the node: probe ~10m to either side,
        ///     perpendicular to the road heading
        ///   - snap to sidewalk or shoulder and take the side farther from the node
        ///   - if neither side snaps, push toward the side the ped is already on
        /// </summary>
        private static void EnforcePedOffRoad(global::Rage.Ped ped)
        {
            if (ped == null) return;
            try { if (!ped.Exists()) return; } catch { return; }
            // If the vehicle check throws, the ped is still treated as on foot.
            try { if (ped.IsInAnyVehicle(false)) return; } catch { }

            global::Rage.Vector3 pos, nodePos;
            float nodeHeading;
            try
            {
                pos = ped.Position;
                // The 10m search radius fits the 7m cut-off below; with no node in 10m there is
                // nothing to move.
                if (!global::Rage.Native.NativeFunction.Natives.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING<bool>(
                        pos.X, pos.Y, pos.Z, out nodePos, out nodeHeading, 1, 10.0f, 0))
                {
                    return;   // no road nearby — peds is safe (indoor/parking lot/rural)
                }
                float nodeDist = global::Rage.Vector3.Distance(pos, nodePos);
                // Peds more than 7m from the node are left where they are.
                if (nodeDist > 7.0f) return;  // ped clearly off-road

                // Two candidate sides — either perpendicular to road heading. The game heading
                // (0 = +Y) read as a math angle (0 = +X) points sideways to the road.
                double rad = nodeHeading * Math.PI / 180.0;
                global::Rage.Vector3 sideDir = new global::Rage.Vector3(
                    (float)Math.Cos(rad),
                    (float)Math.Sin(rad),
                    0f);
                global::Rage.Vector3 rawEnd = new global::Rage.Vector3(
                    nodePos.X + sideDir.X * 10f,   // side A
                    nodePos.Y + sideDir.Y * 10f,
                    pos.Z);
                global::Rage.Vector3 rawStart = new global::Rage.Vector3(
                    nodePos.X - sideDir.X * 10f,   // side B: opposite side of the road
                    nodePos.Y - sideDir.Y * 10f,
                    pos.Z);

                // Try both sides and pick whichever is farther from the road node (more off-road).
                global::Rage.Vector3 sideApos = SpawnLocationFinder.SnapToSidewalkOrShoulder(rawEnd);
                global::Rage.Vector3 sideBpos = SpawnLocationFinder.SnapToSidewalkOrShoulder(rawStart);

                global::Rage.Vector3 target;
                // Zero is the snap failure value, so a real snap at the world origin would be read
                // as a miss.
                if (sideApos != global::Rage.Vector3.Zero && sideBpos != global::Rage.Vector3.Zero)
                {
                    float dA = global::Rage.Vector3.Distance(sideApos, nodePos);
                    float dB = global::Rage.Vector3.Distance(sideBpos, nodePos);
                    // On a tie, side B wins.
                    target = dA > dB ? sideApos : sideBpos; // farthest = most off-road
                }
                else if (sideApos != global::Rage.Vector3.Zero) target = sideApos;
                else if (sideBpos != global::Rage.Vector3.Zero) target = sideBpos;
                else
                {
                    // No sidewalk found either side — push peds toward whichever
                    // side they're already closer to.
                    global::Rage.Vector3 d = new global::Rage.Vector3(
                        pos.X - nodePos.X, pos.Y - nodePos.Y, 0f);
                    // A dot product of the ped's offset with sideDir, where ≥0 means side A. A ped
                    // exactly on the node goes to side A.
                    bool onRight = (d.X * sideDir.X + d.Y * sideDir.Y) >= 0f;
                    // The raw unsnapped point, 10m from the node, is used; it may not be walkable.
                    target = onRight ? rawEnd : rawStart;
                    Log.Warn(string.Format(
                        "WorldBuilder.EnforcePedOffRoad: ped 0x{0:X} no sidewalk on either side — brute push to shoulder.",
                        ped.Handle.Value));
                }

                // Only X and Y are taken from the target; the ped's old height is kept, even when
                // the snap found a different Z.
                try { ped.Position = new global::Rage.Vector3(target.X, target.Y, pos.Z); } catch { }
                // This is logged even if the position set above failed.
                Log.Info(string.Format(
                    "WorldBuilder.EnforcePedOffRoad: pushed ped 0x{0:X} off road (was {1:F1}m from node, both-side probe).",
                    ped.Handle.Value, nodeDist));
            }
            catch (Exception ex)
            {
                Log.Warn("WorldBuilder.EnforcePedOffRoad threw — " + ex.Message);
            }
        }
    }
}
