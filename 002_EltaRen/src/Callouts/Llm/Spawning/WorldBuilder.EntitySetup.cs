using System;
using System.Linq;
using EltaRen.Core;
using EltaRen.Integration;
using Rage;
using Rage.Native;

namespace EltaRen.Callouts.Llm.Spawning
{
    internal static partial class WorldBuilder
    {
        private static void ApplySlumpedDriverBehavior(Rage.Ped ped)
        {
            // Null or deleted peds are skipped. Exists() itself can throw on a stale handle, so
            // that is treated as gone too.
            if (ped == null) { return; }
            try { if (!ped.Exists()) { return; } } catch { return; }

            // Block flee/combat reactions to ambient events.
            try { ped.BlockPermanentEvents = true; } catch { }

            // The driver can still be pulled from the seat even though ambient reactions are
            // blocked above.
            try { NativeFunction.Natives.SET_PED_CAN_BE_DRAGGED_OUT(ped, true); } catch { }
            try { NativeFunction.Natives.SET_PED_CAN_BE_KNOCKED_OFF_VEHICLE(ped, 0); } catch { }
            // Ragdoll is disabled so a bump or collision does not knock the ped out of the slumped
            // loop.
            try { NativeFunction.Natives.SET_PED_CAN_RAGDOLL(ped, false); } catch { }

            // Keep the task once it is assigned, so the slumped loop set below is not dropped when
            // the ped would otherwise fall back to default behaviour.
            try { NativeFunction.Natives.SET_PED_KEEP_TASK(ped, true); } catch { }

            // Try each slumped / unresponsive idle in turn; the first one that
            // loads and plays wins. Failures are caught silently.
            (string Dict, string Name)[] candidates = new[]
            {
                ("missheist_jewel", "jh_int_outro_loop_k"),
                ("anim@safehouse@drinking_lo", "drunk_idle_loop"),
                ("anim@heists@biolab@finale@pickup_hostage", "hostage_loop"),
                ("random@drunk_driver_1", "drunk_loop"),
            };
            bool played = false;
            // Candidates are tried in order, so earlier entries are preferred. The loop stops at
            // the first clip that is started without throwing.
            foreach ((string dictName, string clipName) in candidates)
            {
                try
                {
                    Rage.AnimationDictionary dict = new Rage.AnimationDictionary(dictName);
                    if (!dict.IsLoaded)
                    {
                        // If a dictionary fails to load, move on to the next candidate rather than
                        // playing a clip that is not in memory.
                        try { dict.LoadAndWait(); } catch { continue; }
                    }
                    NativeFunction.Natives.TASK_PLAY_ANIM(
                        ped,
                        dictName,
                        clipName,
                        4f,    // blendInSpeed
                        -4f,   // blendOutSpeed
                        -1,    // duration_ms: -1 = until another task overrides
                        1,     // flags: 1 = looping
                        0f,    // playbackRate
                        false, // lockX
                        false, // lockY
                        false);// lockZ
                    Log.Info($"WorldBuilder.ApplySlumpedDriverBehavior: anim '{dictName}/{clipName}' playing.");
                    played = true;
                    break;
                }
                catch { continue; }
            }
            // When no candidate plays, nothing else is applied. The ped keeps the flags set above
            // and whatever task it already had.
            if (!played)
            {
                Log.Info($"WorldBuilder.ApplySlumpedDriverBehavior: no slumped anim loaded — relying on cleared tasks.");
            }
        }

        /// <summary>
        /// Produce a non-drivable / damaged vehicle when the mission's
        /// <c>scenario_type</c> references a breakdown context. The
        /// "scenario_type" string is free-form; we look for the
        /// substrings that name a breakdown. When matched, we drop the
        /// engine health, make the vehicle undriveable (so the player can't drive
        /// off and the suspect can't escape in it), and open the hood.
        /// </summary>
        private static bool ApplyVehicleConditionFromScenarioType(Rage.Vehicle veh, string scenarioType)
        {
            if (veh == null) { return false; }
            try { if (!veh.Exists()) { return false; } } catch { return false; }

            // A null scenario_type becomes an empty string, so no substring matches and the
            // vehicle is left untouched. Lower-casing means "Broken_Down" and "STALLED" match too.
            string st = (scenarioType ?? "").ToLowerInvariant();
            bool broken =
                st.Contains("broken_down") ||
                st.Contains("brokendown") ||
                st.Contains("stalled") ||
                st.Contains("engine_failure") ||
                st.Contains("flat_tire") ||
                st.Contains("overheating");
            // Only breakdown scenarios change the vehicle. The false return tells the caller
            // nothing was applied.
            if (!broken) { return false; }

            // Drop engine health below zero so the engine is disabled.
            try { veh.EngineHealth = -200f; } catch { }

            // Keep the body health high enough that the vehicle is not
            // treated as destroyed; the natives below make it undriveable.
            try { ((Rage.Entity)veh).Health = 800; } catch { }

            // Engine off, undriveable, needs hotwiring.
            try { veh.IsEngineOn = false; } catch { }
            // Undriveable plus a forced hotwire keeps the vehicle immobile even where a negative
            // engine health on its own is not enough.
            try { NativeFunction.Natives.SET_VEHICLE_UNDRIVEABLE(veh, true); } catch { }
            try { NativeFunction.Natives.SET_VEHICLE_NEEDS_TO_BE_HOTWIRED(veh, true); } catch { }

            // Hood up (door 4).
            try { NativeFunction.Natives.SET_VEHICLE_DOOR_OPEN(veh, 4, false, false); } catch { }
            // This line is reached only after a match, so the log always reports a condition that
            // was attempted. Each setter above may still have failed silently.
            Log.Info($"WorldBuilder: applied broken-down condition to '{veh.Model.Name}' (scenario_type='{scenarioType}') — engine disabled.");
            return true;
        }

        /// <summary>
        /// Re-assert core persistence and behaviour flags on a ped in
        /// case an intermediate native (animation, vehicle drag, etc.) cleared
        /// them.
        /// </summary>
        private static void HardenPedPersistence(Rage.Ped ped)
        {
            if (ped == null) { return; }
            try { if (!ped.Exists()) { return; } } catch { return; }
            // The outer catch only logs, so callers never see an exception from hardening. The
            // method is intended to be safe to call repeatedly after any native that might reset
            // these flags.
            try
            {
                // Engine persistence flag (so the engine doesn't clean up the ped).
                ped.IsPersistent = true;

                // Ped config flags applied to every spawned callout ped.
                foreach (int flag in new int[] { 32, 166, 208, 263, 281 })
                {
                    // Each flag is set in its own try, so one failing flag does not stop the
                    // remaining ones from being applied.
                    try { NativeFunction.Natives.SET_PED_CONFIG_FLAG(ped, flag, true); } catch { }
                }

                // Ped-side flee attributes flag = 0 (no flee behavior triggers).
                try { NativeFunction.Natives.SET_PED_FLEE_ATTRIBUTES(ped, 0, false); } catch { }

                // Ped combat attribute 46.
                try { NativeFunction.Natives.SET_PED_COMBAT_ATTRIBUTES(ped, 46, true); } catch { }
            }
            catch (Exception ex)
            {
                Log.Warn($"WorldBuilder.HardenPedPersistence threw — {ex.Message}");
            }
        }

        /// <summary>
        /// Same idea as <see cref="HardenPedPersistence"/>, applied to
        /// vehicles. Re-asserts persistence and ensures door-lock / hotwire
        /// invariants hold after potential intermediate vehicle setters.
        /// </summary>
        private static void HardenVehiclePersistence(Rage.Vehicle veh)
        {
            if (veh == null) { return; }
            try { if (!veh.Exists()) { return; } } catch { return; }
            try
            {
                // Persistence is set first, so that even if the lock or hotwire natives throw, the
                // vehicle is still not cleaned up.
                veh.IsPersistent = true;
                // SET_VEHICLE_DOORS_LOCKED with mode 2 = locked.
                try { NativeFunction.Natives.SET_VEHICLE_DOORS_LOCKED(veh, 2 /* locked */); } catch { }
                try { NativeFunction.Natives.SET_VEHICLE_NEEDS_TO_BE_HOTWIRED(veh, true); } catch { }
            }
            catch (Exception ex)
            {
                Log.Warn($"WorldBuilder.HardenVehiclePersistence threw — {ex.Message}");
            }
        }

        /// <summary>
        /// Spawn one NPC from a <see cref="PedSpec"/> at the given slot,
        /// harden it, register it with the cast tracker and add it to the
        /// result. Failure yields null — caller skips silently.
        /// </summary>
        private static Rage.Ped SpawnPedRaw(PedSpec spec, Rage.Vector3 slot, ScenarioPlan plan, string calloutId, WorldBuildResult result)
        {
            // The model choice depends only on the spec's category and gender. A name that fails
            // to load is caught below and yields null.
            string modelName = PedModelCategoryRegistry.Pick(spec.model_category, spec.gender);
            Model model;
            Rage.Ped ped;
            try
            {
                model = new Rage.Model(modelName);
                model.LoadAndWait();
            }
            catch (Exception ex)
            {
                Log.Warn($"WorldBuilder.SpawnPedRaw: model '{modelName}' failed — {ex.Message}");
                return null;
            }
            try
            {
                ped = new Rage.Ped(model, slot, 0f);
                // A ped that did not materialise is not hardened, registered or added to the
                // result.
                if (!ped.Exists()) { return null; }

                // First-pass hardening at construction.
                HardenPedPersistence(ped);
            }
            catch (Exception ex)
            {
                Log.Warn($"WorldBuilder.SpawnPedRaw: construct threw — {ex.Message}");
                return null;
            }

            // Register the ped's role and hidden details with the cast tracker.
            try
            {
                // The native handle value is the key into the cast tracker. A tracker failure is
                // logged but the ped is still returned and added to the result, so it stays in the
                // scene without role data.
                CalloutCastTracker.Register(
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
            catch (Exception ex)
            {
                Log.Warn($"WorldBuilder.SpawnPedRaw: CalloutCastTracker threw — {ex.Message}");
            }

            // Only peds that were constructed and exist reach this point, so the result list never
            // contains null entries from this method.
            result.Peds.Add(ped);
            return ped;
        }

        /// <summary>Scenario label for the cast tracker: display name, else type, else summary, else the callout id.</summary>
        private static string GuessScenarioName(ScenarioPlan plan, string calloutId) =>
            new[] { plan?.scenario_display_name, plan?.scenario_type, plan?.scenario_summary }
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? calloutId;
    }
}
