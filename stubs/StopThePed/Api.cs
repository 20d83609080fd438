// Stand-in for the StopThePed plug-in's API: its static events, vehicle-status queries and the dispatch/service calls
// (the latter reached by reflection), plus its player interactions as console commands (runner: `cmd NAME`; tests call them).
using System;
using System.Collections.Generic;
using System.Linq;
using Rage;
using Rage.Attributes;

namespace StopThePed.API
{
    public delegate void STPPedEventHandler(Ped ped);
    public delegate void STPVehicleEventHandler(Vehicle vehicle);

    /// <summary>Status STP rolls for a vehicle when the player asks for it; None until then.</summary>
    public enum STPVehicleStatus { None, Valid, Expired, Unregistered, Uninsured }

    public static class Events
    {
        public static event STPPedEventHandler askIdEvent, askDriverLicenseEvent, patDownPedEvent, askRegistrationEvent, askInsuranceEvent;
        public static event STPVehicleEventHandler askPassengerIdEvent;

        [ConsoleCommand("STP: ask the nearest ped for ID")]
        public static void STPAskId() => Stp.OnPed(p => askIdEvent?.Invoke(p));

        [ConsoleCommand("STP: ask the nearest ped for a driver's license")]
        public static void STPAskLicense() => Stp.OnPed(p => askDriverLicenseEvent?.Invoke(p));

        [ConsoleCommand("STP: ask the passengers of the nearest vehicle for ID")]
        public static void STPAskPassengerId() => Stp.OnVehicle(v => askPassengerIdEvent?.Invoke(v));

        [ConsoleCommand("STP: pat down the nearest ped (writes its searchPed metadata)")]
        public static void STPPatDown() => Stp.OnPed(p =>
        {
            p.Metadata.searchPed = Stp.RollItems(1, 4);
            Stp.Say("Pat-down: " + (string)p.Metadata.searchPed);
            patDownPedEvent?.Invoke(p);
        });

        [ConsoleCommand("STP: search the nearest vehicle (writes searchDriver/searchPassenger/searchTrunk metadata)")]
        public static void STPSearchVehicle() => Stp.OnVehicle(v =>
        {
            v.Metadata.searchDriver = Stp.RollItems(0, 3);
            v.Metadata.searchPassenger = Stp.RollItems(0, 2);
            v.Metadata.searchTrunk = Stp.RollItems(1, 4);
            Stp.Say($"Vehicle search {v.LicensePlate}: driver [{(string)v.Metadata.searchDriver}] passenger [{(string)v.Metadata.searchPassenger}] trunk [{(string)v.Metadata.searchTrunk}]");
        });

        [ConsoleCommand("STP: run the registration of the nearest ped's vehicle")]
        public static void STPAskRegistration() => Stp.OnPed(p => { Stp.Roll(p, true); askRegistrationEvent?.Invoke(p); });

        [ConsoleCommand("STP: run the insurance of the nearest ped's vehicle")]
        public static void STPAskInsurance() => Stp.OnPed(p => { Stp.Roll(p, false); askInsuranceEvent?.Invoke(p); });
    }

    public static class Functions
    {
        public static STPVehicleStatus getVehicleRegistrationStatus(Vehicle vehicle) => Stp.Status(vehicle, true);
        public static STPVehicleStatus getVehicleInsuranceStatus(Vehicle vehicle) => Stp.Status(vehicle, false);
        public static void callAnimalControl() => Stp.Spawn("Animal control", "BISON", "A_M_M_FARMER_01");
        public static void callCoroner() => Stp.Spawn("Coroner", "SPEEDO", "S_M_M_DOCTOR_01");
        public static void callInsuranceService() => Stp.Spawn("Insurance service", "SENTINEL", "A_M_Y_BUSINESS_01");
        public static void callTowService() => Stp.Spawn("Tow service", "FLATBED", "S_M_M_TRUCKER_01");
        public static void callPoliceTransport() => Stp.Spawn("Police transport", "POLICET", "S_M_Y_COP_01");
        public static void requestPIT() => Stp.Say("Dispatch: PIT maneuver authorized.");
        public static void requestDispatchPedCheck(bool animate)
        {
            Ped p = Stp.NearestPed();
            if (p == null) { Stp.Say("Dispatch: no ped nearby to run."); return; }
            var who = LSPD_First_Response.Mod.API.Functions.GetPersonaForPed(p);
            Stp.Say(who == null ? "Dispatch: no record found." : $"Dispatch ped check: {who.FullName}, DOB {who.Birthday:yyyy-MM-dd}, license {who.ELicenseState}, {(who.Wanted ? "WANTED" : "no warrants")}");
        }
        public static void requestDispatchVehiclePlateCheck(bool animate)
        {
            Vehicle v = Stp.NearestVehicle();
            if (v == null) { Stp.Say("Dispatch: no vehicle nearby to run."); return; }
            Stp.Say($"Dispatch plate check: {v.LicensePlate}, registered to {LSPD_First_Response.Mod.API.Functions.GetVehicleOwnerName(v)}, registration {Stp.Status(v, true)}, insurance {Stp.Status(v, false)}");
        }
    }

    internal static class Stp
    {
        private static readonly Random Rng = new Random();
        private static readonly Dictionary<uint, STPVehicleStatus[]> Statuses = new Dictionary<uint, STPVehicleStatus[]>();
        private static readonly string[] Red = { "cocaine", "heroin", "meth", "pistol", "switchblade", "stolen credit cards", "open container" };
        private static readonly string[] Orange = { "syringe", "glass pipe", "rolling papers", "large amount of cash", "crowbar" };
        private static readonly string[] Green = { "wallet", "cell phone", "keys", "lighter", "cigarettes", "$40 cash", "sunglasses" };

        internal static void Say(string line) => Game.LogTrivial("[StopThePed] " + line);

        internal static STPVehicleStatus Status(Vehicle v, bool registration)
        {
            lock (Statuses) return Statuses.TryGetValue(v.Handle.Value, out var s) ? s[registration ? 0 : 1] : STPVehicleStatus.None;
        }

        /// <summary>Rolls the registration or insurance status of the ped's vehicle, once per vehicle.</summary>
        internal static void Roll(Ped p, bool registration)
        {
            Vehicle v = p.CurrentVehicle ?? p.LastVehicle;
            if (v == null || !v.Exists()) { Say("Ped has no vehicle."); return; }
            STPVehicleStatus st;
            lock (Statuses)
            {
                if (!Statuses.TryGetValue(v.Handle.Value, out var s)) Statuses[v.Handle.Value] = s = new STPVehicleStatus[2];
                int i = registration ? 0 : 1, k;
                lock (Rng) k = Rng.Next(10);
                if (s[i] == STPVehicleStatus.None) s[i] = k < 7 ? STPVehicleStatus.Valid : k < 9 ? STPVehicleStatus.Expired : registration ? STPVehicleStatus.Unregistered : STPVehicleStatus.Uninsured;
                st = s[i];
            }
            Say($"{(registration ? "Registration" : "Insurance")} of {v.LicensePlate}: {st}");
        }

        /// <summary>Comma-separated, colour-tagged items (red illegal, orange suspicious, green legal).</summary>
        internal static string RollItems(int min, int max)
        {
            lock (Rng)
            {
                var items = new List<string>();
                for (int n = Rng.Next(min, max + 1); n > 0; n--)
                {
                    int k = Rng.Next(10);
                    var (tag, pool) = k < 2 ? ("r", Red) : k < 4 ? ("o", Orange) : ("g", Green);
                    items.Add($"~{tag}~{pool[Rng.Next(pool.Length)]}~s~");
                }
                return string.Join(",", items.Distinct());
            }
        }

        internal static void Spawn(string label, string car, string ped)
        {
            Ped me = Game.LocalPlayer.Character;
            var veh = new Vehicle(car, me.GetOffsetPositionFront(-30f), me.Heading) { IsPersistent = true };
            new Ped(ped, veh.Position, me.Heading) { IsPersistent = true }.WarpIntoVehicle(veh, -1);
            Say($"{label} dispatched ({car}).");
            Game.DisplayNotification($"~b~StopThePed~s~~n~{label} is on the way.");
        }

        internal static Ped NearestPed()
        {
            Ped me = Game.LocalPlayer.Character;
            return World.GetAllPeds().Where(p => p != null && p.Exists() && p != me && p.DistanceTo(me) < 30f).OrderBy(p => p.DistanceTo(me)).FirstOrDefault();
        }

        internal static Vehicle NearestVehicle()
        {
            Ped me = Game.LocalPlayer.Character;
            Vehicle mine = me.CurrentVehicle;
            return World.GetAllVehicles().Where(v => v != null && v.Exists() && v != mine && v.DistanceTo(me) < 30f).OrderBy(v => v.DistanceTo(me)).FirstOrDefault();
        }

        internal static void OnPed(Action<Ped> act) { var p = NearestPed(); if (p == null) Say("No ped nearby."); else act(p); }
        internal static void OnVehicle(Action<Vehicle> act) { var v = NearestVehicle(); if (v == null) Say("No vehicle nearby."); else act(v); }
    }
}
