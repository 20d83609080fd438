// Stand-in for the game host's entity API (Entity, Ped, Vehicle, Object, Blip, Model, Player, PoolHandle) in namespace Rage:
// entities live in the runner's world list (World.All) and only hold plain state.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Dynamic;
using System.Linq;
namespace Rage
{
    public struct PoolHandle
    {
        public uint Value;
        public PoolHandle(uint v) { Value = v; }
        public static implicit operator uint(PoolHandle h) => h.Value;
        public static implicit operator PoolHandle(uint v) => new PoolHandle(v);
        public override string ToString() => Value.ToString();
    }

    public interface IHandleable { PoolHandle Handle { get; } bool IsValid(); }
    public interface ISpatial { Vector3 Position { get; set; } }
    public interface IDeletable { void Delete(); }

    public static class EntityExtensions
    {
        public static bool Exists(this IHandleable h) => h != null && h.IsValid();
    }

    /// <summary>Dynamic per-entity metadata: any member name reads/writes a slot; Contains tells if one is set.</summary>
    public sealed class Metadata : DynamicObject
    {
        readonly Dictionary<string, object> d = new Dictionary<string, object>();
        public bool Contains(string name) { lock (d) return d.ContainsKey(name); }
        public override bool TryGetMember(GetMemberBinder b, out object r) { lock (d) d.TryGetValue(b.Name, out r); return true; }
        public override bool TrySetMember(SetMemberBinder b, object v) { lock (d) d[b.Name] = v; return true; }
        public override bool TryGetIndex(GetIndexBinder b, object[] i, out object r) { lock (d) d.TryGetValue(i[0].ToString(), out r); return true; }
    }

    public struct Model
    {
        static readonly Dictionary<uint, string> names = new Dictionary<uint, string>();
        public uint Hash { get; }
        public Model(string name) { Hash = GetHash(name ?? ""); lock (names) names[Hash] = name ?? ""; }
        public Model(uint hash) { Hash = hash; }
        public string Name { get { lock (names) return names.TryGetValue(Hash, out var n) ? n : "0x" + Hash.ToString("X8"); } }
        public bool IsValid => Hash != 0;
        public bool IsLoaded => true;
        public void LoadAndWait() { }
        bool Has(params string[] s) { var n = Name; return s.Any(x => n.IndexOf(x, StringComparison.OrdinalIgnoreCase) >= 0); }
        public bool IsPed => Has("_m_", "_f_", "_y_", "mp_", "player", "cop", "s_m", "a_m", "a_f", "s_f", "g_m", "u_m", "csb_", "ig_");
        public bool IsVehicle => !IsPed;
        public bool IsHelicopter => Has("heli", "polmav", "maverick", "buzzard", "annihilator", "frogger");
        public bool IsBoat => Has("boat", "predator", "dinghy", "jetmax", "seashark");
        public bool IsPlane => Has("plane", "jet", "lazer", "cuban", "duster");
        public bool IsBike => Has("bike", "policeb", "sanchez", "bati", "faggio", "bmx");
        public bool IsCar => IsVehicle && !IsHelicopter && !IsBoat && !IsPlane && !IsBike;
        public Vector3 Dimensions => IsPed ? new Vector3(0.6f, 0.4f, 1.8f) : IsBike ? new Vector3(0.8f, 2.2f, 1.2f) : Has("bus", "truck", "firetruk", "ambulance") ? new Vector3(2.6f, 8f, 3.2f) : new Vector3(2f, 4.8f, 1.5f);
        public bool IsLawEnforcementVehicle => Has("police", "sheriff", "fbi", "pranger", "riot", "polmav");
        public bool IsEmergencyVehicle => IsLawEnforcementVehicle || Has("ambulance", "firetruk");
        public static uint GetHash(string s)
        {
            uint h = 0;
            foreach (char c in s.ToLowerInvariant()) { h += c; h += h << 10; h ^= h >> 6; }
            h += h << 3; h ^= h >> 11; h += h << 15; return h;
        }
        public static implicit operator Model(string name) => new Model(name);
        public override bool Equals(object o) => o is Model m && m.Hash == Hash;
        public override int GetHashCode() => (int)Hash;
        public override string ToString() => Name;
    }

    public abstract class Entity : IHandleable, ISpatial, IDeletable
    {
        static int nextHandle = 100;
        internal bool alive = true;
        Vector3 pos;
        protected Entity(Model model, Vector3 position, float heading)
        {
            Handle = new PoolHandle((uint)System.Threading.Interlocked.Increment(ref nextHandle));
            Model = model; pos = position; Heading = heading;
            World.Add(this);
        }
        public PoolHandle Handle { get; }
        public Model Model { get; set; }
        Entity attachedTo; Vector3 attachOffset;
        public virtual Vector3 Position { get => EntityExtensions.Exists(attachedTo) ? attachedTo.GetOffsetPosition(attachOffset) : pos; set { pos = value; attachedTo = null; } }
        public void AttachTo(Entity e, int boneIndex, Vector3 offset, Rotator rotation) { attachedTo = e; attachOffset = offset; }
        public void Detach() { if (attachedTo != null) { pos = Position; attachedTo = null; } }
        public float Heading { get; set; }
        public Rotator Rotation { get => new Rotator(0, 0, Heading); set => Heading = value.Yaw; }
        public Vector3 ForwardVector => MathHelper.ConvertHeadingToDirection(Heading);
        public Vector3 RightVector => MathHelper.ConvertHeadingToDirection(Heading - 90);
        public Vector3 Velocity { get; set; }
        public float Speed { get => Velocity.Length(); set => Velocity = ForwardVector * value; }
        public bool IsPersistent { get; set; }
        public int Health { get; set; } = 200;
        public bool IsDead => Health <= 0;
        public bool IsAlive => !IsDead;
        public bool IsVisible { get; set; } = true;
        public bool IsPositionFrozen { get; set; }
        public bool IsInvincible { get; set; }
        public dynamic Metadata { get; } = new Metadata();
        public virtual bool IsValid() => alive;
        public bool Exists() => IsValid();
        public static implicit operator bool(Entity e) => e != null && e.IsValid();
        public float TravelDistanceTo(Vector3 p) => Vector3.Distance(Position, p);
        public float Length => Model.Dimensions.Y;
        public virtual void Delete() { alive = false; World.Remove(this); }
        public void Dismiss() => IsPersistent = false;
        public float DistanceTo(Vector3 p) => Vector3.Distance(Position, p);
        public float DistanceTo(ISpatial e) => e == null ? float.MaxValue : Vector3.Distance(Position, e.Position);
        public float DistanceTo2D(Vector3 p) => Vector3.Distance2D(Position, p);
        public Vector3 GetOffsetPosition(Vector3 o) => Position + RightVector * o.X + ForwardVector * o.Y + Vector3.WorldUp * o.Z;
        public Vector3 GetOffsetPositionFront(float d) => GetOffsetPosition(new Vector3(0, d, 0));
        public Vector3 GetOffsetPositionRight(float d) => GetOffsetPosition(new Vector3(d, 0, 0));
        public Vector3 FrontPosition => GetOffsetPositionFront(2f);
        public Blip AttachBlip() => new Blip(this);
        public Blip[] GetAttachedBlips() => World.AllOf<Blip>().Where(b => b.Entity == this).ToArray();
        public override string ToString() => $"{GetType().Name}#{Handle.Value}({Model.Name})";
    }

    public class Object : Entity
    {
        public Object(Model model, Vector3 position) : this(model, position, 0f) { }
        public Object(Model model, Vector3 position, float heading) : base(model, position, heading) { }
    }

    public class Ped : Entity
    {
        static readonly string[] models = { "a_m_y_business_01", "a_f_y_hipster_01", "a_m_m_skater_01", "a_f_m_bevhills_01", "a_m_y_genstreet_01" };
        public Ped(Vector3 position) : this(models[MathHelper.GetRandomInteger(models.Length)], position, 0f) { }
        public Ped(Model model, Vector3 position, float heading) : base(model, position, heading) { Tasks = new TaskInvoker(this); Inventory = new Inventory(); }
        public TaskInvoker Tasks { get; }
        public Vehicle CurrentVehicle { get; internal set; }
        public Vehicle LastVehicle { get; internal set; }
        public int SeatIndex { get; internal set; } = -3;
        public override Vector3 Position { get => EntityExtensions.Exists(CurrentVehicle) ? CurrentVehicle.Position : base.Position; set { base.Position = value; } }
        public bool IsInAnyVehicle(bool atGetIn) => EntityExtensions.Exists(CurrentVehicle);
        public bool IsInVehicle(Vehicle v, bool atGetIn) => v != null && CurrentVehicle == v;
        public bool IsMale => !IsFemale;
        public bool IsFemale => Model.Name.Contains("_f_");
        public bool IsHuman => true;
        public bool BlockPermanentEvents { get; set; }
        public bool IsRagdoll { get; set; }
        public bool IsCuffed { get; set; }
        public bool IsInjured => Health < 100;
        public bool IsSprinting => Tasks.moveSpeed > 5f;
        public int GetBoneIndex(PedBoneId bone) => (int)bone;
        public Inventory Inventory { get; }
        public RelationshipGroup RelationshipGroup { get; set; } = "CIVMALE";
        public Ped[] GetNearbyPeds(int max) => World.GetNearbyPeds(Position, 50f, max + 1).Where(p => p != this).Take(max).ToArray();
        public Vehicle[] GetNearbyVehicles(int max) => World.GetNearbyVehicles(Position, 50f, max + 1).Where(v => v != CurrentVehicle).Take(max).ToArray();
        public void WarpIntoVehicle(Vehicle v, int seat)
        {
            if (v == null) return;
            CurrentVehicle?.SetSeat(this, null);
            if (seat == -2) seat = v.GetFreeSeatIndex() ?? -1;
            v.SetSeat(this, seat);
            CurrentVehicle = v; LastVehicle = v; SeatIndex = seat;
        }
        internal void LeaveCurrentVehicle()
        {
            var v = CurrentVehicle; if (v == null) return;
            v.SetSeat(this, null); CurrentVehicle = null; SeatIndex = -3;
            base.Position = v.GetOffsetPositionRight(SeatIndex % 2 == 0 ? 1.5f : -1.5f);
        }
        public override void Delete() { LeaveCurrentVehicle(); Tasks.Clear(); base.Delete(); }
    }

    public class Vehicle : Entity
    {
        readonly Dictionary<int, Ped> seats = new Dictionary<int, Ped>();
        static int plateSeq = MathHelper.GetRandomInteger(10000, 90000);
        public Vehicle(Model model, Vector3 position) : this(model, position, 0f) { }
        public Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            Health = 1000;
            LicensePlate = $"{(char)('A' + MathHelper.GetRandomInteger(26))}{System.Threading.Interlocked.Increment(ref plateSeq)}{(char)('A' + MathHelper.GetRandomInteger(26))}{MathHelper.GetRandomInteger(10)}";
        }
        internal void SetSeat(Ped p, int? seat)
        {
            lock (seats)
            {
                foreach (var k in seats.Where(kv => kv.Value == p).Select(kv => kv.Key).ToList()) seats.Remove(k);
                if (seat.HasValue) seats[seat.Value] = p;
            }
        }
        internal int? GetFreeSeatIndex() { for (int i = -1; i < PassengerCapacity; i++) if (IsSeatFree(i)) return i; return null; }
        public Ped Driver => GetPedOnSeat(-1);
        public bool HasDriver => Driver != null;
        public Ped GetPedOnSeat(int seat) { lock (seats) return seats.TryGetValue(seat, out var p) && EntityExtensions.Exists(p) ? p : null; }
        public bool IsSeatFree(int seat) => GetPedOnSeat(seat) == null;
        public Ped[] Occupants { get { lock (seats) return seats.Values.Where(p => EntityExtensions.Exists(p)).ToArray(); } }
        public Ped[] Passengers { get { lock (seats) return seats.Where(kv => kv.Key >= 0 && EntityExtensions.Exists(kv.Value)).Select(kv => kv.Value).ToArray(); } }
        public int PassengerCapacity => Model.IsBike ? 1 : 3;
        public Ped CreateRandomDriver() { var p = new Ped(Position); p.WarpIntoVehicle(this, -1); return p; }
        public string LicensePlate { get; set; }
        public bool IsSirenOn { get; set; }
        public bool IsSirenSilent { get; set; }
        public bool IsPoliceVehicle => Model.IsLawEnforcementVehicle;
        public bool IsCar => Model.IsCar;
        public bool IsBoat => Model.IsBoat;
        public bool IsBike => Model.IsBike;
        public bool IsHelicopter => Model.IsHelicopter;
        public bool IsPlane => Model.IsPlane;
        public bool IsTrailer => Model.Name.IndexOf("trailer", StringComparison.OrdinalIgnoreCase) >= 0;
        public Vehicle Trailer { get; set; }
        public bool HasTrailer => EntityExtensions.Exists(Trailer);
        public float FuelLevel { get; set; } = 65f;
        public float EngineHealth { get; set; } = 1000f;
        public float FuelTankHealth { get; set; } = 1000f;
        public bool IsEngineOn { get; set; } = true;
        public bool IsStolen { get; set; }
        public float DirtLevel { get; set; }
        public VehicleLockStatus LockStatus { get; set; } = VehicleLockStatus.Unlocked;
        public VehicleClass Class => IsBoat ? VehicleClass.Boats : IsHelicopter ? VehicleClass.Helicopters : IsPlane ? VehicleClass.Planes : IsBike ? VehicleClass.Motorcycles
            : IsPoliceVehicle || Model.IsEmergencyVehicle ? VehicleClass.Emergency : IsTrailer ? VehicleClass.Utility
            : Model.Name.IndexOf("van", StringComparison.OrdinalIgnoreCase) >= 0 ? VehicleClass.Vans : Model.Dimensions.Y > 6f ? VehicleClass.Commercial : VehicleClass.Sedans;
        public override void Delete() { foreach (var p in Occupants) p.LeaveCurrentVehicle(); base.Delete(); }
    }

    public class Blip : IHandleable, ISpatial, IDeletable
    {
        static uint next = 1;
        bool alive = true; Vector3 pos;
        public Blip(Vector3 position) : this(position, 0f) { }
        public Blip(Vector3 position, float radius) { pos = position; Scale = radius; Handle = new PoolHandle(next++); World.Add(this); }
        public Blip(Entity e) : this(e.Position) { Entity = e; }
        public PoolHandle Handle { get; }
        public Entity Entity { get; }
        public Vector3 Position { get => EntityExtensions.Exists(Entity) ? Entity.Position : pos; set => pos = value; }
        public Color Color { get; set; } = Color.Yellow;
        public float Alpha { get; set; } = 1f;
        public float Scale { get; set; } = 1f;
        public string Name { get; set; } = "";
        public bool IsRouteEnabled { get; set; }
        public bool IsValid() => alive && (Entity == null || Entity.IsValid());
        public bool Exists() => IsValid();
        public void Delete() { alive = false; World.Remove(this); }
    }

    public struct RelationshipGroup
    {
        public RelationshipGroup(string name) { Name = name ?? ""; }
        public string Name { get; }
        public static implicit operator RelationshipGroup(string name) => new RelationshipGroup(name);
        public static bool operator ==(RelationshipGroup a, RelationshipGroup b) => string.Equals(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        public static bool operator !=(RelationshipGroup a, RelationshipGroup b) => !(a == b);
        public override bool Equals(object o) => o is RelationshipGroup g && g == this;
        public override int GetHashCode() => (Name ?? "").ToUpperInvariant().GetHashCode();
        public override string ToString() => Name;
    }

    public sealed class Inventory
    {
        internal readonly List<WeaponDescriptor> list = new List<WeaponDescriptor>();
        public WeaponDescriptor[] Weapons { get { lock (list) return list.ToArray(); } }
        public void GiveNewWeapon(WeaponAsset asset, short ammo, bool equip) { lock (list) if (!list.Any(w => w.Asset.Hash == asset.Hash)) list.Add(new WeaponDescriptor(asset)); }
        public bool HasWeapon(uint hash) { lock (list) return list.Any(w => w.Asset.Hash == hash); }
    }
    public sealed class WeaponDescriptor
    {
        internal WeaponDescriptor(WeaponAsset a) { Asset = a; }
        public WeaponAsset Asset { get; }
    }
    public struct WeaponAsset
    {
        public WeaponAsset(uint hash) { Hash = hash; }
        public uint Hash { get; }
        public static implicit operator WeaponAsset(uint hash) => new WeaponAsset(hash);
        public override string ToString() => new Model(Hash).Name;
    }

    public sealed class Player
    {
        internal Player(Ped c) { Character = c; }
        public Ped Character { get; internal set; }
    }
}
