// Stand-in for the game host's native-call API (Rage.Native): NativeFunction.Natives (dynamic), CallByName, NativeArgument.
// Natives the stand-in knows answer from the runner's world; any other returns default(T) and leaves out arguments as they are.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Runtime.InteropServices;
namespace Rage.Native
{
    public sealed class NativeArgument
    {
        internal readonly object Value;
        public NativeArgument(object v) { Value = v; }
        public static implicit operator NativeArgument(int v) => new NativeArgument(v);
        public static implicit operator NativeArgument(uint v) => new NativeArgument(v);
        public static implicit operator NativeArgument(float v) => new NativeArgument(v);
        public static implicit operator NativeArgument(bool v) => new NativeArgument(v);
        public static implicit operator NativeArgument(string v) => new NativeArgument(v);
        public static implicit operator NativeArgument(IntPtr v) => new NativeArgument(v);
        public static implicit operator NativeArgument(Ped v) => new NativeArgument(v);
        public static implicit operator NativeArgument(Blip v) => new NativeArgument(v);
    }

    public static class NativeFunction
    {
        public static dynamic Natives { get; } = new NativeCaller();
        public static T CallByName<T>(string name, params NativeArgument[] args) => (T)Conv(Call(name, args.Select(a => a?.Value).ToArray(), typeof(T)), typeof(T));

        sealed class NativeCaller : DynamicObject
        {
            public override bool TryInvokeMember(InvokeMemberBinder b, object[] args, out object result)
            {
                var ta = b.GetType().GetInterfaces().Concat(new[] { b.GetType() }).Select(t => t.GetProperty("TypeArguments", (System.Reflection.BindingFlags)60))
                    .FirstOrDefault(p => p != null)?.GetValue(b) as IEnumerable<Type>;
                var t = ta?.FirstOrDefault();
                var r = Call(b.Name, args, t ?? typeof(object));
                result = t != null ? Conv(r, t) : new NativeResult(r);
                return true;
            }
        }

        /// <summary>Result of an untyped call: converts to whatever the caller casts it to.</summary>
        sealed class NativeResult : DynamicObject
        {
            readonly object v; public NativeResult(object v) { this.v = v; }
            public override bool TryConvert(ConvertBinder b, out object r) { r = Conv(v, b.Type); return true; }
        }

        internal static object Conv(object v, Type t)
        {
            if (t == typeof(void) || t == typeof(object)) return v;
            if (v == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(v)) return v;
            if (v is bool b && t != typeof(string)) v = b ? 1 : 0;
            if (v is IHandleable h && t != typeof(string)) v = h.Handle.Value;
            if (t == typeof(bool)) return Convert.ToDouble(v) != 0;
            try { return t.IsEnum ? Enum.ToObject(t, Convert.ToInt64(v)) : Convert.ChangeType(v, t); }
            catch { return t.IsValueType ? Activator.CreateInstance(t) : null; }
        }

        static readonly Dictionary<string, int> counters = new Dictionary<string, int>();
        static int Next(string k) { lock (counters) { counters.TryGetValue(k, out var n); return counters[k] = n + 1; } }
        static readonly HashSet<int> fires = new HashSet<int>();

        static Entity E(object a) => a as Entity ?? (a is PoolHandle || a is uint || a is int ? World.GetEntityByHandle(Convert.ToUInt32(a is PoolHandle ph ? ph.Value : a)) : null);
        static Ped P(object a) => E(a) as Ped;
        static Vehicle V(object a) => E(a) as Vehicle;
        static Blip B(object a) => a as Blip ?? World.GetAllBlips().FirstOrDefault(x => a != null && x.Handle.Value == Convert.ToUInt32(a is PoolHandle ph ? ph.Value : a));
        static float F(object a) => Convert.ToSingle(a);
        static int I(object a) => a is bool b ? (b ? 1 : 0) : Convert.ToInt32(a);
        static bool Bo(object a) => a is bool b ? b : Convert.ToInt32(a) != 0;
        static Vector3 Street(float x, float y, float z) => World.GetNextPositionOnStreet(new Vector3(x, y, z));
        static void Put<T>(object[] a, int i, T v) where T : struct
        {
            if (i >= a.Length) return;
            if (a[i] is IntPtr p && p != IntPtr.Zero) Marshal.StructureToPtr(v, p, false);
            else a[i] = a[i] != null && a[i].GetType() != typeof(T) ? Conv(v, a[i].GetType()) : v;
        }

        /// <summary>Runs a native by name on the stand-in world. Out arguments are written back into args.</summary>
        internal static object Call(string name, object[] a, Type ret)
        {
            switch (name.ToUpperInvariant())
            {
                case "GET_HASH_KEY": return new Model((string)a[0]).Hash;
                case "IS_PAUSE_MENU_ACTIVE": return Game.IsPaused;
                case "GET_NAME_OF_ZONE": return World.GetStreetName(new Vector3(F(a[0]), F(a[1]), 0)).Split(' ')[0].ToUpperInvariant();
                case "GET_GROUND_Z_FOR_3D_COORD": Put(a, 3, World.GetGroundZ(Vector3.Zero, false, false) ?? 0f); return true;
                case "GET_SAFE_COORD_FOR_PED": case "X_GET_SAFE_COORD_FOR_PED": Put(a, 4, Street(F(a[0]), F(a[1]), F(a[2])) + new Vector3(0, 0, 0) + Vector3.RelativeRight * 3f); return true;
                case "GET_CLOSEST_VEHICLE_NODE_WITH_HEADING":
                    { var p = Street(F(a[0]), F(a[1]), F(a[2])); Put(a, 3, p); Put(a, 4, Math.Abs(p.X % 50f) < 0.01f ? 0f : 270f); return ret == typeof(bool) ? (object)true : 1; }
                case "IS_DISABLED_CONTROL_PRESSED": case "IS_CONTROL_PRESSED": return Game.KeyStates.IsDown(I(a[1]) == 237 ? 1 : I(a[1]) == 238 ? 2 : -1);
                case "GET_DISABLED_CONTROL_NORMAL": case "GET_CONTROL_NORMAL": return I(a[1]) == 239 || I(a[1]) == 240 ? 0.5f : 0f;
                case "GET_VEHICLE_COLOURS": Put(a, 1, 0); Put(a, 2, 0); return null;
                case "GET_VEHICLE_DIRT_LEVEL": return V(a[0])?.DirtLevel ?? 0f;
                case "SET_VEHICLE_DIRT_LEVEL": if (V(a[0]) is Vehicle vd) vd.DirtLevel = F(a[1]); return null;
                case "GET_VEHICLE_PETROL_TANK_HEALTH": return V(a[0])?.FuelTankHealth ?? 0f;
                case "SET_VEHICLE_PETROL_TANK_HEALTH": if (V(a[0]) is Vehicle vp) vp.FuelTankHealth = F(a[1]); return null;
                case "SET_VEHICLE_DOORS_LOCKED": if (V(a[0]) is Vehicle vl) vl.LockStatus = (VehicleLockStatus)I(a[1]); return null;
                case "SET_VEHICLE_UNDRIVEABLE": if (V(a[0]) is Vehicle vu && Bo(a[1])) vu.EngineHealth = 0; return null;
                case "SET_VEHICLE_INDICATOR_LIGHTS": return null;
                case "ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME": lastText = a[0] as string; return null;
                case "END_TEXT_COMMAND_SET_BLIP_NAME": if (B(a[0]) is Blip bn) bn.Name = lastText ?? ""; return null;
                case "SET_NEW_WAYPOINT": Host.Out("waypoint", $"{F(a[0]):F0} {F(a[1]):F0}"); return null;
                case "SET_BLOCKING_OF_NON_TEMPORARY_EVENTS": if (P(a[0]) is Ped pb) pb.BlockPermanentEvents = Bo(a[1]); return null;
                case "GIVE_WEAPON_TO_PED": P(a[0])?.Inventory.GiveNewWeapon(Convert.ToUInt32(a[1]), Convert.ToInt16(a[2]), Bo(a[4])); return null;
                case "HAS_PED_GOT_WEAPON": return P(a[0])?.Inventory.HasWeapon(Convert.ToUInt32(a[1])) ?? false;
                case "TASK_SMART_FLEE_PED": if (P(a[0]) is Ped pf) pf.Tasks.ReactAndFlee(P(a[1])); return null;
                case "TASK_COMBAT_PED": if (P(a[0]) is Ped pc && P(a[1]) is Ped pt) pc.Tasks.FightAgainst(pt); return null;
                case "TASK_AIM_GUN_AT_ENTITY": if (P(a[0]) is Ped pa) pa.Tasks.AimWeaponAt(E(a[1]), I(a[2])); return null;
                case "TASK_STAND_STILL": if (P(a[0]) is Ped ps) ps.Tasks.StandStill(I(a[1])); return null;
                case "TASK_VEHICLE_DRIVE_WANDER": if (P(a[0]) is Ped pd) pd.Tasks.CruiseWithVehicle(V(a[1]), F(a[2]), VehicleDrivingFlags.None); return null;
                case "TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE": if (P(a[0]) is Ped pl) pl.Tasks.DriveToPosition(V(a[1]), new Vector3(F(a[2]), F(a[3]), F(a[4])), F(a[5]), VehicleDrivingFlags.None, F(a[7])); return null;
                case "TASK_VEHICLE_PARK": if (P(a[0]) is Ped pp) pp.Tasks.ParkVehicle(new Vector3(F(a[2]), F(a[3]), F(a[4])), F(a[5])); return null;
                case "START_SCRIPT_FIRE": { int id = Next("fire"); lock (fires) fires.Add(id); firePos[id] = new Vector3(F(a[0]), F(a[1]), F(a[2])); return id; }
                case "REMOVE_SCRIPT_FIRE": lock (fires) fires.Remove(I(a[0])); return null;
                case "IS_SCRIPT_FIRE_IN_AREA": lock (fires) { var c = new Vector3(F(a[0]), F(a[1]), F(a[2])); return fires.Any(f => firePos[f].DistanceTo(c) <= F(a[3])); }
                case "START_PARTICLE_FX_LOOPED_AT_COORD": case "REGISTER_PEDHEADSHOT": case "REGISTER_PEDHEADSHOT_TRANSPARENT": return Next(name);
                case "HAS_NAMED_PTFX_ASSET_LOADED": case "IS_PEDHEADSHOT_READY": case "IS_VEHICLE_WINDOW_INTACT": case "DOES_EXTRA_EXIST": return true;
                case "GET_PEDHEADSHOT_TXD_STRING": return IntPtr.Zero;
                case "DRAW_RECT":
                    if (HostFrame.Current is System.Drawing.Graphics g)
                    {
                        var s = HostFrame.Size; float w = F(a[2]) * s.Width, h = F(a[3]) * s.Height;
                        using (var br = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(I(a[7]), I(a[4]), I(a[5]), I(a[6])))) g.FillRectangle(br, F(a[0]) * s.Width - w / 2, F(a[1]) * s.Height - h / 2, w, h);
                    }
                    return null;
            }
            return ret == typeof(string) ? "" : null;
        }
        static string lastText;
        static readonly Dictionary<int, Vector3> firePos = new Dictionary<int, Vector3>();
    }
}
