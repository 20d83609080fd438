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
        StopAtDestination = 64, AllowMedianCrossing = 128, DriveBySight = 512, AllowWrongWay = 1024, Emergency = 786988, RespectIntersections = 8388608, Normal = 786603
    }
    [Flags] public enum LeaveVehicleFlags { None = 0, WarpOut = 16, LeaveDoorOpen = 256, BailOut = 4096 }
    [Flags] public enum AnimationFlags { None = 0, Loop = 1, StayInEndFrame = 2, UpperBodyOnly = 16, SecondaryTask = 32, RagdollOnCollision = 4194304 }
    [Flags] public enum GetEntitiesFlags
    {
        ConsiderHumanPeds = 1, ConsiderAnimalPeds = 2, ConsiderAllPeds = 3, ConsiderCars = 4, ConsiderBikes = 8, ConsiderBoats = 16,
        ConsiderAirVehicles = 32, ConsiderGroundVehicles = 4 | 8, ConsiderAllVehicles = 4 | 8 | 16 | 32 | 64, ConsiderAllObjects = 128, ConsiderAllEntities = 3 | 4 | 8 | 16 | 32 | 64 | 128,
        ExcludePlayerPed = 256, ExcludePlayerVehicle = 512, ExcludeEmptyVehicles = 1024, ExcludeOccupiedVehicles = 2048, ExcludePoliceCars = 4096
    }
    [Flags] public enum TraceFlags { None = 0, IntersectWorld = 1, IntersectVehicles = 2, IntersectPeds = 4, IntersectPedsSimpleCollision = 8, IntersectObjects = 16, IntersectFoliage = 256, IntersectEverything = -1 }
    public enum VehicleLockStatus { None = 0, Unlocked = 1, Locked = 2, LockedForPlayer = 3, StickPlayerInside = 4, CanBeBrokenInto = 7, CanBeBrokenIntoPersist = 8, CannotBeTriedToEnter = 10 }
    public enum VehicleClass { Compacts, Sedans, SUVs, Coupes, Muscle, SportsClassics, Sports, Super, Motorcycles, OffRoad, Industrial, Utility, Vans, Cycles, Boats, Helicopters, Planes, Service, Emergency, Military, Commercial, Trains, OpenWheel }
    public enum WeatherType { ExtraSunny, Clear, Clouds, Smog, Foggy, Overcast, Rain, Thunder, Clearing, Neutral, Snow, Blizzard, Snowlight, Xmas, Halloween }
    public enum BlipSprite { Standard = 1, BigBlip = 2, PoliceOfficer = 3, PoliceArea = 4, Waypoint = 8, Radius = 9, Destination = 38, Objective = 143, Enemy = 270 }
    public enum PedBoneId { Head = 31086, Neck = 39317, Spine = 24816, Pelvis = 11816, RightHand = 57005, LeftHand = 18905, RightFoot = 52301, LeftFoot = 14201 }
    public enum FiringPattern : uint { FullAutomatic = 0xC6EE6B4C, BurstFire = 0xD6FF6D61, SingleShot = 0x5D60E4E0 }
    public enum VehicleManeuver { Wait = 1, ReverseLeft = 3, HandBrakeLeft = 4, HandBrakeRight = 5, ReverseRight = 13, GoForwardStraight = 23, SwerveLeft = 10, SwerveRight = 11 }
}
namespace Rage.Attributes
{
    [AttributeUsage(AttributeTargets.Method)] public sealed class ConsoleCommandAttribute : Attribute
    {
        public ConsoleCommandAttribute() { }
        public ConsoleCommandAttribute(string description) { Description = description; }
        public string Name { get; set; }
        public string Description { get; set; }
    }
    [AttributeUsage(AttributeTargets.Parameter)] public sealed class ConsoleCommandParameterAttribute : Attribute
    {
        public ConsoleCommandParameterAttribute() { }
        public ConsoleCommandParameterAttribute(string description) { Description = description; }
        public string Description { get; set; }
    }
}
