/*
 * Keeps spawned backup units around until released, and stages a two-car vehicle service near the
 * player. AddVehicle marks a vehicle, its driver and any COP passengers persistent and stores them
 * in bags; Code4 dismisses everything stored and starts fresh bags. VehicleService runs on its own
 * fiber, calling SendVehicleToPosition twice. The first car stops ahead of the player and its
 * driver walks to the player's right. A second car then stops behind the first, and the first
 * driver gets into it before it drives off into traffic.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using NexusDispatch.Util;
using Rage;

namespace NexusDispatch.Handlers
{
    internal static class BackupHandler
    {
        /// <summary>
        /// ConcurrentBag allows adds from several fibers; Code4 swaps both bags for new ones rather
        /// than draining them.
        /// </summary>
        private static ConcurrentBag<Vehicle> vehicles = new ConcurrentBag<Vehicle>();
        private static ConcurrentBag<Ped> cops = new ConcurrentBag<Ped>();

        public static void AddVehicle(Vehicle vehicle)
        {
            // Persistence keeps the game from removing the vehicle and crew until Code4 releases
            // them.
            vehicle.IsPersistent = true;
            vehicles.Add(vehicle);
            // The driver is tracked whatever its relationship group; passengers below only if they
            // are in "COP".
            if (vehicle.HasDriver && vehicle.Driver.Exists())
            {
                vehicle.Driver.IsPersistent = true;
                cops.Add(vehicle.Driver);
            }
            foreach (Ped passenger in vehicle.Passengers)
            {
                if (passenger.Exists() && passenger.RelationshipGroup == "COP")
                {
                    passenger.IsPersistent = true;
                    cops.Add(passenger);
                }
            }
        }

        public static void Code4()
        {
            // The counts can include entities that no longer exist; the Exists checks below skip
            // those.
            Logging.Info($"Releasing {vehicles.Count} vehicles and {cops.Count} cops from backup", "BackupHandler");
            foreach (Ped cop in cops)
            {
                if (cop.Exists())
                {
                    cop.IsPersistent = false;
                    // Persistence is cleared before Dismiss so the game can clean the ped up
                    // afterwards.
                    cop.Dismiss();
                }
            }
            foreach (Vehicle car in vehicles)
            {
                if (car.Exists())
                {
                    car.IsPersistent = false;
                    car.Dismiss();
                }
            }
            // replace these with new bags so we're not left holding the nonexistent
            vehicles = new ConcurrentBag<Vehicle>();
            cops = new ConcurrentBag<Ped>();
        }

        public static void VehicleService(Model model)
        {
            // Runs on a fiber because both spawns and the walking tasks block with sleeps and
            // WaitForCompletion.
            GameFiber.StartNew(delegate
            {
                try
                {
                    SoundHandler.Play("vehicle", false, true);

                    // Both targets come from the player's pose when the call starts, 0.75 m to the
                    // right and 5 m ahead, and are not updated if the player moves.
                    var startingRightPosition = Game.LocalPlayer.Character.GetOffsetPositionRight(0.75f);
                    var vehiclePosition = Game.LocalPlayer.Character.GetOffsetPositionFront(5f);

                    // first vehicle
                    Logging.Debug("calling for first vehicle", "BackupHandler");
                    // Searches for a vehicle to copy between 125 and 250 units from the target.
                    Vehicle vehicle = SendVehicleToPosition(vehiclePosition, model, 125f, 250f, Color.PowderBlue);
                    if (vehicle == null)
                    {
                        Game.DisplaySubtitle("Unable to spawn a vehicle.");
                        // Returning ends the fiber, so the second car is never requested.
                        return;
                    }
                    vehicle.LicensePlate = Vehicles.GetRandomLicensePlate();
                    Logging.Debug("set vehicle1 license plate to " + vehicle.LicensePlate, "BackupHandler");

                    Ped firstDriver = vehicle.HasDriver ? vehicle.Driver : null;
                    // The second car's target is 5 m behind wherever the first car actually
                    // stopped.
                    var secondVehiclePosition = vehicle.GetOffsetPosition(Vector3.RelativeBack * 5f);

                    // move first driver
                    if (firstDriver != null && firstDriver != Game.LocalPlayer.Character)
                    {
                        Logging.Debug("telling first officer to leave his vehicle", "BackupHandler");
                        firstDriver.Tasks.LeaveVehicle(LeaveVehicleFlags.None).WaitForCompletion(1000);
                        var firstDriverHeadingToward = Vectors.CalculateHeading(firstDriver.Position, startingRightPosition);
                        // A driver farther from the target than the car is on its far side, so he
                        // first walks forward 0.6 car lengths (2.7 m for a 4.5 m car) to clear it.
                        if (firstDriver.DistanceTo(startingRightPosition) > vehicle.DistanceTo(startingRightPosition))
                        {
                            firstDriver.Tasks.AchieveHeading(vehicle.Heading).WaitForCompletion(100);
                            firstDriver.Tasks.GoStraightToPosition(firstDriver.GetOffsetPositionFront(vehicle.Length * 0.6f), 1.25f, vehicle.Heading, 1f, 5000).WaitForCompletion();
                        }
                        string anim = "generic_radio_chatter";
                        firstDriver.Tasks.PlayAnimation("random@arrests", anim, 1.5f, AnimationFlags.UpperBodyOnly | AnimationFlags.SecondaryTask);
                        // The looping upper-body radio animation plays while he walks and stops at
                        // ClearSecondary below.
                        firstDriver.Tasks.PlayAnimation("random@arrests", anim, 3000, 3.0f, 3.0f, 0, AnimationFlags.Loop | AnimationFlags.UpperBodyOnly | AnimationFlags.SecondaryTask);
                        // The heading was calculated from where he stood after leaving the car,
                        // not from this later position.
                        firstDriver.Tasks.GoStraightToPosition(startingRightPosition, 1.25f, firstDriverHeadingToward, 1f, 8000).WaitForCompletion();
                        firstDriver.Tasks.AchieveHeading(Game.LocalPlayer.Character.Heading, 1000).WaitForCompletion();
                        firstDriver.Tasks.ClearSecondary();
                    }

                    // second vehicle
                    Logging.Debug("calling for second vehicle", "BackupHandler");
                    // Searches a wider band, 100 to 300 units from the target, than the first
                    // call.
                    Vehicle secondVehicle = SendVehicleToPosition(secondVehiclePosition, model, 100f, 300f, Color.PowderBlue);
                    if (secondVehicle == null)
                    {
                        Game.DisplaySubtitle("Unable to spawn a second vehicle.");
                        // The first car and its driver stay where they are when the second car
                        // cannot be produced.
                        return;
                    }
                    secondVehicle.LicensePlate = Vehicles.GetRandomLicensePlate();
                    Logging.Debug("set vehicle2 license plate to " + secondVehicle.LicensePlate, "BackupHandler");

                    Logging.Debug("telling the first driver to get into the second vehicle", "BackupHandler");
                    if (firstDriver != null && firstDriver != Game.LocalPlayer.Character)
                    {
                        firstDriver.Tasks.GoToOffsetFromEntity(secondVehicle, 5000, 2f, 90f, 1f).WaitForCompletion();
                        // Seat index 0 is used, so the second car's own driver stays at the wheel.
                        firstDriver.Tasks.EnterVehicle(secondVehicle, 0).WaitForCompletion();
                    }

                    Logging.Debug("sending second vehicle to cruise", "BackupHandler");
                    // Only the second car's own driver is sent cruising, at speed 10, with normal
                    // traffic rules.
                    if (secondVehicle.Driver != null && secondVehicle.Driver != Game.LocalPlayer.Character)
                        secondVehicle.Driver.Tasks.CruiseWithVehicle(secondVehicle, 10f, VehicleDrivingFlags.FollowTraffic | VehicleDrivingFlags.YieldToCrossingPedestrians | VehicleDrivingFlags.DriveAroundVehicles | VehicleDrivingFlags.DriveAroundPeds | VehicleDrivingFlags.DriveAroundObjects | VehicleDrivingFlags.RespectIntersections);
                }
                catch (Exception ex)
                {
                    // Any exception ends the fiber after being logged; units already spawned stay
                    // in the world.
                    Logging.Error("vehicle service error", "BackupHandler", ex);
                }
            }, "nexusdispatch-car-" + Guid.NewGuid());
        }

        /// <summary>
        /// Blocks its fiber until the car arrives or the wait times out, and returns the car or
        /// null.
        /// </summary>
        private static Vehicle SendVehicleToPosition(Vector3 position, Model model, float minDistance, float maxDistance, Color blipColor)
        {
            Logging.Debug("finding nearby vehicle to mimic", "BackupHandler");
            // Copies the position and heading of a vehicle already heading for the target, so the
            // new car appears in the flow of traffic.
            VehicleData vehicle = Vehicles.FindNearestVehicleMovingTowardsPosition(position, minDistance, maxDistance);
            if (vehicle == null)
            {
                Logging.Debug("unable to find nearby vehicle, generating new coordinates", "BackupHandler");
                // Fallback picks a point minDistance from the target in a random direction, snaps
                // it to a street and faces it toward the target.
                Vector3 vector3_1 = World.GetNextPositionOnStreet(position.Around(minDistance));
                var heading = Vectors.CalculateHeading(vector3_1, position);
                vehicle = new VehicleData { Position = vector3_1, Heading = heading };
            }

            // Snapping to a street again also covers the position taken from the copied vehicle.
            Vector3 vector3_2 = World.GetNextPositionOnStreet(vehicle.Position);
            Logging.Debug($"spawning vehicle at {vector3_2}", "BackupHandler");
            // Invincible only while approaching; the flag is cleared on arrival.
            Vehicle vehicleForBackup = new Vehicle(model, vector3_2, vehicle.Heading)
            {
                IsInvincible = true,
            };

            Blip blip = vehicleForBackup.AttachBlip();
            blip.Color = blipColor;

            Logging.Debug("spawning driver and giving him a driving task", "BackupHandler");
            Ped driver = vehicleForBackup.CreateRandomDriver();
            // Emergency driving at speed 15 until within 10 units of the target.
            driver.Tasks.DriveToPosition(vehicleForBackup, position, 15f, VehicleDrivingFlags.Emergency, 10f);

            Logging.Debug("monitoring driver progress", "BackupHandler");
            int num = 0;
            // Waits until within 20 units; 1000 checks of 60 ms give about 60 seconds before
            // giving up with null.
            while (vehicleForBackup.DistanceTo(position) > 20f)
            {
                // sleep for 60ms
                GameFiber.Sleep(60);
                if (++num > 1000)
                {
                    Logging.Warning("timed out waiting for driver", "BackupHandler");
                    return null;
                }
            }

            Logging.Debug("slowing down vehicle", "BackupHandler");
            driver.Tasks.Clear();
            // The final approach is slower, obeys traffic and stops at the target.
            driver.Tasks.DriveToPosition(vehicleForBackup, position, 8f, VehicleDrivingFlags.FollowTraffic | VehicleDrivingFlags.YieldToCrossingPedestrians | VehicleDrivingFlags.DriveAroundVehicles | VehicleDrivingFlags.DriveAroundPeds | VehicleDrivingFlags.DriveAroundObjects | VehicleDrivingFlags.RespectIntersections | VehicleDrivingFlags.StopAtDestination, 2f);

            num = 0;
            // This second wait also ends after about 60 seconds, but the car is returned anyway.
            while (vehicleForBackup.Speed > 0 && num < 1000)
            {
                GameFiber.Sleep(60);
                num++;
            }

            Logging.Debug("vehicle has arrived", "BackupHandler");
            driver.Tasks.Clear();
            // Removing the blip and invincibility happens only when the car is returned.
            blip.Delete();
            vehicleForBackup.IsInvincible = false;


            return vehicleForBackup;
        }
    }
}
