// Stand-in for the game host's enums and attributes (namespaces Rage, Rage.Attributes).
using System;
namespace Rage
{
    public enum ControllerButtons
    {
        None = 0, DPadUp = 1, DPadDown = 2, DPadLeft = 4, DPadRight = 8, Start = 16, Back = 32, LeftThumb = 64, RightThumb = 128,
        LeftShoulder = 256, RightShoulder = 512, A = 4096, B = 8192, X = 16384, Y = 32768
    }
    [Flags] public enum VehicleDrivingFlags : uint
    {
        None = 0, FollowTraffic = 1, YieldToCrossingPedestrians = 2, DriveAroundVehicles = 4, DriveAroundPeds = 16, DriveAroundObjects = 32,
        StopAtDestination = 64, Emergency = 786988, RespectIntersections = 8388608, Normal = 786603
    }
    [Flags] public enum LeaveVehicleFlags { None = 0, WarpOut = 16 }
    [Flags] public enum AnimationFlags { Loop = 1, UpperBodyOnly = 16, SecondaryTask = 32 }
    [Flags] public enum GetEntitiesFlags
    {
        ConsiderHumanPeds = 1, ConsiderAllPeds = 3, ConsiderCars = 4, ConsiderBoats = 16,
        ConsiderAirVehicles = 32, ConsiderGroundVehicles = 4 | 8, ConsiderAllVehicles = 4 | 8 | 16 | 32 | 64, ConsiderAllObjects = 128, ConsiderAllEntities = 3 | 4 | 8 | 16 | 32 | 64 | 128,
        ExcludePlayerPed = 256, ExcludePlayerVehicle = 512, ExcludeEmptyVehicles = 1024, ExcludeOccupiedVehicles = 2048
    }
    [Flags] public enum TraceFlags { IntersectWorld = 1, IntersectVehicles = 2, IntersectPeds = 4, IntersectObjects = 16 }
    public enum VehicleLockStatus { None = 0, Unlocked = 1, Locked = 2 }
    public enum VehicleClass { Sedans, Motorcycles, Industrial, Utility, Vans, Boats, Helicopters, Planes, Service, Emergency, Commercial }
    public enum WeatherType { Clear }
    public enum PedBoneId { RightHand = 57005 }
}
namespace Rage.Attributes
{
    [AttributeUsage(AttributeTargets.Method)] public sealed class ConsoleCommandAttribute : Attribute
    {
        public ConsoleCommandAttribute(string description) { }
        public string Name { get; set; }
    }
}
