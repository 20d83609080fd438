// Stand-in for the game host's World API: a list of the peds, vehicles, objects and blips the plug-ins or the runner created.
using System;
using System.Collections.Generic;
using System.Linq;
namespace Rage
{
    public static class World
    {
        static readonly List<IHandleable> all = new List<IHandleable>();
        internal static void Add(IHandleable h) { lock (all) all.Add(h); }
        internal static void Remove(IHandleable h) { lock (all) all.Remove(h); }
        internal static T[] AllOf<T>() where T : IHandleable { lock (all) return all.OfType<T>().Where(x => x.IsValid()).ToArray(); }

        public static DateTime DateTime { get; set; } = System.DateTime.Today.AddHours(13);
        public static TimeSpan TimeOfDay { get => DateTime.TimeOfDay; set => DateTime = DateTime.Date + value; }
        public static WeatherType Weather { get; set; } = WeatherType.Clear;

        public static Ped[] GetAllPeds() => AllOf<Ped>();
        public static Vehicle[] GetAllVehicles() => AllOf<Vehicle>();
        public static Blip[] GetAllBlips() => AllOf<Blip>();
        public static IEnumerable<Ped> EnumeratePeds() => AllOf<Ped>();
        public static IEnumerable<Vehicle> EnumerateVehicles() => AllOf<Vehicle>();
        public static Entity GetEntityByHandle(PoolHandle h) => AllOf<Entity>().FirstOrDefault(e => e.Handle.Value == h.Value);
        public static T GetEntityByHandle<T>(PoolHandle h) where T : Entity => GetEntityByHandle(h) as T;
        public static Entity[] GetEntities(Vector3 p, float radius, GetEntitiesFlags flags)
        {
            var me = Game.LocalPlayer.Character;
            return AllOf<Entity>().Where(e => e.DistanceTo(p) <= radius && Pass(e, flags, me)).OrderBy(e => e.DistanceTo(p)).ToArray();
        }
        static bool Pass(Entity e, GetEntitiesFlags f, Ped me)
        {
            if ((f & GetEntitiesFlags.ExcludePlayerPed) != 0 && e == me) return false;
            if ((f & GetEntitiesFlags.ExcludePlayerVehicle) != 0 && e == me.CurrentVehicle) return false;
            if ((f & GetEntitiesFlags.ExcludeEmptyVehicles) != 0 && e is Vehicle ve && ve.Occupants.Length == 0) return false;
            if ((f & GetEntitiesFlags.ExcludeOccupiedVehicles) != 0 && e is Vehicle vo && vo.Occupants.Length > 0) return false;
            if (e is Ped p) return (f & GetEntitiesFlags.ConsiderAllPeds) != 0 || ((f & GetEntitiesFlags.ConsiderHumanPeds) != 0 && p.IsHuman);
            if (e is Vehicle v) return (f & GetEntitiesFlags.ConsiderAllVehicles) != 0
                || ((f & GetEntitiesFlags.ConsiderGroundVehicles) != 0 && !v.IsHelicopter && !v.IsPlane && !v.IsBoat)
                || ((f & GetEntitiesFlags.ConsiderCars) != 0 && v.IsCar) || ((f & GetEntitiesFlags.ConsiderBoats) != 0 && v.IsBoat)
                || ((f & GetEntitiesFlags.ConsiderAirVehicles) != 0 && (v.IsHelicopter || v.IsPlane));
            return (f & GetEntitiesFlags.ConsiderAllObjects) != 0;
        }
        public static Ped[] GetNearbyPeds(Vector3 p, float radius, int max) => GetEntities(p, radius, GetEntitiesFlags.ConsiderAllPeds).Cast<Ped>().Take(max).ToArray();
        public static Vehicle[] GetNearbyVehicles(Vector3 p, float radius, int max) => GetEntities(p, radius, GetEntitiesFlags.ConsiderAllVehicles).Cast<Vehicle>().Take(max).ToArray();

        /// <summary>The street grid of the stand-in: streets run every 50 m along X and Y.</summary>
        public static Vector3 GetNextPositionOnStreet(Vector3 p) =>
            Math.Abs(p.X - Snap(p.X)) < Math.Abs(p.Y - Snap(p.Y)) ? new Vector3(Snap(p.X), p.Y, p.Z) : new Vector3(p.X, Snap(p.Y), p.Z);
        static float Snap(float v) => (float)Math.Round(v / 50f) * 50f;
        static readonly string[] streets = { "Vespucci Blvd", "Alta St", "Power St", "San Andreas Ave", "Strawberry Ave", "Davis Ave", "Grove St", "Elgin Ave" };
        public static string GetStreetName(Vector3 p) => streets[(int)Math.Abs(Math.Round((Math.Abs(p.X - Snap(p.X)) < Math.Abs(p.Y - Snap(p.Y)) ? p.X : p.Y) / 50f)) % streets.Length];
        public static float? GetGroundZ(Vector3 p, bool ignoreWater, bool ignoreDistance) => 30f;
        public static HitResult TraceLine(Vector3 start, Vector3 end, TraceFlags flags, params Entity[] ignore)
        {
            if ((flags & (TraceFlags.IntersectPeds | TraceFlags.IntersectVehicles | TraceFlags.IntersectObjects)) != 0)
            {
                var dir = end - start; float len = dir.Length(); if (len <= 0) return new HitResult();
                dir /= len;
                foreach (var e in AllOf<Entity>().Where(e => Array.IndexOf(ignore ?? new Entity[0], e) < 0).OrderBy(e => e.DistanceTo(start)))
                {
                    if (e is Ped && (flags & TraceFlags.IntersectPeds) == 0 || e is Vehicle && (flags & TraceFlags.IntersectVehicles) == 0 || e is Object && (flags & TraceFlags.IntersectObjects) == 0) continue;
                    float t = Vector3.Dot(e.Position - start, dir);
                    if (t >= 0 && t <= len && Vector3.Distance(start + dir * t, e.Position) < (e is Vehicle ? 2.5f : 1f))
                        return new HitResult { Hit = true, HitPosition = start + dir * t };
                }
            }
            return new HitResult();
        }
    }

    public struct HitResult
    {
        public bool Hit { get; internal set; }
        public Vector3 HitPosition { get; internal set; }
    }
}
