/*
 * Finds vehicles relative to the player or to a point. It can find a car driving toward a
 * position, the vehicle in front of the player on foot or in a car, and the vehicle towing a
 * trailer or boat. It also builds a random plate string. Both player searches swap a trailer or
 * boat hit for its tractor through GetTractor, which can turn the hit into null.
 */
using System.Collections.Generic;
using System.Linq;

using LSPD_First_Response.Mod.API;
using Rage;

namespace NexusDispatch.Util
{
    /// <summary>
    /// A snapshot of position and heading, copied out so the caller does not hold the Vehicle
    /// itself.
    /// </summary>
    internal class VehicleData
    {
        public Vector3 Position { get; set; }

        public float Heading { get; set; }
    }

    internal class Vehicles
    {
        /// <summary>
        /// Collects moving cars whose travel distance to the position lies within [minimumDistance,
        /// maximumDistance] and sorts them nearest first. After a one-second wait, it returns the
        /// first one still existing whose travel distance has shrunk, meaning it is heading toward
        /// the position. The GameFiber.Sleep blocks the calling fiber. The method returns null when
        /// no car qualifies at either stage.
        /// </summary>
        public static VehicleData FindNearestVehicleMovingTowardsPosition(Vector3 position, float minimumDistance, float maximumDistance)
        {
            var vehicles = new List<KeyValuePair<Vehicle, float>>();
            foreach (var vehicle in World.EnumerateVehicles())
            {
                if (!vehicle.IsCar || vehicle.Speed <= 0)
                {
                    continue;
                }

                var distance = vehicle.TravelDistanceTo(position);
                if (distance < minimumDistance || distance > maximumDistance)
                {
                    continue;
                }

                vehicles.Add(new KeyValuePair<Vehicle, float>(vehicle, distance));
            }

            if (vehicles.Count == 0)
            {
                Logging.Warning("could not find any vehicles within the distance parameters", nameof(Vehicles));
                return null;
            }

            vehicles.Sort((x, y) => x.Value.CompareTo(y.Value));
            // The pause gives the cars time to move, so a smaller distance afterwards shows their
            // direction of travel.
            GameFiber.Sleep(1000);
            foreach (var (vehicle, distance) in vehicles)
            {
                if (vehicle.Exists() && vehicle.TravelDistanceTo(position) < distance)
                {
                    return new VehicleData()
                    {
                        Position = vehicle.Position,
                        Heading = vehicle.Heading
                    };
                }
            }

            return null;
        }

        public static Vehicle GetNearestVehicle()
        {
            Vehicle nearestVehicle = null;

            // In a vehicle, the search covers 20 around a point 5 ahead; on foot, it covers 5
            // around a point 2 ahead. Because searchDistance shrinks to each hit, the closest
            // qualifying vehicle wins.
            var searchDistance = Game.LocalPlayer.Character.IsInAnyVehicle(false) ? 20f : 5f;
            var checkDistance = Game.LocalPlayer.Character.IsInAnyVehicle(false) ? 5f : 2f;
            var searchPosition = Game.LocalPlayer.Character.GetOffsetPositionFront(checkDistance);

            var nearbyVehicles = Game.LocalPlayer.Character.GetNearbyVehicles(8);
            foreach (var vehicle in nearbyVehicles)
            {
                if (!vehicle.Exists() || vehicle.IsPoliceVehicle)
                {
                    continue;
                }

                if (vehicle == Game.LocalPlayer.Character.CurrentVehicle)
                {
                    continue;
                }

                var distance = vehicle.DistanceTo(searchPosition);
                if (distance < searchDistance)
                {
                    nearestVehicle = vehicle;
                    searchDistance = distance;
                }
            }

            if (nearestVehicle != null)
            {
                // A trailer or boat is replaced by the vehicle towing it, which is null when no
                // nearby vehicle tows it.
                if (nearestVehicle.IsTrailer || nearestVehicle.IsBoat)
                {
                    return GetTractor(nearestVehicle);
                }
            }

            return nearestVehicle;
        }

        /// <summary>
        /// Builds a two-digit number, three random uppercase letters from character codes starting
        /// at 65 ('A'), and a three-digit number, giving an eight-character plate such as 42ABC123.
        /// </summary>
        public static string GetRandomLicensePlate()
        {
            var list = new System.Collections.Generic.List<string>();

            list.Add(MathHelper.GetRandomInteger(10,99).ToString());
            for (var i = 0; i <= 2; i++)
            {
                list.Add(System.Convert.ToChar(MathHelper.GetRandomInteger(65,90)).ToString());
            }
            list.Add(MathHelper.GetRandomInteger(100,999).ToString());
            return string.Join("", list.ToArray());
        }

        public static Vehicle GetTargetVehicle()
        {
            Vehicle targetVehicle = null;

            var currentVehicle = Game.LocalPlayer.Character.CurrentVehicle;
            // On foot, the nearest non-police vehicle within 20 of a point 2 ahead of the player
            // wins.
            if (currentVehicle == null)
            {
                var searchDistance = 20f;
                var searchPosition = Game.LocalPlayer.Character.GetOffsetPositionFront(2f);
				
                var nearbyVehicles = Game.LocalPlayer.Character.GetNearbyVehicles(8);
                foreach (var vehicle in nearbyVehicles)
                {
                    if (!vehicle.Exists() || vehicle.IsPoliceVehicle)
                    {
                        continue;
                    }

                    var distance = vehicle.DistanceTo(searchPosition);
                    if (distance < searchDistance)
                    {
                        targetVehicle = vehicle;
                        searchDistance = distance;
                    }
                }
            }
            else
            {
                // Below speed 5, a target must lie within 60 degrees of the line ahead and may
                // face any direction. At 5 or more, it must lie within 45 degrees and head within
                // 45 degrees of the player's own heading. The search radius is 30 below speed 7.5
                // and 40 otherwise.
                var headingOffset = currentVehicle.Speed < 5f ? 60f : 45f;
                var speedOffset = currentVehicle.Speed < 5f ? 180f : 45f;
                var searchDistance = currentVehicle.Speed < 7.5f ? 30f : 40f;

                var nearbyVehicles = Game.LocalPlayer.Character.GetNearbyVehicles(16);
                foreach (var vehicle in nearbyVehicles)
                {
                    if (!vehicle.Exists() || vehicle == currentVehicle || vehicle.IsPoliceVehicle)
                    {
                        continue;
                    }

                    var searchPosition = currentVehicle.GetOffsetPositionFront(2f);
                    var distance = vehicle.DistanceTo(searchPosition);
                    // Ends the scan at the first vehicle farther than 45, so any entries after it
                    // in the list are not examined.
                    if (distance > 45f)
                    {
                        break;
                    }

                    if (distance >= searchDistance ||
                        Vectors.GetHeadingOffset(Vectors.CalculateHeading(searchPosition, vehicle.Position), currentVehicle.Heading) >= headingOffset ||
                        Vectors.GetHeadingOffset(vehicle.Heading, currentVehicle.Heading) >= speedOffset)
                    {
                        continue;
                    }

                    // When the player is nearly stopped, only targets slower than 2 qualify, which
                    // selects stopped or parked vehicles.
                    if (currentVehicle.Speed < 5f)
                    {
                        if (vehicle.Speed >= 2f)
                        {
                            continue;
                        }
    
                        targetVehicle = vehicle;
                        searchDistance = distance;
                    }
                    else
                    {
                        targetVehicle = vehicle;
                        searchDistance = distance;
                    }
                }
            }

            if (targetVehicle != null)
            {
                if (targetVehicle.IsTrailer || targetVehicle.IsBoat)
                {
                    return GetTractor(targetVehicle);
                }
            }

            return targetVehicle;
        }

        /// <summary>
        /// Returns null when the input is neither a trailer nor a boat, or when none of the 8
        /// vehicles nearest the player has it as its trailer.
        /// </summary>
        public static Vehicle GetTractor(Vehicle trailer)
        {
            if (!trailer.IsTrailer && !trailer.IsBoat)
            {
                return null;
            }

            var nearbyVehicles = Game.LocalPlayer.Character.GetNearbyVehicles(8);
            foreach (var vehicle in nearbyVehicles)
            {
                if (vehicle == trailer || !vehicle.HasTrailer || vehicle.Trailer != trailer)
                {
                    continue;
                }

                return vehicle;
            }

            return null;
        }
    }
}
