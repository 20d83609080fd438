// Stand-in for the UltimateBackup plug-in's API (reached by reflection): each call spawns a unit behind the player and prints a line.
using System.Collections.Generic;
using System.Linq;
using Rage;

namespace UltimateBackup.API
{
    public static class Functions
    {
        private static readonly List<Entity> Spawned = new List<Entity>();
        private const string Cop = "S_M_Y_COP_01", Trooper = "S_M_Y_HWAYCOP_01", Swat = "S_M_Y_SWAT_01";

        public static void callCode2Backup(bool notify, bool state) => Send(notify, "Code 2 backup", state);
        public static void callCode3Backup(bool notify, bool state) => Send(notify, "Code 3 backup", state);
        public static void callTrafficStopBackup(bool notify, bool state) => Send(notify, "Traffic stop backup", state);
        public static void callFelonyStopBackup(bool notify, bool state) { Send(notify, "Felony stop backup", state); Send(false, "Felony stop backup", state); }
        public static void callPursuitBackup(bool notify, bool state) => Send(notify, "Pursuit backup", state);
        public static void callFemaleBackup(bool notify, bool state) => Send(notify, "Female unit", state, state ? "S_F_Y_SHERIFF_01" : "S_F_Y_COP_01");
        public static void callK9Backup(bool notify, bool state) => Send(notify, "K9 unit", state, state ? Trooper : Cop, "A_C_SHEPHERD");
        public static void callCode3SwatBackup(bool notify, bool noose) => Unit(notify, noose ? "NOOSE team" : "SWAT team", noose ? "FBI2" : "RIOT", Swat, Swat, Swat, Swat);
        public static void callGroupBackup(bool notify) { Send(notify, "Group backup", false); Send(false, "Group backup", false); Send(false, "Group backup", true); }
        public static void callPanicButtonBackup(bool notify) { Send(notify, "PANIC button", false); Send(false, "PANIC button", true); }
        public static void callAmbulance() => Unit(true, "Ambulance", "AMBULANCE", "S_M_M_PARAMEDIC_01", "S_M_M_PARAMEDIC_01");
        public static void callFireDepartment() => Unit(true, "Fire department", "FIRETRUK", "S_M_Y_FIREMAN_01", "S_M_Y_FIREMAN_01");
        public static void callRoadBlockBackup() => Unit(true, "Roadblock", "POLICE", Cop);
        public static void callSpikeStripsBackup() => Unit(true, "Spike strips", "POLICE", Cop);
        public static bool isUltimateBackupCop(Ped ped) { lock (Spawned) return ped != null && Spawned.Contains(ped); }

        public static void dismissAllBackupUnits()
        {
            lock (Spawned)
            {
                Game.LogTrivial($"[UltimateBackup] Dismissed {Spawned.Count(e => e.Exists())} backup entities.");
                foreach (var e in Spawned.Where(e => e.Exists())) e.Dismiss();
                Spawned.Clear();
            }
        }

        private static void Send(bool notify, string label, bool state, params string[] crew)
            => Unit(notify, (state ? "State " : "Local ") + label, state ? "POLICE4" : "POLICE", crew.Length > 0 ? crew : new[] { state ? Trooper : Cop });

        private static void Unit(bool notify, string label, string car, params string[] crew)
        {
            Ped me = Game.LocalPlayer.Character;
            lock (Spawned)
            {
                var veh = new Vehicle(car, me.GetOffsetPositionFront(-30f - 6f * (Spawned.Count % 10)), me.Heading) { IsPersistent = true };
                Spawned.Add(veh);
                for (int i = 0; i < crew.Length; i++)
                {
                    var p = new Ped(crew[i], veh.Position, me.Heading) { IsPersistent = true };
                    p.WarpIntoVehicle(veh, i - 1);
                    Spawned.Add(p);
                }
            }
            Game.LogTrivial($"[UltimateBackup] {label} responding ({car}, {crew.Length} aboard).");
            if (notify) Game.DisplayNotification($"~b~Ultimate Backup~s~~n~{label} responding.");
        }
    }
}
