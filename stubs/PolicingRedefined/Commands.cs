// Stand-in for the Policing Redefined plug-in's player interactions, as console commands (runner: `cmd NAME`; tests call them directly).
// Each acts on the ped or vehicle nearest the player and raises the matching EventsAPI event.
using System.Linq;
using PolicingRedefined.API;
using PolicingRedefined.Incidents.Entities;
using PolicingRedefined.Interaction.Modules.Resistance;
using Rage;
using Rage.Attributes;

namespace PolicingRedefined
{
    public static class Commands
    {
        [ConsoleCommand("PR: nearest ped hands over an ID card")]
        public static void PRAskId() => OnPed(p => EventsAPI.IdGiven(p, EGivenIdentification.IdCard));

        [ConsoleCommand("PR: nearest ped hands over a driver's license")]
        public static void PRAskLicense() => OnPed(p => EventsAPI.IdGiven(p, EGivenIdentification.License));

        [ConsoleCommand("PR: pat down (or search, if dead) the nearest ped")]
        public static void PRPatDown() => OnPed(p =>
        {
            var items = SearchItemsAPI.GetPedSearchItems(p);
            Units.Say("Searched: " + (items.Count == 0 ? "nothing found" : string.Join(", ", items.Select(i => i.Value))));
            EventsAPI.PatDown(p);
        });

        [ConsoleCommand("PR: arrest the nearest ped (it may resist, per PedAPI)")]
        public static void PRArrest() => OnPed(p =>
        {
            var s = PedAPI.Of(p);
            var act = s.Action != EResistanceAction.None ? s.Action
                : Units.Rng.Next(100) < s.Chance ? (EResistanceAction)Units.Rng.Next(1, 4) : EResistanceAction.None;
            if (!s.Keep) s.Action = EResistanceAction.None;
            Units.Say($"Arrest attempt (mood {s.Mood}): {(act == EResistanceAction.None ? "complies" : "resists: " + act)}");
            if (act == EResistanceAction.Attack || act == EResistanceAction.Flee) return;
            EventsAPI.Arrested(p, Game.LocalPlayer.Character, false);
        });

        [ConsoleCommand("PR: stop the nearest vehicle")]
        public static void PRStopVehicle() => OnVehicle(v =>
        {
            lock (SearchItemsAPI.Vehicles) if (!SearchItemsAPI.Vehicles.ContainsKey(v.Handle.Value)) SearchItemsAPI.Vehicles[v.Handle.Value] = new System.Collections.Generic.List<Interaction.Assets.SearchItem>();
            Units.Say("Vehicle stopped: " + v.LicensePlate);
            EventsAPI.Stopped(v);
        });

        [ConsoleCommand("PR: search the nearest vehicle (adds found items to its bag)")]
        public static void PRSearchVehicle() => OnVehicle(v =>
        {
            var found = Items.Roll(1, 3);
            lock (SearchItemsAPI.Vehicles)
            {
                if (!SearchItemsAPI.Vehicles.TryGetValue(v.Handle.Value, out var bag)) SearchItemsAPI.Vehicles[v.Handle.Value] = bag = new System.Collections.Generic.List<Interaction.Assets.SearchItem>();
                bag.AddRange(found);
            }
            Units.Say($"Vehicle {v.LicensePlate} searched: " + string.Join(", ", found.Select(i => i.Value)));
        });

        [ConsoleCommand("PR: start an on-foot traffic stop with the nearest ped, or end the current one")]
        public static void PRFootStop()
        {
            if (OnFootTrafficStopAPI.Current != null) { OnFootTrafficStopAPI.Current = null; Units.Say("On-foot traffic stop ended."); return; }
            OnPed(p =>
            {
                OnFootTrafficStopAPI.Current = new OnFootTrafficStop { Suspect = p, Vehicle = p.LastVehicle };
                Units.Say("On-foot traffic stop started " + OnFootTrafficStopAPI.Current.Handle);
            });
        }

        private static void OnPed(System.Action<Ped> act) { var p = Units.NearestPed(); if (p == null) Units.Say("No ped nearby."); else act(p); }
        private static void OnVehicle(System.Action<Vehicle> act) { var v = Units.NearestVehicle(); if (v == null) Units.Say("No vehicle nearby."); else act(v); }
    }
}
