/*
 * Runs a traffic-control zone around the player's position at start. Start launches a fiber that
 * creates a map blip and a speed zone on the game thread, adds a traffic controller in stop mode,
 * and polls every 500 ms until the running flag is cleared. Stop is reached from the caller, from
 * a code4 or clear action event, or from the tick when the player leaves the radius. The fiber's
 * finally block removes the blip, zone and controller, with sound and notification chosen by the
 * flags Stop set.
 */
using System;
using NexusDispatch.VehicleStuff;
using NexusDispatch.Util;
using Rage;
using Rage.Native;

namespace NexusDispatch.Handlers
{
    internal static class TrafficHandler
    {
        private static bool _isRunning;
        /// <summary>
        /// Stop writes these before clearing the running flag, so the fiber reads the final choice
        /// when its loop ends.
        /// </summary>
        private static bool _playSoundOnStop;
        private static bool _showStatusOnStop;
        private static bool _stopTraffic;

        public static bool IsRunning => _isRunning;

        public static void Start(bool stop)
        {
            // A second Start while running is ignored, so the mode cannot change until the zone is
            // stopped.
            if (_isRunning)
            {
                return;
            }

            _isRunning = true;
            _stopTraffic = stop;
            _playSoundOnStop = false;
            _showStatusOnStop = false;

            API.Events.OnAction += OnActionEvent;

            GameFiber.StartNew(Run, "nexusdispatch-traffichandler");
        }

        public static void Stop(bool playSound = false, bool showStatus = false)
        {
            if (!_isRunning)
            {
                return;
            }

            _playSoundOnStop = playSound;
            _showStatusOnStop = showStatus;
            _isRunning = false;

            API.Events.OnAction -= OnActionEvent;
        }

        private static void Run()
        {
            string banner = _stopTraffic ? "~r~Traffic Control: Stop" : "~y~Traffic Control: Slow";
            SoundHandler.Play("traffic_control", false, true);

            GameThread.Post(() =>
            {
                Game.DisplayNotification("3dtextures", "mpgroundlogo_cops", "Dispatch", "~b~Traffic Control", banner);
            });

            Blip blip = null;
            SpeedZone speedZone = null;
            TrafficController trafficController = null;
            // These locals are assigned inside posted game-thread callbacks, and the tick and
            // cleanup callbacks read them later.
            Vector3 position = Vector3.Zero;

            try
            {
                bool stopTraffic = _stopTraffic;
                GameThread.Post(() =>
                {
                    position = Game.LocalPlayer.Character.Position;

                    blip = new Blip(position, ConfigHandler.TrafficControlRadius)
                    {
                        Color = stopTraffic ? System.Drawing.Color.Orange : System.Drawing.Color.Yellow,
                        Alpha = 0.4f,
                        IsRouteEnabled = false
                    };

                    // Stop mode uses speed 0 and an orange blip; slow mode uses
                    // TrafficControlSpeed and a yellow blip, both over TrafficControlRadius.
                    float zoneSpeed = stopTraffic ? 0.0f : ConfigHandler.TrafficControlSpeed;
                    speedZone = new SpeedZone(position, ConfigHandler.TrafficControlRadius, zoneSpeed);
                });

                GameFiber.Sleep(2000);

                // The stop-mode controller is created only after the 2000 ms wait above.
                if (_stopTraffic)
                {
                    GameThread.Post(() =>
                    {
                        trafficController = new TrafficController(position, ConfigHandler.TrafficControlRadius);
                    });
                }

                while (_isRunning)
                {
                    GameFiber.Sleep(500);

                    GameThread.Post(() =>
                    {
                        try
                        {
                            // Ticks do nothing while the game is paused or the pause menu is open,
                            // so the radius check cannot end the zone then.
                            if (Game.IsPaused || NativeFunction.Natives.IS_PAUSE_MENU_ACTIVE<bool>())
                            {
                                return;
                            }

                            if (Game.LocalPlayer.Character.DistanceTo2D(position) > ConfigHandler.TrafficControlRadius)
                            {
                                // Leaving the radius (2D distance, height ignored) stops with both
                                // the clear sound and the cleared notification; a code4 or clear
                                // action stops with the notification only.
                                Stop(true, true);
                                return;
                            }

                            if (_stopTraffic && trafficController != null)
                            {
                                // Each tick passes up to 16 nearby vehicles to the controller, and
                                // the speed zone is cleared on the first tick that has a
                                // controller, leaving the controller alone in charge.
                                Vehicle[] vehicles = Game.LocalPlayer.Character.GetNearbyVehicles(16);
                                foreach (var vehicle in vehicles)
                                {
                                    trafficController.Control(vehicle);
                                }

                                if (speedZone != null)
                                {
                                    speedZone.Clear();
                                    speedZone = null;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logging.Warning("TrafficHandler tick failed: " + ex.Message, nameof(TrafficHandler));
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logging.Error("TrafficHandler crashed: " + ex.Message, nameof(TrafficHandler), ex);
            }
            finally
            {
                // The current references are copied so the posted cleanup acts on the objects that
                // exist now; each release step has its own try so one failure does not skip the
                // rest.
                var blipRef = blip;
                var speedZoneRef = speedZone;
                var trafficControllerRef = trafficController;
                GameThread.Post(() =>
                {
                    try { trafficControllerRef?.Release(); } catch { }
                    try { speedZoneRef?.Clear(); } catch { }
                    try
                    {
                        if (blipRef != null && blipRef.Exists())
                        {
                            blipRef.Delete();
                        }
                    }
                    catch { }

                    if (_showStatusOnStop)
                    {
                        Game.DisplayNotification("3dtextures", "mpgroundlogo_cops", "Dispatch", "~b~Traffic Control", "~g~Traffic Control Cleared");
                    }
                });

                if (_playSoundOnStop)
                {
                    // The clear sound is played from the fiber rather than inside the posted
                    // game-thread callback.
                    SoundHandler.Play("traffic_control_clear", false, true);
                }
            }
        }

        private static void OnActionEvent(string action)
        {
            if (action == "code4" || action == "clear")
            {
                Stop(false, true);
            }
        }
    }
}
