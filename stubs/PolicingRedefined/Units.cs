// Stand-in for the Policing Redefined plug-in's unit spawning and search-item generation (internal helpers).
using System;
using System.Collections.Generic;
using System.Linq;
using PolicingRedefined.Backup.Entities;
using PolicingRedefined.Interaction.Assets;
using Rage;

namespace PolicingRedefined
{
    internal static class Units
    {
        internal static readonly Random Rng = new Random();
        private static readonly List<Entity> Spawned = new List<Entity>();
        private static readonly Dictionary<EBackupUnit, (string Label, string Car, string[] Crew)> Table = new Dictionary<EBackupUnit, (string, string, string[])>
        {
            [EBackupUnit.LocalUnit] = ("Local patrol", "POLICE", new[] { "S_M_Y_COP_01" }),
            [EBackupUnit.StateUnit] = ("State patrol", "POLICE4", new[] { "S_M_Y_HWAYCOP_01" }),
            [EBackupUnit.LocalFemaleUnit] = ("Local patrol (female)", "POLICE", new[] { "S_F_Y_COP_01" }),
            [EBackupUnit.StateFemaleUnit] = ("State patrol (female)", "POLICE4", new[] { "S_F_Y_SHERIFF_01" }),
            [EBackupUnit.K9Unit] = ("K9 unit", "POLICE3", new[] { "S_M_Y_COP_01", "A_C_SHEPHERD" }),
            [EBackupUnit.StateK9Unit] = ("State K9 unit", "POLICE4", new[] { "S_M_Y_HWAYCOP_01", "A_C_SHEPHERD" }),
            [EBackupUnit.SWATUnit] = ("SWAT team", "RIOT", new[] { "S_M_Y_SWAT_01", "S_M_Y_SWAT_01", "S_M_Y_SWAT_01", "S_M_Y_SWAT_01" }),
            [EBackupUnit.NooseUnit] = ("NOOSE team", "FBI2", new[] { "S_M_Y_SWAT_01", "S_M_Y_SWAT_01", "S_M_Y_SWAT_01", "S_M_Y_SWAT_01" }),
            [EBackupUnit.Ambulance] = ("Ambulance", "AMBULANCE", new[] { "S_M_M_PARAMEDIC_01", "S_M_M_PARAMEDIC_01" }),
            [EBackupUnit.FireDepartment] = ("Fire department", "FIRETRUK", new[] { "S_M_Y_FIREMAN_01", "S_M_Y_FIREMAN_01" }),
            [EBackupUnit.CoronerUnit] = ("Coroner", "SPEEDO", new[] { "S_M_M_DOCTOR_01" }),
            [EBackupUnit.AnimalServiceUnit] = ("Animal control", "BISON", new[] { "A_M_M_FARMER_01" }),
            [EBackupUnit.TowTruck] = ("Tow truck", "FLATBED", new[] { "S_M_M_TRUCKER_01" }),
        };

        internal static string Label(EBackupUnit u) => Table[u].Label;

        /// <summary>Spawns the unit's vehicle behind the player with its crew inside, and prints a line.</summary>
        internal static bool Send(EBackupUnit unit, EBackupResponseCode code, bool notify, string label, string car = null, string crewModel = null)
        {
            var t = Table[unit];
            Ped me = Game.LocalPlayer.Character;
            Vehicle veh;
            int crew;
            lock (Spawned)
            {
                veh = new Vehicle(car ?? t.Car, me.GetOffsetPositionFront(-30f - 6f * (Spawned.Count % 10)), me.Heading) { IsPersistent = true };
                Spawned.Add(veh);
                var models = crewModel != null ? new[] { crewModel } : t.Crew;
                for (crew = 0; crew < models.Length; crew++)
                {
                    var p = new Ped(models[crew], veh.Position, me.Heading) { IsPersistent = true };
                    p.WarpIntoVehicle(veh, crew - 1);
                    Spawned.Add(p);
                }
            }
            Say($"{label}: {t.Label} responding {code} ({veh.Model.Name}, {crew} aboard)");
            if (notify) Game.DisplayNotification($"~b~Policing Redefined~s~~n~{label}: {t.Label} responding ~y~{code}~s~");
            return true;
        }

        internal static void Dismiss(bool delete)
        {
            int n;
            lock (Spawned)
            {
                n = Spawned.Count(e => e.Exists());
                foreach (var e in Spawned.Where(e => e.Exists())) { if (delete) e.Delete(); else e.Dismiss(); }
                Spawned.Clear();
            }
            Say($"All backup units dismissed ({n} entities).");
        }

        internal static void Say(string line) => Game.LogTrivial("[PolicingRedefined] " + line);

        internal static Ped NearestPed()
        {
            Ped me = Game.LocalPlayer.Character;
            return World.GetAllPeds().Where(p => p != null && p.Exists() && p != me && p.Position.DistanceTo(me.Position) < 30f)
                .OrderBy(p => p.Position.DistanceTo(me.Position)).FirstOrDefault();
        }

        internal static Vehicle NearestVehicle()
        {
            Ped me = Game.LocalPlayer.Character;
            Vehicle mine = me.IsInAnyVehicle(false) ? me.CurrentVehicle : null;
            return World.GetAllVehicles().Where(v => v != null && v.Exists() && v != mine && v.Position.DistanceTo(me.Position) < 30f)
                .OrderBy(v => v.Position.DistanceTo(me.Position)).FirstOrDefault();
        }
    }

    internal static class Items
    {
        private static readonly string[] Guns = { "Pistol", "Combat Pistol", "Revolver", "Micro SMG", "Sawed-off Shotgun" };
        private static readonly string[] Blades = { "Knife", "Switchblade", "Brass Knuckles", "Machete" };
        private static readonly string[] Misc = { "Wallet", "Cell Phone", "Lighter", "Keys", "Cigarettes", "Receipt", "Rolling Papers", "Syringe" };

        /// <summary>Random search items, between min and max of them.</summary>
        internal static List<SearchItem> Roll(int min, int max)
        {
            var r = Units.Rng;
            var list = new List<SearchItem>();
            lock (r)
            {
                for (int i = r.Next(min, max + 1); i > 0; i--)
                {
                    int k = r.Next(20);
                    if (k < 3) { var d = (EDrugType)r.Next(1, 5); list.Add(new DrugItem { Value = "~r~" + d.ToString().ToLowerInvariant() + "~s~", DrugType = d }); }
                    else if (k < 5)
                    {
                        var st = (EFirearmState)r.Next(3);
                        list.Add(new FirearmItem { Value = "~r~" + Guns[r.Next(Guns.Length)] + "~s~", IsStolen = r.Next(4) == 0, FirearmState = st, FirearmSn = st == EFirearmState.MISSING_SERIAL ? null : "SN" + r.Next(100000, 999999) });
                    }
                    else if (k < 7) list.Add(new WeaponItem { Value = "~o~" + Blades[r.Next(Blades.Length)] + "~s~" });
                    else if (k < 12) list.Add(new SearchItem { Value = $"~g~${r.Next(5, 400)}~s~ Cash" });
                    else list.Add(new SearchItem { Value = Misc[r.Next(Misc.Length)] });
                }
            }
            return list;
        }
    }
}
