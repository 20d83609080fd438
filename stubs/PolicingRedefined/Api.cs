// Stand-in for the Policing Redefined plug-in's public API (backup, dispatch checks, on-foot stops, ped resistance, search items, events).
using System;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response.Mod.API;
using PolicingRedefined.Backup.Entities;
using PolicingRedefined.Engine.Entities;
using PolicingRedefined.Incidents.Entities;
using PolicingRedefined.Interaction.Assets;
using PolicingRedefined.Interaction.Assets.PedAttributes;
using PolicingRedefined.Interaction.Modules.Resistance;
using Rage;

namespace PolicingRedefined.API
{
    public enum EGivenIdentification { IdCard, License }

    public static class EventsAPI
    {
        public static event Action<Ped, EGivenIdentification> OnIdentificationGiven, OnDriverIdentificationGiven, OnOccupantIdentificationGiven;
        public static event Action<Ped> OnPedPatDown, OnDeadPedSearched, OnRequestPedCheck;
        public static event Action<Vehicle> OnVehicleStopped;
        public static event Action<Ped, Ped, bool> OnPedArrested;
        public static event Action<Vehicle, bool> OnRequestVehicleCheck;

        internal static void IdGiven(Ped p, EGivenIdentification g)
        {
            Vehicle v = p.IsInAnyVehicle(false) ? p.CurrentVehicle : null;
            (v == null ? OnIdentificationGiven : v.Driver == p ? OnDriverIdentificationGiven : OnOccupantIdentificationGiven)?.Invoke(p, g);
        }
        internal static void PatDown(Ped p) => (p.IsDead ? OnDeadPedSearched : OnPedPatDown)?.Invoke(p);
        internal static void PedCheck(Ped p) => OnRequestPedCheck?.Invoke(p);
        internal static void Stopped(Vehicle v) => OnVehicleStopped?.Invoke(v);
        internal static void Arrested(Ped p, Ped officer, bool front) => OnPedArrested?.Invoke(p, officer, front);
        internal static void VehicleCheck(Vehicle v, bool vin) => OnRequestVehicleCheck?.Invoke(v, vin);
    }

    public static class BackupAPI
    {
        public static bool RequestBackup(EBackupUnit unit, EBackupResponseCode code, bool showNotification, bool playRadio, bool toPlayer)
            => Units.Send(unit, code, showNotification, Units.Label(unit));
        public static bool RequestTrafficStopBackup(EBackupUnit unit, EBackupResponseCode code, bool showNotification, bool playRadio, bool toPlayer)
            => Units.Send(unit, code, showNotification, "Traffic stop backup");
        public static bool RequestGroupBackup(bool showNotification, bool playRadio, bool toPlayer)
            => Units.Send(EBackupUnit.LocalUnit, EBackupResponseCode.Code3, showNotification, "Group backup") & Units.Send(EBackupUnit.LocalUnit, EBackupResponseCode.Code3, false, "Group backup") & Units.Send(EBackupUnit.StateUnit, EBackupResponseCode.Code3, false, "Group backup");
        public static bool RequestPanicBackup(bool showNotification, bool playRadio)
            => Units.Send(EBackupUnit.LocalUnit, EBackupResponseCode.Code3, showNotification, "PANIC - officer needs assistance") & Units.Send(EBackupUnit.StateUnit, EBackupResponseCode.Code3, false, "PANIC - officer needs assistance");
        public static bool RequestSpikeStripsBackup(bool showNotification, bool playRadio, bool toPlayer)
            => Units.Send(EBackupUnit.LocalUnit, EBackupResponseCode.Code3, showNotification, "Spike strips unit");
        public static bool RequestTowServiceBackup() => Units.Send(EBackupUnit.TowTruck, EBackupResponseCode.Code1, true, "Tow service");
        public static bool RequestPoliceTransport(EBackupResponseCode code, bool showNotification, bool playRadio, bool toPlayer)
            => Units.Send(EBackupUnit.LocalUnit, code, showNotification, "Prisoner transport", "POLICET");
        public static void InitiateFelonyStop()
        {
            Units.Send(EBackupUnit.LocalUnit, EBackupResponseCode.Code3, true, "Felony stop");
            Units.Send(EBackupUnit.LocalUnit, EBackupResponseCode.Code3, false, "Felony stop");
        }
        public static void DismissAllBackupUnits(bool delete) => Units.Dismiss(delete);
    }

    public static class BackupDispatchAPI
    {
        public static void RequestAirPursuitBackup() => Units.Send(EBackupUnit.LocalUnit, EBackupResponseCode.Code3, true, "Air unit", "POLMAV", "S_M_Y_PILOT_01");
        public static void RequestOfficerDownBackup()
        {
            foreach (var u in new[] { EBackupUnit.LocalUnit, EBackupUnit.LocalUnit, EBackupUnit.StateUnit, EBackupUnit.Ambulance })
                Units.Send(u, EBackupResponseCode.Code3, u == EBackupUnit.LocalUnit, "OFFICER DOWN");
        }
        public static void RequestCode2Backup() => Units.Send(EBackupUnit.LocalUnit, EBackupResponseCode.Code2, true, "Local patrol");
        public static void RequestStateCode2Backup() => Units.Send(EBackupUnit.StateUnit, EBackupResponseCode.Code2, true, "State patrol");
    }

    public static class InfoDispatchAPI
    {
        public static void RunNearestPedThroughDispatch()
        {
            Ped p = Units.NearestPed();
            if (p == null) { Units.Say("Dispatch: no ped nearby to run."); return; }
            var who = Functions.GetPersonaForPed(p);
            Units.Say($"Dispatch ped check: {who?.FullName ?? "unknown"}, DOB {who?.Birthday:yyyy-MM-dd}");
            EventsAPI.PedCheck(p);
        }
        public static void RunNearestVehiclePlateThroughDispatch()
        {
            Vehicle v = Units.NearestVehicle();
            if (v == null) { Units.Say("Dispatch: no vehicle nearby to run."); return; }
            Units.Say($"Dispatch plate check: {v.LicensePlate}, registered to {Functions.GetVehicleOwnerName(v)}");
            EventsAPI.VehicleCheck(v, false);
        }
    }

    public static class OnFootTrafficStopAPI
    {
        internal static OnFootTrafficStop Current;
        public static bool IsOnAnyFootTrafficStop() => Current != null && Current.Suspect.Exists();
        public static PRHandle GetCurrentOnFootTrafficStop() => IsOnAnyFootTrafficStop() ? Current.Handle : null;
        public static Ped GetOnFootTrafficStopSuspect(PRHandle handle) => Current != null && Current.Handle == handle ? Current.Suspect : null;
        public static Vehicle GetOnFootTrafficStopVehicle(PRHandle handle) => Current != null && Current.Handle == handle ? Current.Vehicle : null;
    }

    public static class PedAPI
    {
        internal sealed class State { public int Chance = 10; public EResistanceAction Action; public bool Keep; public EPedMood Mood = EPedMood.Neutral; }
        internal static readonly Dictionary<uint, State> States = new Dictionary<uint, State>();
        internal static State Of(Ped p) { lock (States) { if (!States.TryGetValue(p.Handle.Value, out var s)) States[p.Handle.Value] = s = new State(); return s; } }
        public static void SetPedResistanceChance(Ped ped, int chance) => Of(ped).Chance = chance;
        public static void SetPedResistanceAction(Ped ped, EResistanceAction action) => Of(ped).Action = action;
        public static void SetKeepResistanceAction(Ped ped, bool keep) => Of(ped).Keep = keep;
        public static void SetPedMood(Ped ped, EPedMood mood) => Of(ped).Mood = mood;
    }

    public static class SearchItemsAPI
    {
        internal static readonly Dictionary<uint, List<SearchItem>> Peds = new Dictionary<uint, List<SearchItem>>(), Vehicles = new Dictionary<uint, List<SearchItem>>();
        public static List<SearchItem> GetPedSearchItems(Ped ped)
        {
            lock (Peds) { if (!Peds.TryGetValue(ped.Handle.Value, out var l)) Peds[ped.Handle.Value] = l = Items.Roll(0, 4); return l.ToList(); }
        }
        /// <summary>Throws for a vehicle that was never stopped or searched (not tracked).</summary>
        public static List<SearchItem> GetVehicleSearchItems(Vehicle vehicle)
        {
            lock (Vehicles) return Vehicles.TryGetValue(vehicle.Handle.Value, out var l) ? l.ToList() : throw new ArgumentException("vehicle is not tracked");
        }
    }
}
