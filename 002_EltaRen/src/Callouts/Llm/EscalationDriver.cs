using System;
using LSPD_First_Response.Mod.API;
using EltaRen.Core;
using EltaRen.Integration;
using Rage;
using Rage.Native;
using Log = EltaRen.Core.Log;

namespace EltaRen.Callouts.Llm
{
    /// <summary>
    /// Polling tick that watches LLM-backed peds for escalation conditions and fires the
    /// native follow-up behaviour as a reaction to player distance.
    ///
    /// Called once per main-loop tick. For each ped in the per-callout world that has an
    /// unfired escalation entry in <see cref="CalloutCastTracker"/>, measure distance to the
    /// local player and trigger the behaviour appropriate to the ped's <c>escalation_trigger</c>
    /// when the threshold is met.
    ///
    /// Escalation effects:
    ///   - <b>flee_on_foot</b>:  registered as an LSPDFR pursuit; falls back to
    ///                           <c>TASK_SMART_FLEE_PED(ped, player, 200.0)</c>.
    ///   - <b>flee_in_vehicle</b>: unlocks the ped's current or last vehicle and starts a pursuit;
    ///                           falls back to a drive-wander task, or <c>ReactAndFlee</c> with no vehicle.
    ///   - <b>draw_weapon</b>:   <c>GIVE_WEAPON_TO_PED(ped, pistol, 60, true, true)</c> +
    ///                           <c>TASK_AIM_GUN_AT_ENTITY(ped, player, -1, false)</c>.
    ///
    /// Triggers that the player hasn't earned yet are left queued; they are re-evaluated next
    /// tick so the escalation fires only once the player grows close enough.
    /// </summary>
    internal static class EscalationDriver
    {
        // Distance thresholds — set so the player still has time to react but the effect reads as causal.
        private const float FleeOnFootDistance = 10f;     // metres
        /// <summary>
        /// The vehicle threshold is the widest of the three, so a driver reacts before the player
        /// is beside the car; at 18 m the player is still almost twice the on-foot distance away.
        /// </summary>
        private const float FleeInVehicleDistance = 18f;  // metres — gives space to arrive
        /// <summary>
        /// At 6 m a weapon ped stays passive through the ranges where fleeing peds would already
        /// have reacted.
        /// </summary>
        private const float DrawWeaponDistance = 6f;      // metres — aggressor gets closer to draw

        private static readonly uint PistolHash = Rage.Native.NativeFunction.Natives.GET_HASH_KEY<uint>("WEAPON_PISTOL");

        /// <summary>
        /// Called once per main-loop tick. <paramref name="world"/> may be null if the callout
        /// ended before escalation logic ran; the tick then does nothing.
        /// </summary>
        public static void Tick(Spawning.WorldBuildResult world)
        {
            if (world == null) return;

            // Nothing to do with no peds — skip the player distance look-up.
            if (world.Peds == null || world.Peds.Count == 0) return;

            Ped player;
            // Every access to the player or a ped is wrapped because a game entity can become
            // invalid between ticks; any failure just skips this tick or this ped.
            try { player = Game.LocalPlayer?.Character; }
            catch { return; }
            if (player == null) return;
            try { if (!player.Exists()) return; } catch { return; }

            Vector3 playerPos;
            // The player position is read once per tick and reused for every ped in the loop.
            try { playerPos = player.Position; }
            catch { return; }

            foreach (var ped in world.Peds)
            {
                if (ped == null) continue;
                try { if (!ped.Exists()) continue; } catch { continue; }

                CalloutCastEntry entry;
                // Handle lookups that throw only drop this ped; the rest of the loop still runs.
                try { entry = CalloutCastTracker.LookupForHandle(ped.Handle.Value); }
                catch { continue; }
                if (entry == null || entry.EscalationFired) continue;

                // A null trigger is read as comply, and case and surrounding spaces are ignored,
                // so " Flee_On_Foot " matches the flee_on_foot case.
                var trigger = (entry.EscalationTrigger ?? "comply").Trim().ToLowerInvariant();
                // Peds with no escalation are skipped before the distance is measured, so they
                // cost no native distance query.
                if (trigger == "" || trigger == "comply") continue;    // nothing to escalate to

                float dist;
                try { dist = ped.DistanceTo(playerPos); }
                catch { continue; }

                switch (trigger)
                {
                    case "flee_on_foot":
                        // Using continue rather than break leaves EscalationFired false, so an
                        // out-of-range ped is checked again on the next tick; only reaching the
                        // threshold marks the entry fired.
                        if (dist > FleeOnFootDistance) continue;
                        FireFleeOnFoot(ped, player);
                        // Set after the Fire call returns and regardless of whether its native
                        // calls succeeded, so a failed escalation is never retried.
                        entry.EscalationFired = true;
                        Log.Info($"EscalationDriver: ped 0x{ped.Handle.Value:X} fled on foot — '{entry.EscalationReason}'.");
                        break;

                    case "flee_in_vehicle":
                        if (dist > FleeInVehicleDistance) continue;
                        FireFleeInVehicle(ped);
                        entry.EscalationFired = true;
                        Log.Info($"EscalationDriver: ped 0x{ped.Handle.Value:X} fled in vehicle — '{entry.EscalationReason}'.");
                        break;

                    case "draw_weapon":
                        if (dist > DrawWeaponDistance) continue;
                        FireDrawWeapon(ped, player);
                        entry.EscalationFired = true;
                        Log.Info($"EscalationDriver: ped 0x{ped.Handle.Value:X} drew weapon — '{entry.EscalationReason}'.");
                        break;

                    // An unrecognised trigger is treated as permanently handled, so it logs one
                    // warning per ped instead of one per tick.
                    default:
                        Log.Warn($"EscalationDriver: unknown trigger '{trigger}' on ped 0x{ped.Handle.Value:X} — ignoring.");
                        // Mark fired so we don't re-evaluate every tick.
                        entry.EscalationFired = true;
                        break;
                }
            }
        }

        // ----------------------------------------------------------------------
        // Native calls
        // ----------------------------------------------------------------------

        /// <summary>
        /// Run-from-player. First tries to register the ped as an LSPDFR pursuit; if that fails,
        /// uses the TASK_SMART_FLEE_PED native so the ped navigates around obstacles, and falls
        /// back to <c>ReactAndFlee</c> if the native throws.
        /// </summary>
        private static void FireFleeOnFoot(Ped ped, Ped player)
        {
            // Clear any in-flight behaviours the LLM task may still hold (talking, speech).
            try { ped.Tasks.Clear(); } catch { }
            // Permanent events are unblocked so the ped responds to the world again once the flee
            // starts.
            try { ped.BlockPermanentEvents = false; } catch { }

            // TASK_SMART_FLEE_PED(Ped ped, Ped fleeTarget, float fleeDistance, int time, bool forceAbort, bool runAway)
            //   time = -1 (for ever), forceAbort = false, runAway = false.
            // 200.0f ≈ flee distance before the ped considers the threat cleared.
            //
            // FIRST TRY: register as an LSPDFR pursuit so LSPDFR manages the fleeing ped,
            // with backup and tactics enabled.
            if (TryStartLspdfrPursuit(ped)) return;

            // FALLBACK: if the pursuit couldn't be registered, use the raw native fleeing task.
            try
            {
                // The 200.0f is the flee distance and -1 is the time, the first two values
                // described in the parameter comment above.
                Rage.Native.NativeFunction.Natives.TASK_SMART_FLEE_PED(ped, player, 200.0f, -1, false, false);
            }
            catch (Exception ex)
            {
                Log.Warn($"EscalationDriver.FireFleeOnFoot: native threw — {ex.Message}");
                // The RPH ReactAndFlee task is tried only when the native throws, and its own
                // failure is silently ignored.
                try { ped.Tasks.ReactAndFlee(player); } catch { }
            }
        }

        /// <summary>
        /// Ped flees in its current (or last) vehicle. If there's no such vehicle, the ped reacts
        /// and flees from the player instead. Otherwise the vehicle is unlocked, its engine started,
        /// and the ped is registered as an LSPDFR pursuit, or set to drive-wander as a fallback.
        /// </summary>
        private static void FireFleeInVehicle(Ped ped)
        {
            // Wipe prior tasks; the ped may be mid-stop with the player.
            try { ped.Tasks.Clear(); } catch { }
            try { ped.BlockPermanentEvents = false; } catch { }

            // Find a vehicle we can commandeer — try ped's current vehicle first, then the last one.
            Vehicle target = null;
            try { target = ped.CurrentVehicle; } catch { }
            // LastVehicle is only consulted when the ped is not currently in a vehicle.
            if (target == null)
            {
                try { target = ped.LastVehicle; } catch { }
            }

            // A stale vehicle reference is treated the same as having no vehicle at all.
            if (target == null || !TryExists(target))
            {
                Log.Warn("EscalationDriver.FireFleeInVehicle: no vehicle — falling back to foot flee.");
                // This reads the local player directly because, unlike the on-foot path, no player
                // is passed in here.
                try { ped.Tasks.ReactAndFlee(Game.LocalPlayer.Character); } catch { }
                return;
            }

            // Make sure the vehicle can be used: no hotwiring needed, doors unlocked.
            try { Rage.Native.NativeFunction.Natives.SET_VEHICLE_NEEDS_TO_BE_HOTWIRED(target, false); } catch { }
            // Zero for the lock state is passed so the ped can board without being blocked by
            // locked doors.
            try { Rage.Native.NativeFunction.Natives.SET_VEHICLE_DOORS_LOCKED(target, 0); } catch { }

            // The engine is started before the pursuit or wander task runs, so the car can move
            // off as soon as the task begins.
            try { target.IsEngineOn = true; } catch { }

            // TASK_VEHICLE_DRIVE_WANDER(ped, vehicle, speed, drivingStyle). 27f ≈ 97 km/h,
            // driving style 564.
            //
            // FIRST TRY: register as an LSPDFR pursuit. Standard LSPDFR tactics then take over
            // and backup units can join.
            if (TryStartLspdfrPursuit(ped)) return;

            // FALLBACK: raw drive-wander.
            try { Rage.Native.NativeFunction.Natives.TASK_VEHICLE_DRIVE_WANDER(ped, target, 27.0f, 564); }
            catch (Exception ex) { Log.Warn($"EscalationDriver.FireFleeInVehicle: drive_wander threw — {ex.Message}"); }
        }

        /// <summary>
        /// Register the ped as an LSPDFR pursuit. Reuses the active pursuit or creates one via
        /// Functions.CreatePursuit, adds the ped to it via Functions.AddPedToPursuit, and enables
        /// tactics + backup.
        ///
        /// Returns true if the pursuit was registered; false if we couldn't and should fall back
        /// to the raw native task. Safe to call at any point — no throw leaks out.
        /// </summary>
        private static bool TryStartLspdfrPursuit(Rage.Ped ped)
        {
            if (ped == null) return false;
            try { if (!ped.Exists()) return false; } catch { return false; }

            // Ensure LSPDFR continues to manage the ped even after callout end.
            try { ped.BlockPermanentEvents = false; } catch { }

            // Native SET_BLOCKING_OF_NON_TEMPORARY_EVENTS(ped, false), called through Natives.
            try { Rage.Native.NativeFunction.Natives.SET_BLOCKING_OF_NON_TEMPORARY_EVENTS(ped, false); } catch { }

            // SET_PED_FLEE_ATTRIBUTES(ped, 0, false) — clears the ped's flee attributes so the
            // pursuit AI decides how the ped escapes.
            try { Rage.Native.NativeFunction.Natives.SET_PED_FLEE_ATTRIBUTES(ped, 0, false); } catch { }

            try
            {
                LHandle pursuit = null;
                // A throw from GetActivePursuit is handled like no active pursuit, so a new one is
                // created.
                try { pursuit = LSPD_First_Response.Mod.API.Functions.GetActivePursuit(); }
                catch { /* ignore — not all builds return null cleanly */ }

                if (pursuit == null)
                {
                    // CreatePursuit is deliberately left outside a narrow try; a throw here
                    // reaches the outer catch and returns false.
                    pursuit = LSPD_First_Response.Mod.API.Functions.CreatePursuit();
                    if (pursuit == null)
                    {
                        Log.Warn("EscalationDriver: CreatePursuit returned null — falling back to raw task.");
                        return false;
                    }
                    Log.Info("EscalationDriver: created new LSPDFR pursuit.");
                }

                // Everything before this point is only a pre-flight: if AddPedToPursuit throws,
                // the catch returns false and the caller runs its raw native fallback on a ped
                // that was never added.
                LSPD_First_Response.Mod.API.Functions.AddPedToPursuit(pursuit, ped);

                // IsCalledIn goes true FIRST, then cops-can-join and tactics, and finally the
                // pursuit is made active for the player.
                try { LSPD_First_Response.Mod.API.Functions.SetPursuitAsCalledIn(pursuit, true); } catch { }
                try { LSPD_First_Response.Mod.API.Functions.SetPursuitCopsCanJoin(pursuit, true); } catch { }
                try { LSPD_First_Response.Mod.API.Functions.SetPursuitTacticsEnabled(pursuit, true); } catch { }
                // This call and AddPedToPursuit are not individually guarded, so a throw from
                // either means the method returns false and the fallback task runs as well.
                LSPD_First_Response.Mod.API.Functions.SetPursuitIsActiveForPlayer(pursuit, true);

                Log.Info($"EscalationDriver: added ped 0x{ped.Handle.Value:X} to ACTIVE called-in pursuit (backup + tactics ON).");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn($"EscalationDriver.TryStartLspdfrPursuit threw — {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Ped draws a weapon. We call
        /// <c>GIVE_WEAPON_TO_PED(ped, pistol, 60, true, true)</c> then
        /// <c>TASK_AIM_GUN_AT_ENTITY(ped, player, -1, false)</c>. Failing either throws; we swallow
        /// so the callout still runs.
        /// </summary>
        private static void FireDrawWeapon(Ped ped, Ped player)
        {
            // Clearing tasks first stops any earlier behaviour from overriding the aim task below.
            try { ped.Tasks.Clear(); } catch { }
            try { ped.BlockPermanentEvents = false; } catch { }

            try
            {
                // 60 rounds so "drawing" doesn't mean the ped is empty mid-threat. The last two
                // flags hide-in-hand = true and equip-now = true so the weapon appears in hand
                // without waiting for the task to run.
                Rage.Native.NativeFunction.Natives.GIVE_WEAPON_TO_PED(ped, PistolHash, 60, true, true);
            }
            catch (Exception ex)
            {
                Log.Warn($"EscalationDriver.FireDrawWeapon: give weapon threw — {ex.Message}");
            }

            // TASK_AIM_GUN_AT_ENTITY: the ped turns toward the player with the gun raised and
            // holds it indefinitely.
            try
            {
                Rage.Native.NativeFunction.Natives.TASK_AIM_GUN_AT_ENTITY(ped, player, -1, false);
            }
            catch (Exception ex)
            {
                Log.Warn($"EscalationDriver.FireDrawWeapon: aim threw — {ex.Message}");
                // The RPH aim task, also held indefinitely with -1, is used only when the native
                // aim call throws.
                try { ped.Tasks.AimWeaponAt(player, -1); } catch { }   // last-ditch RPH fallback
            }
        }

        private static bool TryExists(Entity e)
        {
            // A null entity or one that throws on Exists() both count as not existing.
            try { return e != null && e.Exists(); } catch { return false; }
        }
    }
}
