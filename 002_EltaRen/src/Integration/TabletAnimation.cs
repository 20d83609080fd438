using System;
using Rage;
using Rage.Native;
using EltaRen.Core;

namespace EltaRen.Integration
{
    // =========================================================================
    //  TabletAnimation
    // =========================================================================
    //
    //  Plays the tablet-hold animation on the local player.
    //
    //    - Play only the base animation (looped, upper body only).
    //    - Prop is not spawned (SpawnProp const below).
    //    - Stop runs STOP_ANIM_TASK, clears secondary tasks and, when the
    //      player is on foot, not sprinting and not ragdolled, all tasks.
    //    - Watchdog polls every 500 ms; if the player enters a vehicle,
    //      starts sprinting, ragdolls, or dies, we force-stop.
    // =========================================================================
    internal static class TabletAnimation
    {
        // ---------------------------------------------------------------
        //  Constants
        // ---------------------------------------------------------------
        private const string AnimDict  = "amb@code_human_in_bus_passenger_idles@female@tablet@base";
        private const string AnimName  = "base";

        // Tablet prop, disabled.
        private const string PropModel = "prop_cs_tablet";
        private const bool   SpawnProp = false;
        /// <summary>
        /// Bone id for the prop attachment; used only if SpawnProp is turned on.
        /// </summary>
        private const int    AttachBone = 28422;

        // Prop offset/rotator (unused while SpawnProp=false)
        private static readonly Rage.Vector3  PropOffset  = new Rage.Vector3(-0.05f, 0f, 0f);
        private static readonly Rage.Rotator  PropRotator = new Rage.Rotator(0f, -90f, 0f);

        // ---------------------------------------------------------------
        //  State
        // ---------------------------------------------------------------
        private static Rage.Object _propInstance;
        private static Rage.GameFiber _watchdog;
        /// <summary>
        /// volatile because Start/Stop and the fibers read and write it from separate GameFibers.
        /// </summary>
        private static volatile bool _active;

        public static bool IsActive => _active;

        // ---------------------------------------------------------------
        //  Entry points
        // ---------------------------------------------------------------
        public static void Start()
        {
            // _active is set before the fiber runs, so a second Start in the meantime is ignored
            // rather than playing twice.
            if (_active) return;
            _active = true;
            try
            {
                Rage.GameFiber.StartNew(StartImpl, "EltaRen.TabletAnimation.Start");
            }
            catch (Exception ex)
            {
                Log.Warn("TabletAnimation.Start dispatch failed — " + ex.Message);
                // Only dispatch failure resets here; failures inside StartImpl reset _active
                // themselves.
                _active = false;
            }
        }

        public static void Stop()
        {
            if (!_active) return;
            // Cleared at once so the watchdog loop and a repeated Stop both see the inactive
            // state.
            _active = false;
            try
            {
                Rage.GameFiber.StartNew(StopImpl, "EltaRen.TabletAnimation.Stop");
            }
            catch (Exception ex)
            {
                Log.Warn("TabletAnimation.Stop dispatch failed — " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        //  Start implementation (runs on its own GameFiber)
        // ---------------------------------------------------------------
        private static void StartImpl()
        {
            try
            {
                Rage.Ped player = Rage.Game.LocalPlayer?.Character;
                if (player == null)
                {
                    _active = false;
                    return;
                }
                // Exists() can throw for a stale handle; treat that the same as a missing player.
                try { if (!player.Exists()) { _active = false; return; } }
                catch { _active = false; return; }

                // Load dictionary
                var dict = new Rage.AnimationDictionary(AnimDict);
                if (!dict.IsLoaded)
                {
                    // LoadAndWait yields the fiber, which is why the start work runs on its own
                    // GameFiber.
                    dict.LoadAndWait();
                    if (!dict.IsLoaded)
                    {
                        Log.Warn("TabletAnimation: animation dictionary failed to load — aborting.");
                        _active = false;
                        return;
                    }
                }

                // Stop may have run while the dictionary was loading; do not play in that case.
                if (!_active) return;

                // PRIMARY: play the animation ONLY. No secondary/priority/clipset
                //  calls here — anything else can stack a conflicting layer.
                player.Tasks.PlayAnimation(dict, AnimName, 8.0f,
                    Rage.AnimationFlags.Loop | Rage.AnimationFlags.UpperBodyOnly);

                // Reached only after PlayAnimation returns, before the watchdog starts.
                Log.Info("TabletAnimation: started (anim only, prop disabled).");

                // Watchdog auto-aborts on vehicle entry, sprint, ragdoll,
                //  or player death.
                StartWatchdog();
            }
            catch (Exception ex)
            {
                Log.Warn("TabletAnimation.StartImpl threw — " + ex.Message);
                _active = false;
                // A prop may exist only if SpawnProp is on; cleanup is a no-op when _propInstance
                // is null.
                CleanupProp();
            }
        }

        // ---------------------------------------------------------------
        //  Stop implementation — multi-layer clip clear + cleanup
        // ---------------------------------------------------------------
        private static void StopImpl()
        {
            try
            {
                Rage.Ped player = Rage.Game.LocalPlayer?.Character;

                // Layer 1: explicit STOP_ANIM_TASK native for our anim,
                //  then the secondary and primary task clears.
                if (player != null)
                {
                    try
                    {
                        if (player.Exists())
                        {
                            // Stops only this dict/anim pair; -8.0 is the blend-out speed
                            // mirroring the 8.0 blend-in.
                            NativeFunction.CallByName<int>(
                                "STOP_ANIM_TASK",
                                player, AnimDict, AnimName, -8.0f);
                            try { player.Tasks.ClearSecondary(); } catch { }
                            try
                            {
                                // A full task clear is skipped in a vehicle, sprinting or
                                // ragdolled, so it does not cancel the action that triggered the
                                // stop.
                                if (!player.IsInAnyVehicle(false) &&
                                    !player.IsSprinting &&
                                    !player.IsRagdoll)
                                    player.Tasks.Clear();
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // Runs even when the player is gone, so a spawned prop is always released.
                CleanupProp();
                Log.Info("TabletAnimation: stopped (multi-layer clear).");
            }
            catch (Exception ex)
            {
                Log.Warn("TabletAnimation.StopImpl threw — " + ex.Message);
            }
        }

        // ---------------------------------------------------------------
        //  Prop cleanup — isolated so a native exception can never skip it
        // ---------------------------------------------------------------
        private static void CleanupProp()
        {
            try
            {
                if (_propInstance != null)
                {
                    // Detach first, then delete.
                    try { if (_propInstance.Exists()) _propInstance.Detach(); } catch { }
                    // Exists() is rechecked since Detach may have failed or the entity vanished.
                    try { if (_propInstance.Exists()) _propInstance.Delete(); } catch { }
                    _propInstance = null;
                }
            }
            catch { /* never let cleanup throw again */ }
        }

        // ---------------------------------------------------------------
        //  Watchdog — guards against vehicle entry, sprint, ragdoll, death.
        // ---------------------------------------------------------------
        private static void StartWatchdog()
        {
            // Start cannot run twice while active, but a lingering watchdog from a quick
            // Stop/Start is reused rather than duplicated.
            if (_watchdog != null) return;  // already running

            _watchdog = Rage.GameFiber.StartNew(() =>
            {
                while (_active)
                {
                    try
                    {
                        var player = Rage.Game.LocalPlayer?.Character;
                        if (player == null) break;
                        try { if (!player.Exists()) break; } catch { break; }

                        bool abort = false;
                        // Each check has its own try, so one throwing property does not hide the
                        // others.
                        try { if (player.IsInAnyVehicle(false)) abort = true; } catch { }
                        try { if (player.IsSprinting)          abort = true; } catch { }
                        try { if (player.IsRagdoll)            abort = true; } catch { }
                        try { if (player.IsDead || !player.IsAlive) abort = true; } catch { }

                        // Stop() flips _active and dispatches StopImpl; break ends the loop
                        // without waiting for the next poll.
                        if (abort) { Stop(); break; }
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("TabletAnimation watchdog threw — " + ex.Message);
                    }
                    // Sleep yields to the game; without it the loop would block the fiber.
                    Rage.GameFiber.Sleep(500);
                }
                // Cleared on exit so the next start can launch a fresh watchdog.
                _watchdog = null;
            }, "EltaRen.TabletAnimation.Watchdog");
        }
    }
}
