/*
 * Brings one vehicle to a halt and later releases it, running each job in its own game fiber and
 * posting every game call through GameThread.Post. Stop makes the vehicle persistent and empties
 * its fuel. Every half second it then places a zero-speed SpeedZone at the vehicle's front until
 * the speed falls to 1 or less, and then it freezes the vehicle, clears the zones and refuels it.
 * Release waits for a running Stop to finish and then unfreezes the vehicle and clears
 * persistence. After Release, Stop returns at once and any running stop loop exits.
 */
using Rage;
using Rage.Native;
using NexusDispatch.Util;

namespace NexusDispatch.VehicleStuff
{
    internal class VehicleWrapper
    {
        private readonly Vehicle _vehicle;
        /// <summary>
        /// Set once by Release and never cleared.
        /// </summary>
        private bool _isReleased;
        /// <summary>
        /// Set before the fiber starts, so a second Stop call returns at once. Release polls this
        /// flag to wait for the stop fiber.
        /// </summary>
        private bool _isStopping;

        public VehicleWrapper(Vehicle vehicle)
        {
            _vehicle = vehicle;
        }

        public void Stop()
        {
            if (_isReleased || _isStopping)
            {
                return;
            }
            
            _isStopping = true;
            GameFiber.StartNew(() =>
            {
                var validChecked = false;
                var valid = false;
                // The validity check runs through Post, and the fiber polls every 10 ms until the
                // posted delegate has set validChecked.
                GameThread.Post(() => { valid = _vehicle != null && _vehicle.Exists(); validChecked = true; });
                while (!validChecked) GameFiber.Sleep(10);
                if (!valid)
                {
                    Logging.Warning("cannot stop invalid vehicle", nameof(VehicleWrapper));
                    _isStopping = false;
                    return;
                }

                try
                {
                    _isStopping = true;
                    // The hash code serves only as an id in the log lines.
                    var id = _vehicle.GetHashCode();
                    Logging.Debug($"stopping vehicle {id}", nameof(VehicleWrapper));
                    GameThread.Post(() =>
                    {
                        if (_vehicle.Exists())
                        {
                            _vehicle.IsPersistent = true;
                            _vehicle.FuelLevel = 0;
                        }
                    });

                    var fenceZones = new System.Collections.Generic.List<SpeedZone>();
                    var stillMoving = true;
                    while (stillMoving && !_isReleased)
                    {
                        GameThread.Post(() =>
                        {
                            try
                            {
                                // Ends the loop when the vehicle is gone or has slowed to 1 or
                                // less.
                                if (!_vehicle.Exists() || _vehicle.Speed <= 1f) { stillMoving = false; return; }
                                if (!Game.IsPaused && !NativeFunction.Natives.IS_PAUSE_MENU_ACTIVE<bool>())
                                {
                                    // Zones are added only while the game is unpaused and the
                                    // pause menu is closed. Each one is kept in fenceZones so the
                                    // final step can clear them all.
                                    fenceZones.Add(new SpeedZone(_vehicle.FrontPosition, 3f, 0f));
                                }
                            }
                            catch (System.Exception e)
                            {
                                stillMoving = false;
                                Logging.Warning("error in stop tick: " + e.Message, nameof(VehicleWrapper));
                            }
                        });
                        GameFiber.Sleep(500);
                    }

                    // The final step runs even after Release has ended the loop. Freezing is then
                    // skipped, but the zones are still cleared and the fuel is set back to 100.
                    GameThread.Post(() =>
                    {
                        try
                        {
                            if (!_isReleased && _vehicle.Exists())
                            {
                                Logging.Debug($"vehicle {id} stopped, freezing", nameof(VehicleWrapper));
                                _vehicle.IsPositionFrozen = true;
                            }

                            foreach (var zone in fenceZones)
                            {
                                zone.Clear();
                            }

                            if (_vehicle.Exists())
                            {
                                _vehicle.FuelLevel = 100f;
                            }
                        }
                        catch (System.Exception e)
                        {
                            Logging.Error("error finalizing vehicle stop: " + e.Message, nameof(VehicleWrapper), e);
                        }
                    });
                }
                catch (System.Exception e)
                {
                    Logging.Error("error stopping vehicle: " + e.Message, nameof(VehicleWrapper), e);
                }

                // Cleared whether the stop completed or threw, which lets a waiting Release
                // continue.
                _isStopping = false;
            }, "nexusdispatch-vehiclewrapper-stop");
        }

        public void Release()
        {
            if (_isReleased)
            {
                return;
            }

            _isReleased = true;
            GameFiber.StartNew(() =>
            {
                if (_vehicle == null)
                {
                    return;
                }

                try
                {
                    // Waiting until Stop's fiber is done makes Release post its unfreeze after
                    // Stop's final freeze step has been posted.
                    while (_isStopping)
                    {
                        GameFiber.Sleep(500);
                    }

                    GameThread.Post(() =>
                    {
                        try
                        {
                            if (_vehicle.Exists())
                            {
                                _vehicle.IsPositionFrozen = false;
                                _vehicle.IsPersistent = false;
                            }
                        }
                        catch (System.Exception e)
                        {
                            Logging.Error("error releasing vehicle: " + e.Message, nameof(VehicleWrapper), e);
                        }
                    });
                }
                catch (System.Exception e)
                {
                    Logging.Error("error releasing vehicle: " + e.Message, nameof(VehicleWrapper), e);
                }
            }, "nexusdispatch-vehiclewrapper-release");
        }
    }
}
